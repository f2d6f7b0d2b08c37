// Stand-in for WriteableBitmapEx (BitmapFactory and its WriteableBitmap drawing extensions), which no
// registry here serves: the calls the signature capture makes. It draws into the bitmap's BGRA
// pixel buffer.
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.UI;

namespace Windows.UI.Xaml.Media.Imaging
{
    public static class BitmapFactory
    {
        public static WriteableBitmap New(int pixelWidth, int pixelHeight)
        {
            return new WriteableBitmap(Math.Max(pixelWidth, 1), Math.Max(pixelHeight, 1));
        }
    }

    public static class WriteableBitmapExtensions
    {
        // Fills the rectangle from (x1,y1) up to, not including, (x2,y2).
        public static void FillRectangle(this WriteableBitmap bmp, int x1, int y1, int x2, int y2, Color color)
        {
            int w = bmp.PixelWidth, h = bmp.PixelHeight;
            byte[] px = bmp.PixelBuffer.ToArray();
            for (int y = Math.Max(y1, 0); y < Math.Min(y2, h); y++)
                for (int x = Math.Max(x1, 0); x < Math.Min(x2, w); x++)
                    SetPixel(px, (y * w + x) * 4, color);
            px.CopyTo(bmp.PixelBuffer);
            bmp.Invalidate();
        }

        // Bresenham line from (x1,y1) to (x2,y2); points outside the bitmap are skipped.
        public static void DrawLine(this WriteableBitmap bmp, int x1, int y1, int x2, int y2, Color color)
        {
            int w = bmp.PixelWidth, h = bmp.PixelHeight;
            byte[] px = bmp.PixelBuffer.ToArray();
            int dx = Math.Abs(x2 - x1), sx = x1 < x2 ? 1 : -1;
            int dy = -Math.Abs(y2 - y1), sy = y1 < y2 ? 1 : -1;
            int err = dx + dy;

            while (true)
            {
                if (x1 >= 0 && x1 < w && y1 >= 0 && y1 < h)
                    SetPixel(px, (y1 * w + x1) * 4, color);
                if (x1 == x2 && y1 == y2)
                    break;
                int e2 = 2 * err;
                if (e2 >= dy) { err += dy; x1 += sx; }
                if (e2 <= dx) { err += dx; y1 += sy; }
            }
            px.CopyTo(bmp.PixelBuffer);
            bmp.Invalidate();
        }

        // WriteableBitmap pixels are premultiplied BGRA.
        private static void SetPixel(byte[] px, int i, Color c)
        {
            px[i] = (byte)(c.B * c.A / 255);
            px[i + 1] = (byte)(c.G * c.A / 255);
            px[i + 2] = (byte)(c.R * c.A / 255);
            px[i + 3] = c.A;
        }
    }
}
