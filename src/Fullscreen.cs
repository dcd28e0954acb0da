/*
 * Decides whether a window fills a screen and debounces that answer into a hide flag. IsActive
 * gathers the window's visibility, bounds, style and class name and passes them to Covers.
 * FullscreenGate changes Hidden only after the detection has held steady for a short time.
 */
using System;
using System.Text;
using System.Drawing;

namespace PrireLix {
static class Fullscreen {
    internal static bool Covers(Rectangle window, Rectangle screen, int style, string name) {
        // Windows with these style bits set, and the desktop and taskbar class names, never count
        // as fullscreen.
        if ((style & 0x00C00000) != 0 || name == "Progman" || name == "WorkerW" || name == "Shell_TrayWnd" || name == "Shell_SecondaryTrayWnd") return false;
        // Each window edge must reach the matching screen edge within 2 pixels.
        return window.Left <= screen.Left + 2 && window.Top <= screen.Top + 2 && window.Right >= screen.Right - 2 && window.Bottom >= screen.Bottom - 2;
    }
    internal static bool IsActive(IntPtr window, IntPtr pet, Rectangle screen) {
        if (window == IntPtr.Zero || window == pet || !Native.IsWindowVisible(window) || Native.IsIconic(window)) return false;
        Native.Rect rect; if (!Native.GetWindowRect(window, out rect)) return false;
        // If the DWM library or entry point is missing, the plain window rectangle is kept.
        // Otherwise a cloaked window counts as not shown, and the extended frame replaces the
        // rectangle when the query succeeds.
        try {
            int cloaked;
            if (Native.DwmInt(window, 14, out cloaked, 4) == 0 && cloaked != 0) return false;
            Native.Rect extended;
            if (Native.DwmRect(window, 9, out extended, 16) == 0) rect = extended;
        } catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { }
        StringBuilder sb = new StringBuilder(256); Native.GetClassName(window, sb, sb.Capacity);
        return Covers(Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom), screen, Native.GetWindowLong(window, -16), sb.ToString());
    }
}
sealed class FullscreenGate {
    internal bool Hidden;
    bool candidate; double since;
    internal bool Update(bool detected, double now) {
        if (candidate != detected) { candidate = detected; since = now; }
        // Hiding needs 0.15 s of steady detection and showing needs 0.25 s; the method returns
        // true only when Hidden changes.
        if (candidate != Hidden && now - since >= (candidate ? 0.15 : 0.25)) { Hidden = candidate; return true; }
        return false;
    }
    internal void Reset() { Hidden = candidate = false; since = 0; }
    /// <summary>
    /// Forces the state without waiting for the debounce.
    /// </summary>
    internal void Set(bool value, double now) { Hidden = candidate = value; since = now; }
}
}
