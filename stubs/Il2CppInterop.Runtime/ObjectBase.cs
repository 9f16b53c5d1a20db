// Stand-in for Il2CppInterop's Il2CppObjectBase, the base of every managed wrapper around an IL2CPP
// object (all of UnityEngine.Object derives from it). Here the wrapper is the object itself.
namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        // This object as T when it is one, else null (no exception for a wrong type).
        public T? TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}
