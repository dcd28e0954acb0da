/*
 * Copies a rendered bitmap into a GDI memory bitmap and pushes it to a layered window, keeping a
 * byte copy of the pixels for hit tests. Update recreates the device context and DIB section only
 * when the image size changes. Dispose releases them and also runs inside Create before each new
 * allocation.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace PrireLix {
sealed class LayeredSurface : IDisposable {
    IntPtr dc, bmp, old, bits; byte[] buffer; int width, height;
    internal void Update(IntPtr window, Bitmap image, Point location) {
        if (width != image.Width || height != image.Height) Create(image.Width, image.Height);
        // Pixels are locked as 32-bit premultiplied ARGB, 4 bytes each, to match the 32-bit DIB.
        BitmapData data = image.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
        // The copy passes through the managed buffer, which also keeps the last frame for Hit.
        try { Marshal.Copy(data.Scan0, buffer, 0, buffer.Length); Marshal.Copy(buffer, 0, bits, buffer.Length); }
        finally { image.UnlockBits(data); }
        Native.Point target = new Native.Point(location.X, location.Y), source = new Native.Point(0, 0);
        Native.Size size = new Native.Size(width, height);
        Native.Blend blend = new Native.Blend { Op = 0, Flags = 0, Alpha = 255, Format = 1 };
        // A failed update throws with the last Win32 error code.
        if (!Native.UpdateLayeredWindow(window, IntPtr.Zero, ref target, ref size, dc, ref source, 0, ref blend, 2))
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
    }
    void Create(int w, int h) {
        Dispose(); width = w; height = h; buffer = new byte[w * h * 4]; dc = Native.CreateCompatibleDC(IntPtr.Zero);
        // A negative height makes the DIB top-down, so its rows follow the bitmap's row order.
        Native.BitmapInfo info = new Native.BitmapInfo { Size = 40, Width = w, Height = -h, Planes = 1, BitCount = 32, Compression = 0, SizeImage = (uint)(w * h * 4) };
        bmp = Native.CreateDIBSection(dc, ref info, 0, out bits, IntPtr.Zero, 0); if (bmp == IntPtr.Zero) throw new InvalidOperationException("无法创建透明窗口"); old = Native.SelectObject(dc, bmp);
    }
    /// <summary>
    /// A pixel is a hit when its alpha byte, at offset 3 of each 4-byte pixel, is above 24; (10, 2)
    /// in a 100-wide image reads index (2 * 100 + 10) * 4 + 3 = 843. Returns false before the first
    /// Update.
    /// </summary>
    internal bool Hit(int x, int y) { return buffer != null && x >= 0 && y >= 0 && x < width && y < height && buffer[(y * width + x) * 4 + 3] > 24; }
    public void Dispose() {
        // The DC's previous object is selected back before the DIB is deleted, then the DC itself
        // is deleted.
        if (dc != IntPtr.Zero) { if (old != IntPtr.Zero) Native.SelectObject(dc, old); if (bmp != IntPtr.Zero) Native.DeleteObject(bmp); Native.DeleteDC(dc); }
        dc = bmp = old = bits = IntPtr.Zero; width = height = 0; buffer = null;
    }
}
}
