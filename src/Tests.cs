/*
 * The diagnostics behind --self-test, --preview and --demo. Run drives a PetWindow in test mode
 * through the same internal calls the menu and the mouse use and writes one PASS or FAIL line per
 * check; Preview renders a contact sheet of every pose in every palette; Demo renders numbered
 * frames of one Motion going through its effects. Each loads Assets from the program's folder as
 * Main does, works on a simulated clock where no window is involved, and writes only to the path it
 * is given, so it can run beside a live pet without touching its settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace PrireLix
{
    internal static class Tests
    {
        /// <summary>
        /// The seven actions as the 动作 menu lists them; sleep is toggled on its own.
        /// </summary>
        private static readonly Mood[] actions = { Mood.Hop, Mood.Dance, Mood.Heart, Mood.Shy, Mood.Anger, Mood.Confused, Mood.Spin };
        /// <summary>
        /// Frame step of the simulated clock: Demo's 30 frames a second, also used to bring a
        /// Preview pose forward.
        /// </summary>
        private const double Step = 1 / 30.0;

        internal static void Run(string report)
        {
            List<string> lines = new List<string>();
            int failed = 0;
            using (Assets assets = new Assets(AppDomain.CurrentDomain.BaseDirectory))
            using (PetWindow pet = new PetWindow(assets, true))
            {
                // Shown arrives through the message loop, so DoEvents lets it mark the window
                // ready and draw the first frame.
                pet.Show();
                Application.DoEvents();
                Motion m = pet.Motion;

                int count = m.PlayCount;
                bool started = pet.Laugh();
                failed += Check(lines, "laugh", started && m.Playing && m.PlayCount == count + 1, "started=" + started + " playing=" + m.Playing + " count=" + m.PlayCount);
                failed += Check(lines, "laugh refused while playing", !pet.Laugh() && m.PlayCount == count + 1, "count=" + m.PlayCount);
                pet.StopLaugh();
                failed += Check(lines, "stop", !m.Playing && !m.Resting, "playing=" + m.Playing + " resting=" + m.Resting);
                foreach (Mood mood in actions)
                {
                    pet.PlayAction(mood);
                    failed += Check(lines, "action " + mood, m.Action == mood && m.Acting, "action=" + m.Action);
                }
                pet.ToggleSleep();
                failed += Check(lines, "sleep", m.Sleeping, "action=" + m.Action);
                pet.ToggleSleep();
                failed += Check(lines, "wake", !m.Sleeping && m.Waking, "action=" + m.Action + " waking=" + m.Waking);

                // Each palette recolours the assets and the icon and rebuilds the frame cache,
                // which then holds no more than 12 frames after a whole laugh has been drawn.
                pet.StopLaugh();
                pet.Laugh();
                // Classic, the tint of a fresh window, comes last, so every step is a change.
                for (int i = 1; i <= Palette.All.Length; i++)
                {
                    Palette palette = Palette.All[i % Palette.All.Length];
                    Icon icon = pet.Icon;
                    Bitmap first = assets.Frame(0);
                    pet.SetPalette(palette);
                    bool rebuilt = ReferenceEquals(assets.Tint, palette) && !ReferenceEquals(pet.Icon, icon) && !ReferenceEquals(assets.Frame(0), first);
                    for (int frame = 0; frame < assets.Count; frame++) { m.Elapsed = frame / assets.Fps; pet.RenderNow(true); }
                    failed += Check(lines, "palette " + palette.Key, rebuilt && assets.CacheCount <= 12,
                        "tint=" + assets.Tint.Key + " rebuilt=" + rebuilt + " cache=" + assets.CacheCount);
                }
                pet.StopLaugh();

                // Placed mid-screen first, so KeepVisible has nothing to pull back.
                Rectangle area = Screen.FromControl(pet).WorkingArea;
                pet.Location = new Point(area.Left + area.Width / 2 - pet.Width / 2, area.Top + area.Height / 2 - pet.Height / 2);
                foreach (int scale in new int[] { 65, 85, 110 })
                {
                    Point before = new Point(pet.Left + pet.Width / 2, pet.Bottom);
                    pet.SetSize(scale);
                    Point after = new Point(pet.Left + pet.Width / 2, pet.Bottom);
                    failed += Check(lines, "size " + scale, pet.ScalePercent == scale && pet.ClientSize.Width == assets.Width * scale / 100 && after == before,
                        "scale=" + pet.ScalePercent + " size=" + pet.ClientSize + " bottom centre " + before + " -> " + after);
                }

                pet.ApplyFullscreen(true);
                bool laughed = pet.Laugh();
                pet.PlayAction(Mood.Hop);
                failed += Check(lines, "fullscreen hides", pet.HiddenForFullscreen && !pet.Visible && !laughed && m.Action == Mood.None,
                    "hidden=" + pet.HiddenForFullscreen + " visible=" + pet.Visible + " laughed=" + laughed + " action=" + m.Action);
                pet.ApplyFullscreen(false);
                failed += Check(lines, "fullscreen shows", !pet.HiddenForFullscreen && pet.Visible, "hidden=" + pet.HiddenForFullscreen + " visible=" + pet.Visible);

                string error = "";
                try { pet.TickWithForeground(IntPtr.Zero); }
                catch (Exception e) { error = e.GetType().Name + ": " + e.Message; }
                failed += Check(lines, "tick without foreground", error.Length == 0 && !pet.HiddenForFullscreen, error);

                // Palette changes and renders must give back every GDI object they take.
                IntPtr process = Process.GetCurrentProcess().Handle;
                int objects = Native.GetGuiResources(process, 0);
                for (int i = 0; i < 24; i++) { pet.SetPalette(Palette.All[i % Palette.All.Length]); pet.RenderNow(true); }
                int later = Native.GetGuiResources(process, 0);
                failed += Check(lines, "gdi objects", later <= objects, objects + " -> " + later);
                pet.Close();
            }
            lines.Add((lines.Count - failed) + " passed, " + failed + " failed");
            File.WriteAllLines(report, lines.ToArray(), Encoding.UTF8);
        }

        private static int Check(List<string> lines, string name, bool ok, string seen)
        {
            lines.Add(ok ? "PASS " + name : "FAIL " + name + ": " + seen);
            return ok ? 0 : 1;
        }

        /// <summary>
        /// Rows follow Palette.All; columns are idle, looking, mid-blink, mid-laugh, resting, the
        /// seven actions at half their length and asleep.
        /// </summary>
        internal static void Preview(string file)
        {
            using (Assets assets = new Assets(AppDomain.CurrentDomain.BaseDirectory))
            using (Bitmap sheet = new Bitmap(assets.Width * (actions.Length + 6), assets.Height * Palette.All.Length, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(sheet))
                {
                    for (int row = 0; row < Palette.All.Length; row++)
                    {
                        assets.SetTint(Palette.All[row]);
                        for (int column = 0; column < actions.Length + 6; column++)
                        {
                            using (Bitmap cell = Renderer.Render(assets, Pose(assets, column), 100))
                                g.DrawImageUnscaled(cell, column * assets.Width, row * assets.Height);
                        }
                    }
                }
                sheet.Save(file, ImageFormat.Png);
            }
        }

        /// <summary>
        /// A fresh Motion brought to one column's pose through its own triggers, with Update run
        /// on a simulated clock up to the moment shown.
        /// </summary>
        private static Motion Pose(Assets assets, int column)
        {
            Motion m = new Motion();
            double blink = assets.BlinkCount / assets.BlinkFps;
            if (column == 0) { Advance(m, assets, 0, false); }
            else if (column == 1) { Advance(m, assets, 0.5, true); }
            else if (column == 2) { Advance(m, assets, m.NextBlink + blink / 2, false); }
            else if (column == 3) { m.Laugh(0); Advance(m, assets, assets.Duration / 2, false); }
            else if (column == 4) { m.Laugh(0); Advance(m, assets, assets.Duration + Step, false); }
            else if (column < actions.Length + 5) { m.Play(actions[column - 5], 0); Advance(m, assets, Motion.ActionLength(actions[column - 5]) / 2, false); }
            else { m.FallAsleep(0); Advance(m, assets, 1, false); }
            return m;
        }

        private static void Advance(Motion m, Assets assets, double to, bool over)
        {
            for (double t = 0; t < to; t += Step) m.Update(t, over, assets.Duration, assets.BlinkCount / assets.BlinkFps);
            m.Update(to, over, assets.Duration, assets.BlinkCount / assets.BlinkFps);
        }

        /// <summary>
        /// One Motion at 30 frames a second: a laugh to its end and standing up, a belly poke, the
        /// seven actions, a drag to the right with release and landing, then sleep and wake.
        /// </summary>
        internal static void Demo(string folder)
        {
            Directory.CreateDirectory(folder);
            using (Assets assets = new Assets(AppDomain.CurrentDomain.BaseDirectory))
            {
                Motion m = new Motion();
                int frame = 0;
                double t = 0;
                m.Laugh(t);
                Film(m, assets, folder, ref frame, ref t, assets.Duration + 0.3, 0);
                m.Stand(t);
                Film(m, assets, folder, ref frame, ref t, 0.4, 0);
                m.Poke(t, 144, 211);
                Film(m, assets, folder, ref frame, ref t, 1, 0);
                foreach (Mood mood in actions)
                {
                    m.Play(mood, t);
                    Film(m, assets, folder, ref frame, ref t, Motion.ActionLength(mood) + 0.2, 0);
                }
                m.BeginDrag(t);
                Film(m, assets, folder, ref frame, ref t, 0.5, 8);
                m.EndDrag(t);
                Film(m, assets, folder, ref frame, ref t, 1.2, 0);
                m.FallAsleep(t);
                Film(m, assets, folder, ref frame, ref t, 1.5, 0);
                m.WakeUp(t);
                Film(m, assets, folder, ref frame, ref t, 0.5, 0);
            }
        }

        /// <summary>
        /// Writes the frames of the next seconds; a non-zero drag moves the held pet that many
        /// pixels to the right each frame.
        /// </summary>
        private static void Film(Motion m, Assets assets, string folder, ref int frame, ref double t, double seconds, double drag)
        {
            for (double end = t + seconds; t < end; t += Step)
            {
                if (drag != 0) m.Drag(t, drag);
                m.Update(t, false, assets.Duration, assets.BlinkCount / assets.BlinkFps);
                using (Bitmap picture = Renderer.Render(assets, m, 85))
                    picture.Save(Path.Combine(folder, frame.ToString("0000") + ".png"), ImageFormat.Png);
                frame++;
            }
        }
    }
}
