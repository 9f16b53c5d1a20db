namespace UnityEngine
{
    public class Renderer : Component { }
    public class MeshRenderer : Renderer { }
    public class LineRenderer : Renderer { }
    public class MeshFilter : Component { }
    public class Light : Component { }
    public class AudioSource : Component { }
    public class Mesh : Object { }
    public class Material : Object { }
    public class Shader : Object { }
    public class Texture : Object { }
    public class Texture2D : Texture { }
    public class AudioClip : Object { }
    public static class RenderSettings { }
    public static class GUIUtility { }
    public static class ImageConversion { }
    public static class LightProbes { }
    public static class Debug { }
    public enum HideFlags { None }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
}
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public struct SphericalHarmonicsL2 { }
}
