/*
 * Starts the desktop character as a single instance, or talks to an instance that is already
 * running by finding its window through a fixed title and sending it messages. Native holds the
 * Win32 and DWM entry points and interop structs, Program routes the command line, AutoStart keeps
 * a per-user Run registry entry, and Palette lists the colour themes. Assets opens the asset
 * archive once and checks its metadata. It decodes the eye and blink images up front and keeps the
 * laugh frames as compressed bytes, which are decoded on demand into a small cache. Choosing a
 * palette through Assets.SetTint rebuilds the recoloured images and empties that cache, so bitmaps
 * handed out earlier may be disposed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Media;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PrireLix
{
    internal static class Native
    {
        /// <summary>
        /// Title is the window text that other launches pass to FindWindow. Wake and Status lie
        /// above 0x8000, the range Win32 leaves for application-defined messages.
        /// </summary>
        internal const string Title = "PrireLix.Source.v1";
        internal const int Wake = 0x8001;
        internal const int Status = 0x8002;

        [DllImport("user32.dll")] internal static extern bool SetProcessDPIAware();
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern IntPtr FindWindow(string cls, string text);
        [DllImport("user32.dll")] internal static extern bool PostMessage(IntPtr h, int m, IntPtr w, IntPtr l);
        [DllImport("user32.dll")] internal static extern IntPtr SendMessage(IntPtr h, int m, IntPtr w, IntPtr l);
        [DllImport("user32.dll")] internal static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll")] internal static extern bool IsIconic(IntPtr h);
        [DllImport("user32.dll")] internal static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern int GetClassName(IntPtr h, StringBuilder name, int count);
        [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")]
        internal static extern int DwmRect(IntPtr h, int attr, out Rect value, int size);
        [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")]
        internal static extern int DwmInt(IntPtr h, int attr, out int value, int size);
        [DllImport("user32.dll")] internal static extern bool GetWindowRect(IntPtr h, out Rect r);
        [DllImport("user32.dll")] internal static extern int GetWindowLong(IntPtr h, int index);
        [DllImport("user32.dll")] internal static extern uint GetWindowThreadProcessId(IntPtr h, out uint id);
        [DllImport("user32.dll")] internal static extern IntPtr GetDC(IntPtr h);
        [DllImport("user32.dll")] internal static extern int ReleaseDC(IntPtr h, IntPtr dc);
        [DllImport("gdi32.dll")] internal static extern IntPtr CreateCompatibleDC(IntPtr h);
        [DllImport("gdi32.dll")] internal static extern bool DeleteDC(IntPtr h);
        [DllImport("gdi32.dll")] internal static extern bool DeleteObject(IntPtr h);
        [DllImport("gdi32.dll")] internal static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
        [DllImport("gdi32.dll")] internal static extern IntPtr CreateDIBSection(IntPtr h, ref BitmapInfo info, uint usage, out IntPtr bits, IntPtr section, uint offset);
        [DllImport("user32.dll", SetLastError=true)]
        internal static extern bool UpdateLayeredWindow(IntPtr h, IntPtr dest, ref Point position, ref Size size, IntPtr src, ref Point origin, uint key, ref Blend blend, uint flags);
        [DllImport("user32.dll")] internal static extern bool DestroyIcon(IntPtr icon);
        [DllImport("user32.dll")] internal static extern int GetGuiResources(IntPtr process, int flags);

        /// <summary>
        /// These structs rely on the default sequential layout to mirror Win32 POINT, SIZE, the
        /// BITMAPINFOHEADER fields and RECT, so field order and types must not change.
        /// </summary>
        internal struct Point { internal int X; internal int Y; internal Point(int x, int y) { X=x; Y=y; } }
        internal struct Size { internal int W; internal int H; internal Size(int w,int h){W=w;H=h;} }
        internal struct BitmapInfo { internal uint Size; internal int Width; internal int Height; internal ushort Planes; internal ushort BitCount; internal uint Compression; internal uint SizeImage; internal int XPels; internal int YPels; internal uint Used; internal uint Important; }
        /// <summary>
        /// Pack=1 keeps the four bytes contiguous to match the BLENDFUNCTION that
        /// UpdateLayeredWindow expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        internal struct Blend { internal byte Op; internal byte Flags; internal byte Alpha; internal byte Format; }
        internal struct Rect { internal int Left; internal int Top; internal int Right; internal int Bottom; }
    }

    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // DPI awareness is declared before any form exists, so window coordinates are physical
            // pixels rather than scaled ones.
            Native.SetProcessDPIAware();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Each diagnostic switch needs a second argument and returns before the
            // single-instance mutex is taken, so it can run beside a live instance.
            if (args.Length>=2 && args[0]=="--self-test") { Tests.Run(args[1]); return; }
            if (args.Length>=2 && args[0]=="--preview") { Tests.Preview(args[1]); return; }
            if (args.Length>=2 && args[0]=="--demo") { Tests.Demo(args[1]); return; }
            if (args.Length >= 2 && args[0] == "--probe")
            {
                // Found reports whether a window with Title exists, and State is whatever that
                // window returns for the Status message.
                IntPtr h = Native.FindWindow(null, Native.Title);
                Native.Rect r;
                Native.GetWindowRect(h, out r);
                File.WriteAllText(args[1], "Found=" + (h != IntPtr.Zero) + "\r\nVisible=" + Native.IsWindowVisible(h) +
                    "\r\nBounds=" + r.Left + "," + r.Top + "," + r.Right + "," + r.Bottom +
                    "\r\nState=" + Native.SendMessage(h, Native.Status, IntPtr.Zero, IntPtr.Zero), Encoding.UTF8);
                return;
            }
            if (args.Length == 1 && args[0] == "--quit")
            {
                // --quit posts message 0x0010 to the running instance's window and exits at once,
                // without waiting for that window to close.
                Native.PostMessage(Native.FindWindow(null, Native.Title), 0x0010, IntPtr.Zero, IntPtr.Zero);
                return;
            }
            bool create;
            // Because the name begins with Local\, the check holds only within one logon session.
            // create is false when another process already owns the mutex.
            Mutex m = new Mutex(true, "Local\\PrireLix.Source.v1", out create);
            try
            {
                if (!create)
                {
                    // A second launch wakes the existing window with Wake instead of opening
                    // another copy.
                    Native.PostMessage(Native.FindWindow(null, Native.Title), Native.Wake, IntPtr.Zero, IntPtr.Zero);
                    return;
                }
                // Any unhandled UI-thread exception is logged and shown, and then the message loop
                // ends.
                Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e) { Report(e.Exception); Application.Exit(); };
                // Align runs on every normal start so that an existing Run entry points at this
                // executable's current path.
                AutoStart.Align();
                try
                {
                    // The nested usings dispose the window before the Assets object it was given.
                    using (Assets a = new Assets(AppDomain.CurrentDomain.BaseDirectory))
                    using (PetWindow pet = new PetWindow(a, false)) Application.Run(pet);
                }
                catch (Exception e) { Report(e); }
            }
            finally { m.Dispose(); }
        }

        private static void Report(Exception e)
        {
            // Logging failures are swallowed so the message box still appears. Each entry is a
            // sortable timestamp followed by the full exception text, stack trace included.
            try
            {
                Directory.CreateDirectory(Settings.Folder);
                File.AppendAllText(Path.Combine(Settings.Folder, "error.log"), DateTime.Now.ToString("s") + " " + e + Environment.NewLine);
            }
            catch { }
            // The message names the asset archive and the sound file that must sit beside the
            // executable, then appends the exception message.
            MessageBox.Show("奶蛙暂时没能启动。请将程序、素材.nwp 和原版笑声.wav 放在同一个文件夹。\n\n" + e.Message,
                "奶蛙桌宠", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// HueShift is in degrees and is added to each pixel's hue, Saturation multiplies the
    /// saturation, and Value multiplies the brightness, as Assets.Recolor applies them.
    /// </summary>
    internal sealed class Palette
    {
        internal readonly string Key;
        internal readonly string Label;
        internal readonly double HueShift;
        internal readonly double Saturation;
        internal readonly double Value;

        internal Palette(string key, string label, double hueShift, double saturation, double value)
        {
            Key = key; Label = label; HueShift = hueShift; Saturation = saturation; Value = value;
        }

        internal bool IsOriginal
        {
            // The 0.001 tolerances let the identity palette skip recolouring entirely; classic (0,
            // 1, 1) is the only entry in All that passes.
            get { return Math.Abs(HueShift) < 0.001 && Math.Abs(Saturation - 1) < 0.001 && Math.Abs(Value - 1) < 0.001; }
        }

        internal static Palette ByIndex(int index)
        {
            // A negative or too-large index falls back to the first palette instead of throwing.
            return index >= 0 && index < All.Length ? All[index] : All[0];
        }

        internal static int IndexOf(Palette palette)
        {
            // Matching is by reference, so a palette built with the same values but not taken from
            // All maps to 0.
            for (int i = 0; i < All.Length; i++) if (object.ReferenceEquals(All[i], palette)) return i;
            return 0;
        }

        /// <summary>
        /// Order matters because ByIndex and IndexOf convert between a palette and its position,
        /// and index 0 is the default used by Assets. Shifts may be negative, such as coral's -20,
        /// which Recolor wraps into 0..360.
        /// </summary>
        internal static readonly Palette[] All = new Palette[] {
            new Palette("classic", "原版奶黄", 0, 1.00, 1.00),
            new Palette("mint", "薄荷青", 82, 0.94, 1.02),
            new Palette("sky", "天空蓝", 167, 0.98, 1.02),
            new Palette("grape", "葡萄紫", 232, 1.00, 0.98),
            new Palette("sakura", "樱花粉", 292, 0.86, 1.06),
            new Palette("coral", "蜜桃橙", -20, 1.02, 1.02)
        };
    }

    internal static class AutoStart
    {
        internal const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        internal const string ValueName = "PrireLixPet";

        private static string Command
        {
            // The executable path is quoted so that paths with spaces survive. The trailing
            // --startup matches no switch in Main, so such a launch starts normally.
            get { return "\"" + Application.ExecutablePath + "\" --startup"; }
        }

        internal static bool Enabled
        {
            get
            {
                // A missing key, an empty or whitespace value, or any registry error all read as
                // disabled.
                try
                {
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, false))
                    {
                        if (key == null) return false;
                        object value = key.GetValue(ValueName);
                        return value != null && value.ToString().Trim().Length > 0;
                    }
                }
                catch { return false; }
            }
            set
            {
                try
                {
                    // CreateSubKey opens the key writable and creates it if absent. Disabling
                    // deletes the value only when present, and every error is ignored, so the
                    // setter never throws.
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
                    {
                        if (key == null) return;
                        if (value) key.SetValue(ValueName, Command, RegistryValueKind.String);
                        else if (key.GetValue(ValueName) != null) key.DeleteValue(ValueName, false);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// The Run value is rewritten only when one already exists and differs from Command,
        /// ignoring case; Align never turns autostart on by itself.
        /// </summary>
        internal static void Align()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, false))
                {
                    if (key == null) return;
                    object value = key.GetValue(ValueName);
                    if (value == null) return;
                    if (string.Compare(value.ToString(), Command, StringComparison.OrdinalIgnoreCase) == 0) return;
                    using (RegistryKey writable = Registry.CurrentUser.CreateSubKey(RunKey))
                        if (writable != null) writable.SetValue(ValueName, Command, RegistryValueKind.String);
                }
            }
            catch { }
        }
    }

    internal sealed class Assets : IDisposable
    {
        internal readonly int Width;
        internal readonly int Height;
        internal readonly int Count;
        internal readonly int EyeCount;
        internal readonly int BlinkCount;
        internal readonly double Fps;
        internal readonly double Duration;
        internal readonly double BlinkFps;
        /// <summary>
        /// cache maps a laugh frame index to its decoded bitmap, and order records insertion order;
        /// together they form the first-in-first-out cache that Frame caps at 12.
        /// </summary>
        private readonly Dictionary<int, Bitmap> cache = new Dictionary<int, Bitmap>();
        private readonly Queue<int> order = new Queue<int>();
        /// <summary>
        /// Every laugh frame stays as raw PNG bytes, so memory grows with the archive size rather
        /// than with decoded bitmap size.
        /// </summary>
        private readonly byte[][] encoded;
        private readonly Bitmap[] eyes;
        private readonly Bitmap[][] blinks;
        /// <summary>
        /// The tinted arrays are either the very same arrays as eyes and blinks (for the original
        /// palette) or owned recoloured copies. ReleaseTint and Dispose tell the two apart by
        /// reference.
        /// </summary>
        private Bitmap[] tintedEyes;
        private Bitmap[][] tintedBlinks;
        internal readonly string AudioPath;

        internal Palette Tint = Palette.All[0];

        internal int CacheCount { get { return cache.Count; } }
        internal Assets(string folder)
        {
            AudioPath = Path.Combine(folder, "原版笑声.wav");
            using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(folder, "素材.nwp")))
            {
                Dictionary<string, object> data;
                // metadata.json must contain width, height, frames, fps, eyeFrames, blinkFrames
                // and blinkFps; a missing key throws from the dictionary indexer.
                using (StreamReader r = new StreamReader(zip.GetEntry("metadata.json").Open()))
                    data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(r.ReadToEnd());
                Width = Convert.ToInt32(data["width"]);
                Height = Convert.ToInt32(data["height"]);
                Count = Convert.ToInt32(data["frames"]);
                Fps = Convert.ToDouble(data["fps"]);
                EyeCount = Convert.ToInt32(data["eyeFrames"]);
                // Duration is the laugh clip length in seconds; for example, 300 frames at 30 fps
                // gives 10.
                Duration = Count / Fps;
                // These range checks run before any image is decoded, which bounds memory use and
                // keeps later index clamping meaningful.
                if (Width < 1 || Height < 1 || Width > 1024 || Height > 1024 || Count < 1 || Count > 2000 || Fps < 1 || Fps > 120 ||
                    EyeCount < 2 || EyeCount > 60)
                    throw new InvalidDataException("素材信息无效");
                eyes = new Bitmap[EyeCount];

                // Entry names are zero-padded: eye 3 reads look/03.png, blink 5 of set 1 reads
                // blink/1/05.png, and laugh frame 42 reads laugh/0042.png.
                for (int i = 0; i < EyeCount; i++) eyes[i] = Decode(Read(zip, "look/" + i.ToString("00") + ".png"));
                BlinkCount = Convert.ToInt32(data["blinkFrames"]);
                BlinkFps = Convert.ToDouble(data["blinkFps"]);
                if (BlinkCount < 2 || BlinkCount > 60 || BlinkFps < 1 || BlinkFps > 120)
                    throw new InvalidDataException("眨眼素材信息无效");
                // Exactly two blink sets exist, and Blink later picks one from the look value.
                blinks = new Bitmap[2][];
                for (int look = 0; look < 2; look++)
                {
                    blinks[look] = new Bitmap[BlinkCount];
                    for (int i = 0; i < BlinkCount; i++)
                        blinks[look][i] = Decode(Read(zip, "blink/" + look + "/" + i.ToString("00") + ".png"));
                }
                encoded = new byte[Count][];
                for (int i = 0; i < Count; i++) encoded[i] = Read(zip, "laugh/" + i.ToString("0000") + ".png");
            }
            // BuildTint must follow loading because it reads eyes and blinks. The first three
            // laugh frames are decoded ahead so playback can start without waiting on a decode.
            BuildTint();
            Frame(0); Frame(1); Frame(2);
        }

        /// <summary>
        /// Passing the current palette with its tint already built does nothing. Otherwise the old
        /// recoloured images and every cached frame are disposed and rebuilt, so bitmaps obtained
        /// earlier from Eye, Blink or Frame may no longer be usable.
        /// </summary>
        internal void SetTint(Palette palette)
        {
            if (palette == null) palette = Palette.All[0];
            if (object.ReferenceEquals(palette, Tint) && tintedEyes != null) return;
            Tint = palette;
            ReleaseTint();
            ClearCache();
            BuildTint();
            Frame(0); Frame(1); Frame(2);
        }

        private void ReleaseTint()
        {
            // Recoloured arrays are disposed only when they are not the shared originals, which
            // Dispose frees separately.
            if (tintedEyes != null && !object.ReferenceEquals(tintedEyes, eyes))
                for (int i = 0; i < tintedEyes.Length; i++) if (tintedEyes[i] != null) tintedEyes[i].Dispose();
            if (tintedBlinks != null && !object.ReferenceEquals(tintedBlinks, blinks))
                for (int look = 0; look < tintedBlinks.Length; look++)
                    for (int i = 0; i < tintedBlinks[look].Length; i++)
                        if (tintedBlinks[look][i] != null) tintedBlinks[look][i].Dispose();
            tintedEyes = null;
            tintedBlinks = null;
        }

        private void ClearCache()
        {
            foreach (Bitmap b in cache.Values) if (b != null) b.Dispose();
            cache.Clear();
            order.Clear();
        }

        private void BuildTint()
        {
            // The original palette reuses the source arrays with no copying.
            if (Tint.IsOriginal)
            {
                tintedEyes = eyes;
                tintedBlinks = blinks;
                return;
            }
            tintedEyes = new Bitmap[eyes.Length];
            for (int i = 0; i < eyes.Length; i++) tintedEyes[i] = Shade(eyes[i]);
            tintedBlinks = new Bitmap[blinks.Length][];
            for (int look = 0; look < blinks.Length; look++)
            {
                tintedBlinks[look] = new Bitmap[blinks[look].Length];
                for (int i = 0; i < blinks[look].Length; i++) tintedBlinks[look][i] = Shade(blinks[look][i]);
            }
        }

        private Bitmap Shade(Bitmap source)
        {
            int w = source.Width;
            int h = source.Height;
            Bitmap target = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
            BitmapData src = source.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
            BitmapData dst = target.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
            // A single buffer covers the whole image because 32-bit pixels make each row exactly
            // w*4 bytes.
            byte[] pixels = new byte[w * h * 4];
            try
            {
                Marshal.Copy(src.Scan0, pixels, 0, pixels.Length);
                if (!Tint.IsOriginal) Recolor(pixels, Tint);
                Marshal.Copy(pixels, 0, dst.Scan0, pixels.Length);
            }
            finally
            {
                source.UnlockBits(src);
                target.UnlockBits(dst);
            }
            return target;
        }

        /// <summary>
        /// Works in place on premultiplied BGRA bytes and never changes alpha. Example with an
        /// opaque pixel r=200, g=100, b=0 and mint: hue 30 becomes 112, nextMax=min(255, 204)=204,
        /// sat=1*0.94, chroma≈191.8, x≈25.6 and offset≈12.2, which gives bytes r=37, g=204, b=12.
        /// </summary>
        internal static void Recolor(byte[] pixels, Palette palette)
        {
            double hueShift = palette.HueShift;
            double saturation = palette.Saturation;
            double value = palette.Value;
            for (int i = 0; i < pixels.Length; i += 4)
            {
                // Fully transparent pixels are skipped untouched.
                int alpha = pixels[i + 3];
                if (alpha == 0) continue;
                double b = pixels[i], g = pixels[i + 1], r = pixels[i + 2];
                double scale;
                // Premultiplied channels are first divided by alpha so that hue and saturation
                // come from the true colour; they are multiplied back further down.
                if (alpha < 255)
                {
                    scale = 255.0 / alpha;
                    r *= scale; g *= scale; b *= scale;
                }
                double max = Math.Max(r, Math.Max(g, b));
                double min = Math.Min(r, Math.Min(g, b));
                double span = max - min;
                // Near-grey pixels, whose channel spread is below 0.5, keep their colour because
                // their hue is undefined.
                if (span >= 0.5)
                {
                    double hue;
                    // This is the usual RGB-to-HSV hue. When red is largest and blue exceeds
                    // green, C#'s % keeps the sign, and the resulting negative hue is wrapped by
                    // the lines below.
                    if (max == r) hue = 60 * (((g - b) / span) % 6);
                    else if (max == g) hue = 60 * ((b - r) / span + 2);
                    else hue = 60 * ((r - g) / span + 4);
                    hue = (hue + hueShift) % 360;
                    if (hue < 0) hue += 360;
                    // Brightness scales but caps at 255. Saturation is span/max times the palette
                    // factor, clamped to 0..1.
                    double nextMax = Math.Min(255, max * value);
                    double sat = nextMax <= 0 ? 0 : Math.Min(1, Math.Max(0, span / max * saturation));
                    double chroma = nextMax * sat;
                    double x = chroma * (1 - Math.Abs((hue / 60) % 2 - 1));
                    double offset = nextMax - chroma;
                    double red, green, blue;
                    if (hue < 60) { red = chroma; green = x; blue = 0; }
                    else if (hue < 120) { red = x; green = chroma; blue = 0; }
                    else if (hue < 180) { red = 0; green = chroma; blue = x; }
                    else if (hue < 240) { red = 0; green = x; blue = chroma; }
                    else if (hue < 300) { red = x; green = 0; blue = chroma; }
                    else { red = chroma; green = 0; blue = x; }
                    r = red + offset; g = green + offset; b = blue + offset;
                }
                if (alpha < 255)
                {
                    scale = alpha / 255.0;
                    r *= scale; g *= scale; b *= scale;
                }
                // Clamping before the byte cast keeps rounding drift inside 0..255, and the cast
                // truncates fractions.
                pixels[i] = (byte)Math.Max(0, Math.Min(255, b));
                pixels[i + 1] = (byte)Math.Max(0, Math.Min(255, g));
                pixels[i + 2] = (byte)Math.Max(0, Math.Min(255, r));
            }
        }

        private static byte[] Read(ZipArchive zip, string name)
        {
            // A missing entry raises InvalidDataException naming the entry path.
            ZipArchiveEntry e = zip.GetEntry(name);
            if (e == null) throw new InvalidDataException("缺少动作素材：" + name);
            using (Stream s = e.Open()) using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
        }

        private Bitmap Decode(byte[] data)
        {
            // Converts any decodable image into a 32bpp premultiplied bitmap of exactly Width by
            // Height. SourceCopy writes alpha as it is instead of blending over the blank target,
            // and the explicit size keeps the image's own dpi from scaling it.
            using (MemoryStream ms = new MemoryStream(data)) using (Image img = Image.FromStream(ms))
            {
                if (img.Width != Width || img.Height != Height) throw new InvalidDataException("动作尺寸不一致");
                Bitmap b = new Bitmap(Width, Height, PixelFormat.Format32bppPArgb);
                using (Graphics g = Graphics.FromImage(b))
                {
                    g.CompositingMode = CompositingMode.SourceCopy;
                    g.DrawImage(img, 0, 0, Width, Height);
                }
                return b;
            }
        }

        internal Bitmap Eye(double value)
        {
            // value is expected in 0..1 and is scaled onto the eye frames. For example, EyeCount
            // 10 and 0.5 gives Math.Round(4.5), which rounds to even, so index 4; values outside
            // the range clamp to the first or last frame.
            int index = Math.Max(0, Math.Min(EyeCount - 1, (int)Math.Round(value * (EyeCount - 1))));
            return tintedEyes == null ? eyes[index] : tintedEyes[index];
        }

        internal Bitmap Blink(double look, int frame)
        {
            // look above 0.5 selects blink set 1, otherwise set 0, and frame is clamped to the
            // available count.
            int set = look > 0.5 ? 1 : 0;
            int index = Math.Max(0, Math.Min(BlinkCount - 1, frame));
            return tintedBlinks == null ? blinks[set][index] : tintedBlinks[set][index];
        }

        internal Bitmap Frame(int index)
        {
            // Out-of-range indices clamp to the first or last frame instead of throwing.
            index = Math.Max(0, Math.Min(Count - 1, index));
            Bitmap b;
            if (cache.TryGetValue(index, out b)) return b;
            Bitmap source = Decode(encoded[index]);
            // For the original palette the decoded bitmap itself is cached. Otherwise the
            // recoloured copy is cached and the intermediate bitmap is disposed.
            if (Tint.IsOriginal) b = source;
            else { b = Shade(source); source.Dispose(); }
            cache.Add(index, b);
            order.Enqueue(index);
            // Eviction is first-in-first-out: a cache hit does not refresh order, so the oldest
            // entry is dropped when the 13th distinct frame is decoded, even if it was just shown.
            // Callers must not keep a returned frame across later decodes.
            while (order.Count > 12) { int old = order.Dequeue(); cache[old].Dispose(); cache.Remove(old); }
            return b;
        }

        public void Dispose()
        {
            // Tinted copies are released first because ReleaseTint compares them with eyes and
            // blinks by reference; the originals are then freed once each.
            ReleaseTint();
            ClearCache();
            if (eyes != null) foreach (Bitmap b in eyes) if (b != null) b.Dispose();
            if (blinks != null) foreach (Bitmap[] set in blinks) foreach (Bitmap b in set) if (b != null) b.Dispose();
            cache.Clear();
        }
    }
}
