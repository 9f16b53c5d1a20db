using Il2CppInterop.Runtime.InteropTypes;
namespace UnityEngine
{
    public class Object : Il2CppObjectBase { }
    public class Component : Object { }
    public class Transform : Component { }
    public class GameObject : Object { }
    public class Rigidbody : Component { }
    public class Collider : Component { }
    public class BoxCollider : Collider { }
    public class SphereCollider : Collider { }
    public struct RaycastHit { }
    public static class Physics { }
    public static class Time { }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
}
