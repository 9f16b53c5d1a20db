// Stand-in for Unity's textures: Texture (sampling settings), Texture2D (an RGBA32 texture whose
// pixels are kept on the CPU side; row 0 is the bottom row, as in Unity) and ImageConversion.LoadImage,
// which decodes PNG / JPG bytes with StbImageSharp into a texture.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using StbImageSharp;

namespace UnityEngine
{
    public class Texture : Object
    {
        protected Texture() { }

        public virtual int width => 0;
        public virtual int height => 0;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        private int m_Width, m_Height;
        private Color[] m_Pixels;

        public Texture2D(int width, int height)
        {
            m_Width = width;
            m_Height = height;
            m_Pixels = new Color[width * height];
        }

        public override int width => m_Width;
        public override int height => m_Height;

        // Coordinates outside the texture wrap or clamp by wrapMode, as in Unity.
        public void SetPixel(int x, int y, Color color) => m_Pixels[Index(x, y)] = ToRgba32(color);

        // Sends the pixels to the graphics card: nothing to do without one.
        public void Apply() { }

        // Sizes the texture to the image and takes its rows (top-down in the image) bottom-up.
        internal void TakeImage(int w, int h, byte[] rgba)
        {
            m_Width = w;
            m_Height = h;
            m_Pixels = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int s = ((h - 1 - y) * w + x) * 4;
                    m_Pixels[y * w + x] = new Color(rgba[s] / 255f, rgba[s + 1] / 255f, rgba[s + 2] / 255f, rgba[s + 3] / 255f);
                }
        }

        private int Index(int x, int y) => Wrap(y, m_Height) * m_Width + Wrap(x, m_Width);

        private int Wrap(int i, int size)
        {
            if (wrapMode == TextureWrapMode.Clamp) return Math.Clamp(i, 0, size - 1);
            i %= size;
            return i < 0 ? i + size : i;
        }

        // RGBA32 keeps each channel as a byte.
        private static Color ToRgba32(Color c) => new Color(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));

        private static float Byte(float v) => MathF.Round(Math.Clamp(v, 0f, 1f) * 255f) / 255f;
    }

    public static class ImageConversion
    {
        // False, with the texture left as it was, when the bytes are not an image.
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            tex.TakeImage(image.Width, image.Height, image.Data);
            return true;
        }
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
    }
}
