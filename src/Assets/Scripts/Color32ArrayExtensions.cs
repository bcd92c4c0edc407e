/*
 * Copies a width-by-height block, starting at column x and row y, out of a flat row-major Color32
 * buffer whose rows are sourceWidth pixels long.
 */
using UnityEngine;

namespace ZENTAREN
{
    internal static class Color32ArrayExtensions
    {
        public static Color32[] ExtractRect(
            this Color32[] source,
            int sourceWidth,
            int x,
            int y,
            int width,
            int height)
        {
            var pixels = new Color32[width * height];
            for (int row = 0; row < height; row++)
            {
                int sourceIndex = (y + row) * sourceWidth + x;
                int destinationIndex = row * width;
                // Rows are contiguous in both arrays, so one copy per row is enough; the block
                // must lie inside the source or Array.Copy throws.
                System.Array.Copy(source, sourceIndex, pixels, destinationIndex, width);
            }

            return pixels;
        }
    }
}
