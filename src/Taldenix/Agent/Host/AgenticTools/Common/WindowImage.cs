/*
 * Encodes a tightly packed BGRA pixel buffer as PNG bytes by copying it row by row into an opaque
 * 96-DPI Avalonia bitmap and saving that bitmap to memory.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Taldenix.Agent.Host.AgenticTools.Common;

internal static class WindowImage
{
    internal static byte[] Png(int width, int height, byte[] bgra)
    {
        using WriteableBitmap bitmap = new(
            new PixelSize(width, height),
            new Vector(96, 96),
            PixelFormat.Bgra8888,
            AlphaFormat.Opaque);
        using (ILockedFramebuffer buffer = bitmap.Lock())
        {
            for (int row = 0; row < height; row++)
            {
                // Source rows are packed at width*4 bytes, but the framebuffer's RowBytes can be
                // larger, so each row is copied on its own; checked arithmetic throws on overflow.
                Marshal.Copy(bgra, checked(row * width * 4), buffer.Address + (row * buffer.RowBytes), checked(width * 4));
            }
        }

        using MemoryStream stream = new();
        bitmap.Save(stream, PngBitmapEncoderOptions.Default);
        return stream.ToArray();
    }
}
