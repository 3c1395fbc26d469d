// Stand-in for the Unity engine, which no registry serves: only the members that the project calls.
using System;

namespace UnityEngine
{
    public record struct Color(float r, float g, float b, float a = 1);

    public record struct Rect(float x, float y, float width, float height);

    public static class Mathf
    {
        public static float Lerp(float a, float b, float t) => a + (b - a) * Math.Clamp(t, 0f, 1f);
    }

    public static class Debug
    {
        public static void LogException(Exception exception) => Console.WriteLine(exception);
    }

    public enum TextureFormat { RGBA32 }

    public class Object
    {
        public bool destroyed { get; private set; }
        /// <summary>
        /// Marks the object at once, whereas Unity delays destruction until after the current
        /// frame's update.
        /// </summary>
        public static void Destroy(Object obj) => obj.destroyed = true;
    }

    public class Texture2D : Object
    {
        private byte[] _data;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; }
        public int height { get; }
        public void LoadRawTextureData(byte[] data) => _data = data;
        public void Apply() { }
        public byte[] GetRawTextureData() => _data;
    }
}
