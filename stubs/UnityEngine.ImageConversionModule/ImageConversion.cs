/*
 * Stand-in for the Unity engine's image conversion module (its own assembly,
 * UnityEngine.ImageConversionModule, which AuthoredGrain finds by name). LoadImage decodes PNG and
 * JPEG bytes with the served package StbImageSharp. Not the engine.
 */
using StbImageSharp;

namespace UnityEngine
{
    public static class ImageConversion
    {
        /// <summary>Replaces the texture's size and pixels with the decoded image; false for bytes
        /// that do not decode.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (System.Exception) { return false; }
            tex.Reinitialize(image.Width, image.Height);
            var pixels = new Color32[image.Width * image.Height];
            // The decoder's rows run from the top; the engine's from the bottom.
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    int at = ((image.Height - 1 - y) * image.Width + x) * 4;
                    pixels[y * image.Width + x] = new Color32(image.Data[at], image.Data[at + 1], image.Data[at + 2], image.Data[at + 3]);
                }
            tex.SetPixels32(pixels);
            tex.Apply(true, markNonReadable);
            return true;
        }
    }
}
