/*
 * The rules and error paths the jobs rest on, grouped by part: Assets, Palette and Recolor,
 * Settings.Load, Motion, Gesture, Fullscreen and FullscreenGate, PetWindow's placement and status,
 * and AutoStart.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace PrireLix
{
    /// <summary>
    /// Each test builds its own objects, so no state passes from one test to the next. Most tests
    /// read the shipped archive from Desktop.Folder. SettingsLoadRules writes settings.ini, and
    /// AutoStartRules writes the current user's Run value in the registry.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// A copy of the shipped archive in a new folder, with one entry replaced (null drops it).
        /// </summary>
        private static string Archive(string entry, byte[] data)
        {
            // Desktop.Home supplies the folder that gets the altered copy, so the shipped archive
            // itself is never written.
            string folder = Desktop.Home();
            using (ZipArchive source = ZipFile.OpenRead(Path.Combine(Desktop.Folder, "素材.nwp")))
            using (ZipArchive target = ZipFile.Open(Path.Combine(folder, "素材.nwp"), ZipArchiveMode.Create))
            {
                foreach (ZipArchiveEntry e in source.Entries)
                {
                    // Skipping the entry outright lets a test check what happens when a file the
                    // loader needs is absent.
                    if (e.FullName == entry && data == null) { continue; }
                    using (Stream from = e.Open()) using (Stream to = target.CreateEntry(e.FullName).Open())
                    {
                        // A replaced entry keeps its name and its place in the entry order, so
                        // only its bytes differ from the shipped archive.
                        if (e.FullName == entry) { to.Write(data, 0, data.Length); } else { from.CopyTo(to); }
                    }
                }
            }
            return folder;
        }

        [Fact]
        public void AssetsRejectBadArchives()
        {
            // The width of 2000 is rejected while 288 is accepted by the other loads, so Assets
            // checks the metadata's frame size.
            byte[] wide = System.Text.Encoding.UTF8.GetBytes("{\"width\":2000,\"height\":300,\"frames\":30,\"fps\":15,\"eyeFrames\":2,\"blinkFrames\":2,\"blinkFps\":12}");
            // With blinkFrames at 1 the same metadata fails, so a single blink frame is not
            // accepted.
            byte[] blinkless = System.Text.Encoding.UTF8.GetBytes("{\"width\":288,\"height\":300,\"frames\":30,\"fps\":15,\"eyeFrames\":2,\"blinkFrames\":1,\"blinkFps\":12}");
            byte[] small;
            // A valid 10 by 10 PNG, used to show that a readable image with the wrong size is
            // still refused.
            using (Bitmap b = new Bitmap(10, 10)) using (MemoryStream s = new MemoryStream()) { b.Save(s, ImageFormat.Png); small = s.ToArray(); }
            Assert.Throws<InvalidDataException>(() => new Assets(Archive("metadata.json", wide)));
            Assert.Throws<InvalidDataException>(() => new Assets(Archive("metadata.json", blinkless)));
            // The error for a missing entry names the entry, so the message tells which file is
            // absent.
            Assert.Contains("laugh/0007.png", Assert.Throws<InvalidDataException>(() => new Assets(Archive("laugh/0007.png", null))).Message);
            Assert.Throws<InvalidDataException>(() => new Assets(Archive("blink/1/01.png", small)));
        }

        [Fact]
        public void FramesClampAndTheCacheIsFirstInFirstOut()
        {
            // Frames 0 to 11 fill the cache to its 12 entries, as the count of 12 checked below
            // shows.
            using (Assets assets = new Assets(Desktop.Folder))
            {
                Bitmap first = assets.Frame(0), second = assets.Frame(1);
                for (int i = 2; i < 12; i++) { assets.Frame(i); }
                // The hit on frame 1 returns the same cached Bitmap instance and leaves it in its
                // place in the queue.
                Assert.Same(second, assets.Frame(1));
                assets.Frame(12);
                Assert.Equal(12, assets.CacheCount);
                // The 13th frame dropped frame 0; the hit on frame 1 did not save it from being next.
                Assert.Same(second, assets.Frame(1));
                // Frame 13 pushes out frame 1, the oldest entry left, although it was just read.
                // Eviction follows load order, not recent use.
                assets.Frame(13);
                Assert.NotSame(second, assets.Frame(1));
                // Frame 0 was evicted earlier, so it comes back as a new instance.
                Assert.NotSame(first, assets.Frame(0));
                // Indexes below zero clamp to frame 0, and indexes past the end clamp to the last
                // frame. Out-of-range requests never throw.
                Assert.Same(assets.Frame(0), assets.Frame(-5));
                Assert.Same(assets.Frame(assets.Count - 1), assets.Frame(assets.Count + 5));
            }
        }

        [Fact]
        public void SetTintRecoloursAndKeepsTheOriginal()
        {
            using (Assets assets = new Assets(Desktop.Folder))
            {
                // Pixel (144, 200) is sampled from each eye, blink and body frame, so it shows any
                // change the tint makes.
                Color original = assets.Eye(0).GetPixel(144, 200);
                Bitmap frame = assets.Frame(0);
                assets.SetTint(Palette.All[1]);
                Assert.NotEqual(original, assets.Eye(0).GetPixel(144, 200));
                Assert.NotEqual(original, assets.Blink(1, 1).GetPixel(144, 200));
                Assert.NotEqual(original, assets.Frame(5).GetPixel(144, 200));
                // Changing the tint drops the cached frames, so frame 0 is rebuilt with the new
                // colours rather than served stale.
                Assert.NotSame(frame, assets.Frame(0));
                // A null tint falls back to Palette.All[0], the one original palette, and the
                // untinted pixels come back exactly.
                assets.SetTint(null);
                Assert.Same(Palette.All[0], assets.Tint);
                Assert.Equal(original, assets.Eye(0).GetPixel(144, 200));
                Assert.Equal(original, assets.Frame(5).GetPixel(144, 200));
            }
        }

        [Fact]
        public void PaletteFallbacksAndRecolor()
        {
            // Any index outside 0 to Length - 1 yields the first palette instead of throwing.
            Assert.Same(Palette.All[0], Palette.ByIndex(-1));
            Assert.Same(Palette.All[0], Palette.ByIndex(Palette.All.Length));
            Assert.Same(Palette.All[5], Palette.ByIndex(5));
            Assert.Equal(3, Palette.IndexOf(Palette.All[3]));
            // A palette built here is not found in Palette.All, even though its fields look like a
            // real entry's, and IndexOf then answers 0.
            Assert.Equal(0, Palette.IndexOf(new Palette("sky", "天空蓝", 167, 0.98, 1.02)));
            Assert.Single(Palette.All, p => p.IsOriginal);
            Assert.True(Palette.All[0].IsOriginal);
            // The example of Recolor's comment, then a transparent and a grey pixel, which keep
            // their bytes.
            byte[] pixels = { 0, 100, 200, 255, 10, 20, 30, 0, 90, 90, 90, 255 };
            Assets.Recolor(pixels, Palette.All[1]);
            // The first pixel changes, while the transparent pixel (alpha 0) and the grey pixel
            // keep their bytes.
            Assert.Equal(new byte[] { 12, 204, 37, 255, 10, 20, 30, 0, 90, 90, 90, 255 }, pixels);
            byte[] coral = { 0, 100, 200, 255 };
            Assets.Recolor(coral, Palette.All[5]);
            // Palette.All[5] gives a different result from the input, so it is not a no-op like
            // the original palette.
            Assert.NotEqual(new byte[] { 0, 100, 200, 255 }, coral);
        }

        private static Settings Load(params string[] lines)
        {
            // The folder is created first so the write also works where the settings folder does
            // not exist yet.
            Directory.CreateDirectory(Settings.Folder);
            File.WriteAllLines(Path.Combine(Settings.Folder, "settings.ini"), lines);
            return Settings.Load();
        }

        [Fact]
        public void SettingsLoadRules()
        {
            // Without the file, Load must return the defaults checked on the next line.
            File.Delete(Path.Combine(Settings.Folder, "settings.ini"));
            Settings s = Settings.Load();
            Assert.Equal(new object[] { 85, false, true, true, false, true, 0 }, new object[] { s.Scale, s.Sound, s.OnTop, s.AutoHide, s.Position, s.AutoAction, s.Color });
            // scale=999 clamps to 150. Both "x=5=6" and "y=oops" fail, so Position stays false,
            // and the line "junk" is ignored. color=9 comes after color=3, and the result is 0.
            // "sound=true", "top=false" and "auto=no" change nothing, while "fullscreen=False"
            // turns AutoHide off.
            s = Load("scale=999", "x=5=6", "y=oops", "junk", "color=3", "color=9", "sound=true", "top=false", "fullscreen=False", "auto=no");
            Assert.Equal(new object[] { 150, false, true, false, false, true, 0 }, new object[] { s.Scale, s.Sound, s.OnTop, s.AutoHide, s.Position, s.AutoAction, s.Color });
            // scale=10 clamps up to 50, a negative x is accepted, and "True" and "False" are
            // honoured. "Auto=False" is ignored, so keys must match their case.
            s = Load("scale=10", "x=-20", "y=7", "color=4", "sound=True", "top=False", "Auto=False");
            Assert.Equal(new object[] { 50, true, false, true, -20, 7, 4, true }, new object[] { s.Scale, s.Sound, s.OnTop, s.Position, s.X, s.Y, s.Color, s.AutoAction });
        }

        [Fact]
        public void MotionRefusesWhileBusy()
        {
            Motion m = new Motion();
            Assert.True(m.Idle);
            // The first laugh is accepted, and while it plays every other request is refused.
            Assert.True(m.Laugh(0));
            Assert.False(m.Laugh(0.1));
            Assert.False(m.Play(Mood.Hop, 0.1) || m.FallAsleep(0.1) || m.Poke(0.1, 144, 211));
            // By 2.5 the laugh has ended and the pet rests, with Elapsed equal to 2.
            m.Update(2.5, false, 2, 0.2);
            Assert.True(m.Resting && !m.Playing && m.Elapsed == 2);
            Assert.False(m.Play(Mood.Hop, 2.6) || m.FallAsleep(2.6) || m.Poke(2.6, 144, 211));
            // Standing ends the rest and sets Waking. A drag then blocks every action until
            // EndDrag.
            m.Stand(2.6);
            Assert.True(!m.Resting && m.Waking);
            m.BeginDrag(3);
            Assert.False(m.Play(Mood.Hop, 3) || m.Poke(3, 144, 211) || m.FallAsleep(3));
            m.EndDrag(3);
            // After the drag ends, sleep is accepted although Waking was set at 2.6.
            Assert.True(m.FallAsleep(3));
            Assert.False(m.Play(Mood.Hop, 3) || m.FallAsleep(3));
            // WakeUp succeeds only once per sleep, and a laugh may interrupt sleep, which clears
            // Sleeping.
            Assert.True(m.WakeUp(3.2) && m.Waking);
            Assert.False(m.WakeUp(3.2));
            Assert.True(m.FallAsleep(3.3) && m.Laugh(3.4) && !m.Sleeping);
            m.Update(3.5, false, 2, 0.2);
            m.Stop();
            Assert.True(m.Idle);
            // Standing when not resting leaves Waking false.
            m.Stand(3.6);
            Assert.False(m.Waking);
            // The belly test includes y 279 but not 280, and x 75 but not 74.
            Assert.True(Motion.InBelly(144, 279) && !Motion.InBelly(144, 280) && Motion.InBelly(75, 211) && !Motion.InBelly(74, 211));
        }

        [Fact]
        public void MotionEndsEffectsAndBlinksOnlyWhenIdle()
        {
            Motion m = new Motion();
            m.Play(Mood.Hop, 0);
            // A hop started at 0 is still acting at 0.7 and has ended by 0.8.
            m.Update(0.7, false, 2, 0.2);
            Assert.True(m.Acting);
            m.Update(0.8, false, 2, 0.2);
            Assert.False(m.Acting);
            m.FallAsleep(1);
            // A sleeping pet never blinks, even long after its next blink time would have come.
            m.Update(100, false, 2, 0.2);
            Assert.True(m.Sleeping && !m.Blinking);
            m.WakeUp(100);
            m.Update(100.1, false, 2, 0.2);
            Assert.False(m.Blinking);
            // By 100.3 the waking phase is over, and still no blink has started.
            m.Update(100.3, false, 2, 0.2);
            Assert.True(!m.Waking && !m.Blinking);
            // Forcing NextBlink makes the next Update start a blink at exactly that time.
            m.NextBlink = 100.4;
            m.Update(100.4, false, 2, 0.2);
            Assert.True(m.Blinking);
            m.Update(100.65, false, 2, 0.2);
            // The blink is over by 100.65, and the next one is set 4 to 8 seconds later.
            Assert.True(!m.Blinking && m.NextBlink >= 104.65 && m.NextBlink <= 108.65);
        }

        [Fact]
        public void DragTiltIsClampedAndSettles()
        {
            Motion m = new Motion();
            m.Update(0, false, 2, 0.2);
            double t = 0;
            // Thirty updates at 60 per second, with the pointer moving 20 each, tilt the pet past
            // 6 but never past 7.
            for (int i = 0; i < 30; i++) { t += 1 / 60.0; m.Drag(t, 20); m.Update(t, false, 2, 0.2); }
            Assert.True(m.Holding && m.DragAngle > 6 && m.DragAngle <= 7);
            for (int i = 0; i < 30; i++) { t += 1 / 60.0; m.Drag(t, -20); m.Update(t, false, 2, 0.2); }
            Assert.True(m.DragAngle < -6 && m.DragAngle >= -7);
            // Releasing starts a landing that moves the pet. After two seconds of updates the tilt
            // is back to exactly 0.
            m.EndDrag(t);
            Assert.True(m.Landing && m.Moving);
            for (int i = 0; i < 120; i++) { t += 1 / 60.0; m.Update(t, false, 2, 0.2); }
            Assert.True(!m.Landing && !m.Moving && m.DragAngle == 0);
        }

        [Fact]
        public void GestureRules()
        {
            double second = SystemInformation.DoubleClickTime / 1000.0;
            Gesture g = new Gesture();
            g.Down(new Point(10, 10));
            // A move of 5 on each axis does not count as a drag, while the move of 6 below does.
            g.Move(new Point(15, 5));
            Assert.False(g.Dragged);
            Assert.False(g.Up(new Point(10, 10), 1));
            g.Down(new Point(10, 10));
            // A second click exactly one double-click time later still pairs with the first, so
            // the bound is inclusive.
            Assert.True(g.Up(new Point(10, 10), 1 + second));
            // A third click starts a new pair.
            g.Down(new Point(10, 10));
            Assert.False(g.Up(new Point(10, 10), 1 + second));
            g.Down(new Point(10, 10));
            // A gap of 1 + DoubleClickTime is too long, so this click becomes the first of a new
            // pair.
            Assert.False(g.Up(new Point(10, 10), 2 + 2 * second));
            g.Down(new Point(10 + SystemInformation.DoubleClickSize.Width + 1, 10));
            // A click at the same time but one pixel beyond DoubleClickSize does not pair either.
            Assert.False(g.Up(new Point(10 + SystemInformation.DoubleClickSize.Width + 1, 10), 2 + 2 * second));
            // A drag cancels the pending click.
            g.Down(new Point(10, 10));
            g.Move(new Point(10, 16));
            Assert.True(g.Dragged);
            Assert.False(g.Up(new Point(10, 16), 2 + 2 * second));
            // After the drag no click is pending, so this click only starts a pair, and an Up
            // without a Down returns false.
            g.Down(new Point(10, 16));
            Assert.False(g.Up(new Point(10, 16), 2 + 2 * second));
            Assert.False(g.Up(new Point(10, 16), 2 + 2 * second));
        }

        [Fact]
        public void FullscreenCoversAndGate()
        {
            Rectangle screen = new Rectangle(0, 0, 1280, 1024);
            // A window within 2 pixels of each screen edge counts as covering it. A gap of 3 on
            // the left, or a height 3 short, does not.
            Assert.True(Fullscreen.Covers(new Rectangle(2, 2, 1276, 1020), screen, 0, "Game"));
            Assert.False(Fullscreen.Covers(new Rectangle(3, 0, 1277, 1024), screen, 0, "Game"));
            Assert.False(Fullscreen.Covers(new Rectangle(0, 0, 1280, 1021), screen, 0, "Game"));
            // With style bits 0x00C00000 set, a window that fills the screen exactly does not
            // count.
            Assert.False(Fullscreen.Covers(screen, screen, 0x00C00000, "Game"));
            foreach (string name in new[] { "Progman", "WorkerW", "Shell_TrayWnd", "Shell_SecondaryTrayWnd" })
                Assert.False(Fullscreen.Covers(screen, screen, 0, name));
            FullscreenGate gate = new FullscreenGate();
            // Update returns true only when Hidden changes. Covering must hold past 0.15 seconds,
            // so 1.14 is too soon and 1.16 hides.
            Assert.False(gate.Update(true, 1) || gate.Update(true, 1.14));
            Assert.True(gate.Update(true, 1.16) && gate.Hidden);
            // Uncovering must hold for about a quarter second. The covered report at 2.1 restarts
            // the wait, so 2.44 is too soon and 2.46 shows again.
            Assert.False(gate.Update(false, 2) || gate.Update(true, 2.1) || gate.Update(false, 2.2) || gate.Update(false, 2.44));
            Assert.True(gate.Update(false, 2.46) && !gate.Hidden);
            // Set changes Hidden at once, so the next covered Update reports no change.
            gate.Set(true, 3);
            Assert.True(gate.Hidden);
            Assert.False(gate.Update(true, 3.01));
            gate.Reset();
            Assert.False(gate.Hidden);
        }

        [Fact]
        public void PlacementAndStatus()
        {
            // The window can sink 10 pixels below the area: the bottom limit is 1040 - 136 + 10 =
            // 914, while x stops at 1920 - 170 = 1750 and at 0 on the left.
            Assert.Equal(new Point(0, 900), PetWindow.Clamp(new Point(-50, 900), new Size(170, 136), new Rectangle(0, 0, 1920, 1040), 10));
            Assert.Equal(new Point(1750, 914), PetWindow.Clamp(new Point(1900, 990), new Size(170, 136), new Rectangle(0, 0, 1920, 1040), 10));
            // A window larger than the area is pinned to the area's top-left corner.
            Assert.Equal(new Point(100, 50), PetWindow.Clamp(new Point(0, 0), new Size(3000, 3000), new Rectangle(100, 50, 1920, 1040), 10));
            using (Assets assets = new Assets(Desktop.Folder))
            using (PetWindow pet = Desktop.Open(assets, true))
            {
                pet.Location = new Point(300, 300);
                Point centre = new Point(pet.Left + pet.Width / 2, pet.Bottom);
                // 999 clamps to 150, and the resize keeps the bottom-centre point where it was.
                pet.SetSize(999);
                Assert.Equal(150, pet.ScalePercent);
                Assert.Equal(centre, new Point(pet.Left + pet.Width / 2, pet.Bottom));
                Func<int> status = delegate
                {
                    object[] args = { Message.Create(pet.Handle, Native.Status, IntPtr.Zero, IntPtr.Zero) };
                    // WndProc takes its Message by ref, so Invoke writes the handled message back
                    // into args, and the reply is read from there.
                    typeof(PetWindow).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(pet, args);
                    return ((Message)args[0]).Result.ToInt32();
                };
                Assert.Equal(0, status());
                pet.Motion.Look = 1;
                Assert.Equal(1, status());
                pet.Laugh();
                Assert.Equal(2, status());
                pet.Motion.Resting = true;
                Assert.Equal(3, status());
                pet.Motion.Action = Mood.Sleep;
                Assert.Equal(5, status());
                // After ApplyFullscreen(true), the sleep state reports 4 instead of 5.
                pet.ApplyFullscreen(true);
                pet.Motion.Action = Mood.Sleep;
                Assert.Equal(4, status());
            }
        }

        [Fact]
        public void AutoStartRules()
        {
            AutoStart.Enabled = true;
            Assert.True(AutoStart.Enabled);
            string command = (string)Registry.CurrentUser.OpenSubKey(AutoStart.RunKey).GetValue(AutoStart.ValueName);
            // The stored command is the quoted executable path followed by --startup.
            Assert.Equal("\"" + Application.ExecutablePath + "\" --startup", command);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(AutoStart.RunKey)) { key.SetValue(AutoStart.ValueName, command.ToUpperInvariant()); }
            // Align leaves a value that differs from the command only in letter case.
            AutoStart.Align();
            Assert.Equal(command.ToUpperInvariant(), Registry.CurrentUser.OpenSubKey(AutoStart.RunKey).GetValue(AutoStart.ValueName));
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(AutoStart.RunKey)) { key.SetValue(AutoStart.ValueName, "\"old.exe\""); }
            // Align replaces a command for some other program with the current one.
            AutoStart.Align();
            Assert.Equal(command, Registry.CurrentUser.OpenSubKey(AutoStart.RunKey).GetValue(AutoStart.ValueName));
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(AutoStart.RunKey)) { key.SetValue(AutoStart.ValueName, "  "); }
            // A value of only spaces reads as disabled.
            Assert.False(AutoStart.Enabled);
            AutoStart.Enabled = false;
            Assert.False(AutoStart.Enabled);
            // Once auto-start is disabled, Align leaves no value under the Run key.
            AutoStart.Align();
            Assert.Null(Registry.CurrentUser.OpenSubKey(AutoStart.RunKey).GetValue(AutoStart.ValueName));
        }
    }
}
