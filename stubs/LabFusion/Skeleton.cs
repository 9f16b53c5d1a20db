namespace LabFusion.SDK.Modules
{
    public static class ModuleManager { }
    public abstract class Module { public abstract string Name {get;} public abstract string Author {get;} public abstract System.Version Version {get;} protected virtual void OnModuleRegistered(){} }
    public static class ModuleMessageManager { }
    public abstract class ModuleMessageHandler { protected virtual void OnHandleMessage(LabFusion.Network.ReceivedMessage received){} }
}
namespace LabFusion.Network
{
    public class ReceivedMessage { }
    public static class MessageRelay { }
    public struct MessageRoute { }
    public enum RelayType { None, ToServer, ToClients, ToOtherClients }
    public enum NetworkChannel { Reliable, Unreliable }
    public static class NetworkInfo { }
}
namespace LabFusion.Network.Serialization { public interface INetSerializable { } public interface INetSerializer { } }
namespace LabFusion.Entities { public static class NetworkPlayerManager { } public class NetworkPlayer { } }
namespace LabFusion.Player { public static class PlayerIDManager { } }
