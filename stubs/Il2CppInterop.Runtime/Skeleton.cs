namespace Il2CppInterop.Runtime.InteropTypes { public class Il2CppObjectBase { } }
namespace Il2CppInterop.Runtime.InteropTypes.Arrays { public class Il2CppStructArray<T> where T : unmanaged { } }
