/*
 * Helpers for adding a child element, converting Unity colours to Skia colours, and copying a
 * drawn Skia surface into a Unity texture.
 */
using System;
using SkiaSharp;
using UnityEngine;
using UnityEngine.UIElements;

namespace ElvaTro
{
    public static class Extensions
    {
        public static T Create<T>(this VisualElement parent) where T : VisualElement, new()
        {
            var child = new T();
            parent.Add(child);
            return child;
        }

        public static SKColor ToSKColor(this Color color) =>
            new(ToByte(color.r), ToByte(color.g), ToByte(color.b), ToByte(color.a));

        /// <summary>
        /// Scales a channel from 0 to 1 into a byte. For example, 0.2 gives 51, and 0.5 gives
        /// 127.5, which rounds to even, so 128.
        /// </summary>
        private static byte ToByte(float channel) => (byte)Math.Round(channel * 255);

        // Rows stay in Skia's order: Unity reads a texture from the bottom row up.
        public static Texture2D ToTexture2D(this SKImageInfo info, SKSurface surface)
        {
            var texture = new Texture2D(info.Width, info.Height, TextureFormat.RGBA32, false);
            // PeekPixels gives a view of the surface's memory without copying it. ToArray makes
            // the copy before the pixmap is disposed.
            using var pixmap = surface.PeekPixels();
            texture.LoadRawTextureData(pixmap.GetPixelSpan().ToArray());
            texture.Apply();
            return texture;
        }
    }
}
