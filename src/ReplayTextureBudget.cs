/*
 * Chooses the size of one new texture under a cap on texture count and on total pixels. Plan holds
 * 4096 pixels back for each slot still free after this one, and for a non-atlas texture it also
 * keeps up to 16,777,216 pixels back. It then scales the source to the dimension cap, keeping its
 * aspect ratio, and halves both sides until the pixel count fits.
 */
using System;
using UnityEngine;

namespace RepoReplay
{
    internal static class ReplayTextureBudget
    {
        internal const int SurfaceDimension = 512;
        internal const int AtlasDimension = 2048;
        internal const long FutureSlotPixels = 4096L;
        internal const long AtlasReservePixels = 16777216L;

        internal readonly struct Size
        {
            internal readonly int Width;
            internal readonly int Height;
            internal long Pixels { get { return (long)Width * Height; } }
            internal Size(int width, int height) { Width = width; Height = height; }
        }

        internal static Size Plan(int sourceWidth, int sourceHeight, bool atlas, int usedTextures, long usedPixels, int maximumTextures, long maximumPixels, int surfaceDimension = SurfaceDimension, int atlasDimension = AtlasDimension)
        {
            if (sourceWidth < 1 || sourceHeight < 1) throw new ArgumentOutOfRangeException("sourceWidth", "Source dimensions must be positive.");
            if (maximumTextures < 1 || maximumPixels < maximumTextures * FutureSlotPixels) throw new ArgumentOutOfRangeException("maximumPixels", "The budget must reserve pixels for every texture slot.");
            if (usedTextures < 0 || usedTextures >= maximumTextures) throw new ArgumentOutOfRangeException("usedTextures");
            if (usedPixels < 0 || usedPixels > maximumPixels) throw new ArgumentOutOfRangeException("usedPixels");
            long availableAfterExisting = maximumPixels - usedPixels;
            // For example, a maximum of 10 textures with 3 used reserves 6 * 4096 = 24576 pixels.
            long futureReserve = (maximumTextures - usedTextures - 1) * FutureSlotPixels;
            long currentLimit = availableAfterExisting - futureReserve;
            if (currentLimit < 1) throw new InvalidOperationException("Existing texture allocations consumed the future-slot reserve.");
            // Keeps at least 4096 pixels for a non-atlas texture, or the whole limit if it is
            // already smaller. For example, 20,000,000 drops to 3,222,784, and 1,000,000 drops to
            // 4096.
            if (!atlas) currentLimit -= Math.Min(AtlasReservePixels, Math.Max(0L, currentLimit - FutureSlotPixels));
            int limit = atlas ? atlasDimension : surfaceDimension;
            int largest = Math.Max(sourceWidth, sourceHeight);
            int width = sourceWidth;
            int height = sourceHeight;
            // For example, 4000 x 1000 with a non-atlas limit of 512 becomes 512 x 128.
            if (largest > limit) { width = Math.Max(1, (int)((long)sourceWidth * limit / largest)); height = Math.Max(1, (int)((long)sourceHeight * limit / largest)); }
            // For example, 512 x 128 under a 4096 limit halves twice to 128 x 32. The loop stops
            // at 1 x 1, which always fits because the limit is at least 1.
            while ((long)width * height > currentLimit && (width > 1 || height > 1)) { width = Math.Max(1, width / 2); height = Math.Max(1, height / 2); }
            return new Size(width, height);
        }
    }
}
