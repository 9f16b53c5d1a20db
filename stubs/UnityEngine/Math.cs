namespace UnityEngine
{
    public struct Vector2 { }
    public struct Vector3 { }
    public struct Vector4 { }
    public struct Quaternion { }
    public struct Matrix4x4 { }
    public struct Color { }
    public struct Bounds { }
    public struct Ray { }
    public static class Mathf { }
    public static class Random { }
}
