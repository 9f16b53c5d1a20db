// Stands in for LabFusion's module SDK (LabFusion.SDK.Modules): registering a mod's module and
// the handlers of its own message types.
using System;
using System.Collections.Generic;

namespace LabFusion.SDK.Modules
{
    public abstract class Module
    {
        public abstract string Name { get; }
        public abstract string Author { get; }
        public abstract Version Version { get; }

        protected virtual void OnModuleRegistered() { }

        internal void Registered() => OnModuleRegistered();
    }

    public static class ModuleManager
    {
        private static readonly List<Module> modules = new List<Module>();

        public static void RegisterModule<T>() where T : Module, new()
        {
            foreach (var m in modules)
                if (m.GetType() == typeof(T)) return;
            var module = new T();
            modules.Add(module);
            module.Registered();
        }
    }

    public abstract class ModuleMessageHandler
    {
        protected virtual void OnHandleMessage(LabFusion.Network.ReceivedMessage received) { }

        internal void Handle(LabFusion.Network.ReceivedMessage received) => OnHandleMessage(received);
    }

    // Each handler type gets a tag, its place in the list; the tag travels at the head of a
    // module message and picks the handler on the receiving side.
    public static class ModuleMessageManager
    {
        private static readonly List<ModuleMessageHandler> handlers = new List<ModuleMessageHandler>();

        public static void RegisterHandler<T>() where T : ModuleMessageHandler, new()
        {
            if (TagOf(typeof(T)) >= 0) return;
            handlers.Add(new T());
        }

        internal static int TagOf(Type handlerType)
        {
            for (int i = 0; i < handlers.Count; i++)
                if (handlers[i].GetType() == handlerType) return i;
            return -1;
        }

        internal static ModuleMessageHandler? HandlerAt(int tag) =>
            tag >= 0 && tag < handlers.Count ? handlers[tag] : null;
    }
}
