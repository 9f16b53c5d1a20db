// Stands in for MelonLoader's MelonMod: the base class of a mod. The loader (here the host)
// creates the class named by the assembly's MelonInfo attribute and calls these at the matching
// moments of the game's life: once after loading, once after all mods loaded, every frame,
// every physics step, after every frame, and when the game closes.
namespace MelonLoader
{
    public abstract class MelonMod
    {
        public virtual void OnInitializeMelon() { }
        public virtual void OnLateInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnApplicationQuit() { }
    }
}
