/*
 * One test a job of the program: the start, --quit and --probe, a failed start, the wake of a second
 * launch and the three diagnostic switches through the built exe; the mouse, the timer, the menu,
 * the tray and the settings through a pet window, as the program joins them.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PrireLix
{
    /// <summary>
    /// Each test builds its own Assets, window or temporary home. Windows opened with Desktop.Open
    /// run in test mode. The tray and settings tests create a non-test window, which reads and
    /// writes settings.ini under Settings.Folder.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// The pet's belly in client pixels at the default 85 % size: 144 × 85 / 100 = 122 and 211
        /// × 85 / 100 = 179 after integer division. (144, 211) is the same asset point that Demo
        /// pokes.
        /// </summary>
        private static readonly Point belly = new Point(144 * 85 / 100, 211 * 85 / 100);

        /// <summary>
        /// Runs the exe with --probe pointed at a file in the given home, waits for it to exit, and
        /// returns the report. The report holds lines such as Found=, Visible= and Bounds=.
        /// </summary>
        private static string Probe(string home)
        {
            string file = Path.Combine(home, "probe.txt");
            Desktop.Run(home, "--probe \"" + file + "\"");
            return File.ReadAllText(file);
        }

        [Fact]
        public void StartProbeAndQuit()
        {
            string home = Desktop.Home();
            // The pump lets X take down the windows of earlier tests.
            Assert.True(Desktop.Pump(delegate { return Probe(home).Contains("Found=False"); }));
            using (Process pet = Desktop.Start(Desktop.Folder, home, ""))
            {
                string report = "";
                // A probe only reports Found=True once the started pet has come up, which can take
                // up to 60 seconds. The last report is kept, so a failing assert shows it.
                Assert.True(Desktop.Pump(delegate { return (report = Probe(home)).Contains("Found=True"); }, 60), report);
                Assert.Contains("Visible=True", report);
                // Bounds= carries left, top, right and bottom separated by commas, so b[2] − b[0]
                // is the width. 288 × 85 / 100 = 244 at the default size.
                int[] b = report.Split('\n').First(l => l.StartsWith("Bounds=")).Substring(7).Trim().Split(',').Select(int.Parse).ToArray();
                Rectangle screen = Screen.PrimaryScreen.Bounds;
                // Home sinks the pet 12 px (at 85 %, 10) below the bottom of the working area.
                Assert.True(b[0] >= screen.Left && b[1] >= screen.Top && b[2] <= screen.Right && b[3] <= screen.Bottom + 10 && b[2] - b[0] == 244, report);
                // --quit asks the running pet to close, and closing writes its settings. The
                // stored x and y must then equal the left and top that the probe saw.
                Desktop.Run(home, "--quit");
                Assert.True(pet.WaitForExit(20000));
                string[] ini = File.ReadAllLines(Desktop.SettingsFile(home));
                Assert.Contains("x=" + b[0], ini);
                Assert.Contains("y=" + b[1], ini);
            }
        }

        [Fact]
        public void FailedStartIsLogged()
        {
            // The copied folder holds only the exe, its config and libwin32.so, so the program
            // starts without its asset file.
            string folder = Desktop.Home(), home = Desktop.Home();
            foreach (string name in new[] { "PrireLix.exe", "PrireLix.exe.config", "libwin32.so" })
                File.Copy(Path.Combine(Desktop.Folder, name), Path.Combine(folder, name));
            string log = Path.Combine(home, ".local", "share", "PrireLixPet", "error.log");
            using (Process pet = Desktop.Start(folder, home, ""))
            {
                // The message box then waits for a click.
                bool logged = Desktop.Pump(delegate { return File.Exists(log); }, 60);
                // The process is killed before the assert, so a failed wait still leaves no
                // process behind. Its log must name the asset file it could not find.
                pet.Kill();
                Assert.True(logged);
            }
            Assert.Contains("素材.nwp", File.ReadAllText(log));
        }

        [Fact]
        public void WakeSendsThePetHome()
        {
            using (Assets assets = new Assets(Desktop.Folder))
            using (PetWindow pet = Desktop.Open(assets, true))
            {
                // Desktop.Open has already placed the window at its home. Moving it away lets the
                // test see the Wake message bring it back.
                Point home = pet.Location;
                pet.Location = new Point(home.X - 300, home.Y - 200);
                // The window is found by title and sent Wake, just as a second launch would do.
                Native.PostMessage(Native.FindWindow(null, Native.Title), Native.Wake, IntPtr.Zero, IntPtr.Zero);
                Assert.True(Desktop.Pump(delegate { return pet.Location == home; }), pet.Location.ToString());
            }
        }

        [Fact]
        public void SelfTestPasses()
        {
            string home = Desktop.Home(), report = Path.Combine(home, "r.txt");
            // The last report line must read "N passed, 0 failed" with N at least 1. No
            // settings.ini may appear in the home, because the self-test must leave settings
            // alone.
            Desktop.Run(home, "--self-test \"" + report + "\"");
            string[] lines = File.ReadAllLines(report);
            Assert.Matches("^[1-9][0-9]* passed, 0 failed$", lines.Last());
            Assert.False(File.Exists(Desktop.SettingsFile(home)));
        }

        [Fact]
        public void PreviewWritesTheSheet()
        {
            string home = Desktop.Home(), file = Path.Combine(home, "p.png");
            // There are thirteen columns, the seven actions plus six other poses. There are six
            // rows, one per palette.
            Desktop.Run(home, "--preview \"" + file + "\"");
            // Six palettes by thirteen poses of 288×300.
            using (Bitmap sheet = new Bitmap(file)) { Assert.Equal(new Size(288 * 13, 300 * 6), sheet.Size); }
        }

        [Fact]
        public void DemoWritesMovingFrames()
        {
            string home = Desktop.Home(), folder = Path.Combine(home, "d");
            Desktop.Run(home, "--demo \"" + folder + "\"");
            // The names are zero-padded to four digits, so sorting them by name gives frame order.
            string[] frames = Directory.GetFiles(folder, "*.png").OrderBy(f => f).ToArray();
            Assert.True(frames.Length > 300);
            Assert.Equal("0000.png", Path.GetFileName(frames[0]));
            // More than half the files must differ byte for byte. This shows the frames move
            // rather than repeat one still picture.
            Assert.True(frames.Select(f => Convert.ToBase64String(File.ReadAllBytes(f))).Distinct().Count() > frames.Length / 2);
        }

        [Fact]
        public void PoseReachesThePicture()
        {
            using (Assets assets = new Assets(Desktop.Folder))
            {
                // A fresh Motion rendered at 100 % is the idle reference. Each pose below sets
                // only the fields its effect reads and must change at least one pixel.
                byte[] idle = Pixels(Renderer.Render(assets, new Motion(), 100));
                // Each effect alone, at a moment where its value is not 0.
                Action<Motion>[] poses = {
                    m => m.DragAngle = 5,
                    m => { m.Action = Mood.Hop; m.ActionStart = 0; m.Clock = 0.39; },
                    m => { m.Action = Mood.Hop; m.ActionStart = 0; m.Clock = 0.05; },
                    m => { m.Action = Mood.Heart; m.ActionStart = 0; m.Clock = 0.2; },
                    m => { m.Action = Mood.Spin; m.ActionStart = 0; m.Clock = 0.3; },
                    m => { m.Action = Mood.Sleep; m.ActionStart = 0; },
                    m => { m.PokeStart = 0; m.Clock = 0.12; },
                    m => { m.LandingStart = 0; m.Clock = 0.08; },
                    m => { m.WakeStart = 0; m.Clock = 0.12; }
                };
                for (int i = 0; i < poses.Length; i++)
                {
                    Motion m = new Motion();
                    poses[i](m);
                    Assert.False(idle.SequenceEqual(Pixels(Renderer.Render(assets, m, 100))), "pose " + i);
                }
                // Sizes use integer math: 288 × 65 / 100 = 187.2 gives 187, and 300 × 65 / 100 =
                // 195.
                using (Bitmap small = Renderer.Render(assets, new Motion(), 65)) { Assert.Equal(new Size(187, 195), small.Size); }
            }
        }

        /// <summary>
        /// Pixels takes ownership of the bitmap and disposes it. The BMP bytes include the header,
        /// so equal arrays mean equal size and equal pixels.
        /// </summary>
        private static byte[] Pixels(Bitmap bitmap)
        {
            using (bitmap)
            using (MemoryStream stream = new MemoryStream())
            {
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Bmp);
                return stream.ToArray();
            }
        }

        [Fact]
        public void HoverLooksAtTheCursor()
        {
            using (Assets assets = new Assets(Desktop.Folder))
            using (PetWindow pet = Desktop.Open(assets, true))
            {
                // Each pump round calls Tick, so the pet reads the cursor again. Look should
                // become 1 while the cursor is over the belly.
                Cursor.Position = pet.PointToScreen(belly);
                Assert.True(Desktop.Pump(delegate { pet.Tick(); return pet.Motion.Look == 1; }));
                // With the cursor at the screen origin, away from the window, Look returns to 0.
                Cursor.Position = Point.Empty;
                Assert.True(Desktop.Pump(delegate { pet.Tick(); return pet.Motion.Look == 0; }));
            }
        }

        [Fact]
        public void BlinksWhileIdle()
        {
            using (Assets assets = new Assets(Desktop.Folder))
            using (PetWindow pet = Desktop.Open(assets, true))
            {
                // Setting NextBlink to 0 makes a blink due now, so one Tick starts it.
                pet.Motion.NextBlink = 0;
                pet.Tick();
                Assert.True(pet.Motion.Blinking);
                // Ticking continues until the blink ends. The next blink must then be scheduled at
                // least 4 seconds after the clock.
                Assert.True(Desktop.Pump(delegate { pet.Tick(); return !pet.Motion.Blinking; }));
                Assert.True(pet.Motion.NextBlink >= pet.Motion.Clock + 4);
            }
        }

        [Fact]
        public void DoubleClickLaughsThenRestsAndAClickStandsItUp()
        {
            using (Assets assets = new Assets(Desktop.Folder))
            using (PetWindow pet = Desktop.Open(assets, true))
            {
                // Two clicks posted back to back reach the window as a double click. They start
                // exactly one laugh, so PlayCount is 1.
                Desktop.Click(pet, belly);
                Desktop.Click(pet, belly);
                Assert.True(Desktop.Pump(delegate { return pet.Motion.Playing; }));
                Assert.Equal(1, pet.Motion.PlayCount);
                // The clip runs its two seconds, and the pet sits resting.
                Assert.True(Desktop.Pump(delegate { pet.Tick(); return pet.Motion.Resting; }));
                // A click on the resting pet stands it up, and standing up plays the wake stretch.
                Desktop.Click(pet, belly);
                Assert.True(Desktop.Pump(delegate { return !pet.Motion.Resting; }));
                Assert.True(pet.Motion.Waking);
            }
        }

        [Fact]
        public void PokeOnlyOnTheBelly()
        {
            using (Assets assets = new Assets(Desktop.Folder))
            using (PetWindow pet = Desktop.Open(assets, true))
            {
                // This click is at the belly's x but only 60 px from the top, outside the belly.
                // Pumping for 0.3 s lets the posted messages arrive before the assert.
                Desktop.Click(pet, new Point(belly.X, 60));
                Desktop.Pump(delegate { return false; }, 0.3);
                Assert.False(pet.Motion.Poking);
                Desktop.Click(pet, belly);
                Assert.True(Desktop.Pump(delegate { return pet.Motion.Poking; }));
                // PokeX is in asset pixels. The client point 122 at 85 % maps back to about 143.5,
                // which rounds to 144 at zero decimals.
                Assert.Equal(144, pet.Motion.PokeX, 0);
            }
        }

        [Fact]
        public void DragMovesTiltsAndLandsUpright()
        {
            using (Assets assets = new Assets(Desktop.Folder))
            using (PetWindow pet = Desktop.Open(assets, true))
            {
                Point start = pet.Location, grip = pet.PointToScreen(belly);
                // The left button goes down on the belly, and each of six moves puts the pointer
                // 20 px further left and 10 px higher than the grip.
                Desktop.Mouse(pet, 0x0201, belly, 1);
                for (int step = 1; step <= 6; step++)
                {
                    Point pointer = new Point(grip.X - 20 * step, grip.Y - 10 * step);
                    Desktop.Mouse(pet, 0x0200, pet.PointToClient(pointer), 1);
                    // The pump waits until the belly lies under the pointer again, which shows the
                    // window follows the drag. A Tick after each step lets the tilt build up.
                    Assert.True(Desktop.Pump(delegate { return pet.PointToScreen(belly) == pointer; }));
                    pet.Tick();
                }
                // Dragging to the left tilts the pet to a negative angle.
                Assert.True(pet.Motion.Holding && pet.Motion.DragAngle < 0);
                Desktop.Mouse(pet, 0x0202, belly, 0);
                Assert.True(Desktop.Pump(delegate { return !pet.Motion.Holding; }));
                // After six steps the window has moved 6 × 20 = 120 px left and 6 × 10 = 60 px up.
                Assert.Equal(new Point(start.X - 120, start.Y - 60), pet.Location);
                // Ticking continues until the landing settles, and the pet must then stand
                // upright.
                Assert.True(Desktop.Pump(delegate { pet.Tick(); return !pet.Motion.Moving; }));
                Assert.Equal(0, pet.Motion.DragAngle);
            }
        }

        [Fact]
        public void AutoActionOnlyWhenEnabled()
        {
            using (Assets assets = new Assets(Desktop.Folder))
            using (PetWindow pet = Desktop.Open(assets, true))
            {
                pet.SetAutoAction(false);
                // Setting NextAuto to 0 makes an auto action due. With auto action disabled, the
                // Tick must start nothing.
                pet.Motion.NextAuto = 0;
                pet.Tick();
                Assert.False(pet.Motion.Acting);
                pet.SetAutoAction(true);
                pet.Motion.NextAuto = 0;
                pet.Tick();
                Assert.True(pet.Motion.Acting);
                // Once an auto action has started, the next one is scheduled at least 22 seconds
                // later.
                Assert.True(pet.Motion.NextAuto >= pet.Motion.Clock + 22);
            }
        }

        [Fact]
        public void MenuPlaysLaughsActionsAndSleep()
        {
            using (Assets assets = new Assets(Desktop.Folder))
            using (PetWindow pet = Desktop.Open(assets, true))
            {
                // The menu is a private field, reached by reflection.
                ContextMenuStrip menu = (ContextMenuStrip)Desktop.Member(pet, "menu");
                ToolStripMenuItem stop = Desktop.Item(menu.Items, "停止大笑 / 站起来");
                Desktop.Item(menu.Items, "捧腹大笑（双击）").PerformClick();
                Assert.True(pet.Motion.Playing);
                // A right click opens the menu, which refreshes its marks.
                Desktop.Mouse(pet, 0x0204, belly, 2);
                Assert.True(Desktop.Pump(delegate { return stop.Enabled; }));
                // The menu is closed before the stop item is clicked.
                menu.Close();
                stop.PerformClick();
                Assert.False(pet.Motion.Playing);
                ToolStripMenuItem actions = Desktop.Item(menu.Items, "动作");
                // Only items tagged with a Mood are clicked here. Sleep and wake are clicked by
                // name afterwards.
                foreach (ToolStripMenuItem item in actions.DropDownItems.OfType<ToolStripMenuItem>().Where(i => i.Tag is Mood))
                {
                    item.PerformClick();
                    Assert.Equal((Mood)item.Tag, pet.Motion.Action);
                }
                Desktop.Item(actions.DropDownItems, "睡觉").PerformClick();
                Assert.True(pet.Motion.Sleeping);
                Desktop.Item(actions.DropDownItems, "叫醒").PerformClick();
                Assert.False(pet.Motion.Sleeping);
            }
        }

        [Fact]
        public void MenuSettingsApply()
        {
            using (Assets assets = new Assets(Desktop.Folder))
            using (PetWindow pet = Desktop.Open(assets, true))
            {
                ContextMenuStrip menu = (ContextMenuStrip)Desktop.Member(pet, "menu");
                Point home = pet.Location;
                pet.Location = new Point(10, 10);
                Desktop.Item(menu.Items, "回到屏幕右下角").PerformClick();
                Assert.Equal(home, pet.Location);
                // The icon's centre pixel under the first palette, kept for comparison after every
                // palette item has been clicked.
                Color classic = pet.Icon.ToBitmap().GetPixel(16, 16);
                foreach (ToolStripMenuItem item in Desktop.Item(menu.Items, "颜色").DropDownItems)
                {
                    item.PerformClick();
                    // Each palette item is tagged with its palette, becomes the assets' tint and
                    // is checked.
                    Assert.Same(item.Tag, assets.Tint);
                    Assert.True(item.Checked);
                }
                // The last palette, coral, recolours the icon too.
                Assert.NotEqual(classic, pet.Icon.ToBitmap().GetPixel(16, 16));
                foreach (ToolStripMenuItem item in Desktop.Item(menu.Items, "大小").DropDownItems)
                {
                    item.PerformClick();
                    Assert.Equal((int)item.Tag, pet.ScalePercent);
                    // Each size item is tagged with a percent, and the client width follows it
                    // with integer math.
                    Assert.Equal(assets.Width * (int)item.Tag / 100, pet.ClientSize.Width);
                }
                Desktop.Item(menu.Items, "原版笑声").PerformClick();
                Assert.True(pet.SoundEnabled);
                ToolStripMenuItem auto = Desktop.Item(menu.Items, "自动小动作");
                auto.PerformClick();
                Assert.False(auto.Checked);
                Desktop.Item(menu.Items, "总在最上面").PerformClick();
                Assert.False(pet.TopMost);
                // The second click on this item must turn autostart off again.
                Desktop.Item(menu.Items, "开机自启").PerformClick();
                Assert.True(AutoStart.Enabled);
                Desktop.Item(menu.Items, "开机自启").PerformClick();
                Assert.False(AutoStart.Enabled);
                Desktop.Item(menu.Items, "退出奶蛙").PerformClick();
                // Exit may either dispose the window or only hide it, so both count.
                Assert.True(pet.IsDisposed || !pet.Visible);
            }
        }

        [Fact]
        public void AutoHideOverAFullScreenWindow()
        {
            using (Assets assets = new Assets(Desktop.Folder))
            using (PetWindow pet = Desktop.Open(assets, true))
            using (Form cover = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = Screen.PrimaryScreen.Bounds })
            {
                cover.Show();
                // The cover's handle is passed as the foreground window, so the check does not
                // depend on which window actually has focus.
                Assert.True(Desktop.Pump(delegate { pet.TickWithForeground(cover.Handle); return pet.HiddenForFullscreen; }));
                Assert.False(pet.Visible);
                ToolStripMenuItem item = Desktop.Item(((ContextMenuStrip)Desktop.Member(pet, "menu")).Items, "全屏时自动隐藏");
                item.PerformClick();
                Assert.False(pet.HiddenForFullscreen || item.Checked);
                Assert.True(pet.Visible);
                // With the option unchecked, further ticks over the same cover must not hide the
                // pet again.
                pet.TickWithForeground(cover.Handle);
                Desktop.Pump(delegate { pet.TickWithForeground(cover.Handle); return false; }, 0.5);
                Assert.False(pet.HiddenForFullscreen);
            }
        }

        [Fact]
        public void TrayHasTheMenuAndGoesHome()
        {
            // Deleting settings.ini makes the non-test window start from defaults at its home
            // position.
            File.Delete(Path.Combine(Settings.Folder, "settings.ini"));
            using (Assets assets = new Assets(Desktop.Folder))
            using (PetWindow pet = new PetWindow(assets, false))
            {
                NotifyIcon tray = (NotifyIcon)Desktop.Member(pet, "tray");
                Assert.Same(Desktop.Member(pet, "menu"), tray.ContextMenuStrip);
                Assert.Same(pet.Icon, tray.Icon);
                Point home = pet.Location;
                pet.Location = new Point(10, 10);
                // The tray's protected double-click handler is called by reflection, as a user's
                // double click would call it, and it must send the pet home.
                Desktop.Member(tray, "OnDoubleClick", EventArgs.Empty);
                Assert.Equal(home, pet.Location);
            }
        }

        [Fact]
        public void SettingsAreSavedAndRestored()
        {
            // The first window changes settings through its setters, and they must reach the file
            // it writes.
            File.Delete(Path.Combine(Settings.Folder, "settings.ini"));
            using (Assets assets = new Assets(Desktop.Folder))
            using (PetWindow pet = new PetWindow(assets, false))
            {
                pet.SetSize(110);
                pet.SetSound(true);
                pet.SetPalette(Palette.All[2]);
                pet.SetAutoAction(false);
                pet.SetAutoHide(false);
                pet.Location = new Point(40, 30);
                // Sizing again after the move shifts the window, since SetSize keeps the bottom
                // centre. The stored x and y are therefore wherever this call leaves it, not (40,
                // 30).
                pet.SetSize(65);
            }
            Settings s = Settings.Load();
            // The expected values are the last scale, 65, sound on, palette index 2, auto action
            // and auto hide off, and a saved position.
            Assert.Equal(new object[] { 65, true, 2, false, false, true }, new object[] { s.Scale, s.Sound, s.Color, s.AutoAction, s.AutoHide, s.Position });
            using (Assets assets = new Assets(Desktop.Folder))
            using (PetWindow pet = new PetWindow(assets, false))
            {
                // A second window must open at the stored point with the stored palette.
                Assert.Equal(new Point(s.X, s.Y), pet.Location);
                Assert.Same(Palette.All[2], assets.Tint);
            }
        }
    }
}
