/*
 * Hosts the pet in a borderless form that is left out of the taskbar. Its pixels are pushed
 * through LayeredSurface from bitmaps that Renderer builds out of Assets and the shared Motion
 * state. A timer drives Tick, which polls the foreground window for full-screen hiding, feeds
 * cursor hover into Motion.Update, starts random auto actions and redraws only when a visual key
 * changes. Mouse handlers pass presses through Gesture to tell drags, pokes and double-click
 * laughs apart, and the context menu and tray call the same internal setters. Each setting change
 * writes into one Settings object and calls Save, which also records the window position, except
 * in test mode.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PrireLix
{
    internal sealed class PetWindow : Form
    {
        /// <summary>
        /// Set only by ApplyFullscreen; while true, actions, laughs, sleep toggles and rendering
        /// all return early.
        /// </summary>
        internal bool HiddenForFullscreen { get; private set; }
        internal int ScalePercent { get { return settings.Scale; } }
        internal bool SoundEnabled { get { return settings.Sound; } }
        /// <summary>
        /// Shared by all instances; it picks both the auto action and the delay before the next
        /// one.
        /// </summary>
        private static readonly Random picker = new Random();
        /// <summary>
        /// Moods Tick may pick for auto actions; Mood.Sleep is not here, so an auto action never
        /// puts the pet to sleep.
        /// </summary>
        private static readonly Mood[] autoPool = { Mood.Hop, Mood.Dance, Mood.Heart, Mood.Shy, Mood.Anger, Mood.Confused, Mood.Spin };
        private readonly Assets assets;
        /// <summary>
        /// When true, settings start as fresh defaults and are never saved, no tray icon is made,
        /// the timer is never started and laugh sound is not played.
        /// </summary>
        private readonly bool testing;
        private readonly Settings settings;
        internal readonly Motion Motion;
        private readonly Gesture gesture;
        /// <summary>
        /// Now reads this clock in seconds; Motion times, the auto schedule and the full-screen
        /// gate all share it.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch watch;
        private readonly Timer timer;
        private readonly LayeredSurface surface;
        private readonly System.Media.SoundPlayer sound;
        private Icon petIcon;
        private readonly ContextMenuStrip menu;
        private readonly NotifyIcon tray;
        private ToolStripMenuItem soundItem, topItem, stopItem, fullscreenItem, autoItem, autostartItem;
        private ToolStripMenuItem sleepActionItem;
        /// <summary>
        /// dragWindow is the location at press time and is combined with the total pointer offset;
        /// lastDragPointer is the previous move's pointer, used for the per-move horizontal delta
        /// given to Motion.Drag.
        /// </summary>
        private Point dragWindow, lastDragPointer;
        private readonly FullscreenGate fullscreenGate = new FullscreenGate();
        /// <summary>
        /// Now value before which the timer skips the foreground poll, so polls run every 0.12 s
        /// although ticks come every 16 ms.
        /// </summary>
        private double nextFullscreenCheck;
        private double Now { get { return watch.Elapsed.TotalSeconds; } }
        /// <summary>
        /// Key of the last drawn frame; it starts empty, so the first unforced render still draws.
        /// </summary>
        private string lastVisual = "";
        /// <summary>
        /// disposing stops RenderNow once cleanup has begun; menuOpen freezes hover and full-screen
        /// checks; ready is set in Shown and gates hit testing, full-screen checks and the 0x7E
        /// handling.
        /// </summary>
        private bool disposing, menuOpen, ready;
        internal PetWindow(Assets a, bool test)
        {
            assets = a;
            testing = test;
            settings = testing ? new Settings() : Settings.Load();
            // The tint is applied before the icon is built from the eye image, so the first icon
            // already shows the saved colour.
            assets.SetTint(Palette.ByIndex(settings.Color));
            Motion = new Motion();
            gesture = new Gesture();
            watch = System.Diagnostics.Stopwatch.StartNew();
            timer = new Timer();
            surface = new LayeredSurface();
            Text = Native.Title;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            SetStyle(ControlStyles.UserPaint | ControlStyles.StandardClick | ControlStyles.StandardDoubleClick | ControlStyles.AllPaintingInWmPaint, true);
            ClientSize = SizeFor(settings.Scale);
            TopMost = settings.OnTop;
            Cursor = Cursors.Hand;
            // A saved position is restored, otherwise the pet goes home; either way KeepVisible
            // then pulls it inside the working area of the screen that holds the window.
            if (settings.Position)
            {
                Location = new Point(settings.X, settings.Y);
            }
            else
            {
                Home();
            }
            KeepVisible();
            petIcon = Renderer.CreateIcon(assets.Eye(0));
            Icon = petIcon;
            // Without the audio file, sound stays null, every sound call is skipped and UpdateMenu
            // disables the sound item.
            if (System.IO.File.Exists(assets.AudioPath))
            {
                sound = new System.Media.SoundPlayer(assets.AudioPath);
                sound.Load();
            }
            menu = BuildMenu();
            if (!testing)
            {
                tray = new NotifyIcon
                {
                    Icon = petIcon,
                    Text = "奶蛙 · 戳肚子 / 双击笑 / 拖动",
                    ContextMenuStrip = menu,
                    Visible = true
                };
                tray.DoubleClick += delegate { ReturnHome(); };
            }
            // 16 ms while visible; ApplyFullscreen switches to 150 ms while hidden and back again.
            timer.Interval = 16;
            timer.Tick += delegate { Tick(); };
            // ready must be set before CheckFullscreen, which returns at once otherwise; in test
            // mode the timer is never started, so Tick runs only when called directly.
            Shown += delegate
            {
                ready = true;
                RenderNow(true);
                if (!testing)
                {
                    CheckFullscreen(true);
                    timer.Start();
                }
            };
        }
        /// <summary>
        /// Showing the form does not activate it, so the pet does not take focus from the window in
        /// use.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams p = base.CreateParams;
                // ORs extra extended-style and class-style bits into the defaults instead of
                // replacing them.
                p.ExStyle |= 0x00080000 | 0x00000080 | 0x08000000;
                p.ClassStyle |= 0x0008;
                return p;
            }
        }

        protected override void WndProc(ref Message m)
        {
            // Messages Wake and Status are handled here and never reach base; Wake sends the
            // pet home.
            if (m.Msg == Native.Wake) { ReturnHome(); return; }
            if (m.Msg == Native.Status)
            {
                // State code by priority: hidden 4, sleeping 5, resting 3, playing 2, looking 1,
                // else 0; a pet that sleeps while hidden reports 4.
                m.Result = (IntPtr)(HiddenForFullscreen ? 4 :
                    Motion.Sleeping ? 5 :
                    Motion.Resting ? 3 :
                    Motion.Playing ? 2 :
                    Motion.Look > 0.5 ? 1 : 0);
                return;
            }
            if (m.Msg == 0x21) { m.Result = (IntPtr)3; return; }
            // Skipped before Shown and while a press is active, so base handles it then;
            // coordinates are packed X low, Y high and cast to short so negative values survive,
            // e.g. a low word of 0xFFF6 becomes -10, and the answer is 1 only where surface.Hit
            // reports part of the pet.
            if (m.Msg == 0x0084 && ready && !gesture.Pressed)
            {
                long lparam = m.LParam.ToInt64();
                Point client = PointToClient(new Point((short)(lparam & 0xFFFF), (short)((lparam >> 16) & 0xFFFF)));
                m.Result = surface.Hit(client.X, client.Y) ? (IntPtr)1 : new IntPtr(-1);
                return;
            }
            base.WndProc(ref m);
            // Runs after base handling: the window is clamped back onto a working area, redrawn
            // and its position saved.
            if (m.Msg == 0x007E && ready)
            {
                KeepVisible();
                RenderNow(true);
                Save();
            }
        }

        /// <summary>
        /// Built once in the constructor; toggles are kept in fields and radio items carry a Tag,
        /// so UpdateMenu can refresh every mark each time the menu opens.
        /// </summary>
        private ContextMenuStrip BuildMenu()
        {
            ContextMenuStrip m = new ContextMenuStrip { Font = new Font("Microsoft YaHei UI", 10.0f), ShowImageMargin = false };
            m.Items.Add(new ToolStripMenuItem("奶蛙 · 多色动作版") { Enabled = false });
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("捧腹大笑（双击）", null, delegate { Laugh(); });
            // One item serves two states: a resting pet stands up, anything else stops the laugh
            // or action and its sound.
            stopItem = new ToolStripMenuItem("停止大笑 / 站起来", null, delegate { if (Motion.Resting) { Motion.Stand(Now); RenderNow(true); } else { StopLaugh(); } });
            m.Items.Add(stopItem);
            ToolStripMenuItem actions = new ToolStripMenuItem("动作");
            actions.DropDownItems.Add(ActionEntry("蹦跳欢呼", Mood.Hop));
            actions.DropDownItems.Add(ActionEntry("跳舞摇摆", Mood.Dance));
            actions.DropDownItems.Add(ActionEntry("比心", Mood.Heart));
            actions.DropDownItems.Add(ActionEntry("害羞", Mood.Shy));
            actions.DropDownItems.Add(ActionEntry("抱臂生闷气", Mood.Anger));
            actions.DropDownItems.Add(ActionEntry("摊手疑惑", Mood.Confused));
            actions.DropDownItems.Add(ActionEntry("转圈", Mood.Spin));
            sleepActionItem = new ToolStripMenuItem("睡觉", null, delegate { ToggleSleep(); });
            actions.DropDownItems.Add(sleepActionItem);
            m.Items.Add(actions);
            ToolStripMenuItem colors = new ToolStripMenuItem("颜色");
            for (int i = 0; i < Palette.All.Length; i++)
            {
                Palette palette = Palette.All[i];
                // Copied into a loop-local so each delegate captures its own palette; capturing i
                // would give every item the index after the loop ends.
                ToolStripMenuItem item = new ToolStripMenuItem(palette.Label, null, delegate { SetPalette(palette); });
                item.Tag = palette;
                colors.DropDownItems.Add(item);
            }
            m.Items.Add(colors);
            m.Items.Add(new ToolStripSeparator());
            soundItem = new ToolStripMenuItem("原版笑声", null, delegate { SetSound(!settings.Sound); });
            m.Items.Add(soundItem);
            autoItem = new ToolStripMenuItem("自动小动作", null, delegate { SetAutoAction(!settings.AutoAction); });
            m.Items.Add(autoItem);
            m.Items.Add(new ToolStripSeparator());

            ToolStripMenuItem size = new ToolStripMenuItem("大小");
            // Percent scales; the int Tag lets UpdateMenu check the item equal to settings.Scale,
            // and none is checked for other values.
            int[] sizes = { 65, 85, 110 };
            string[] labels = { "小号", "标准", "大号" };
            for (int i = 0; i < sizes.Length; i++)
            {
                int value = sizes[i];
                ToolStripMenuItem item = new ToolStripMenuItem(labels[i], null, delegate { SetSize(value); });
                item.Tag = value;
                size.DropDownItems.Add(item);
            }
            m.Items.Add(size);

            // Toggles the form's TopMost directly and copies the result into settings.
            topItem = new ToolStripMenuItem("总在最上面", null, delegate { TopMost = !TopMost; settings.OnTop = TopMost; Save(); UpdateMenu(); });
            m.Items.Add(topItem);
            fullscreenItem = new ToolStripMenuItem("全屏时自动隐藏", null, delegate { SetAutoHide(!settings.AutoHide); });
            m.Items.Add(fullscreenItem);
            // The mark reads AutoStart.Enabled back instead of keeping a copy in settings.
            autostartItem = new ToolStripMenuItem("开机自启", null, delegate { SetAutoStart(!AutoStart.Enabled); });
            m.Items.Add(autostartItem);

            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("回到屏幕右下角", null, delegate { ReturnHome(); });
            m.Items.Add("打开使用说明", null, delegate
            {
                // Opens the text file beside the program through the shell, so its default handler
                // shows it.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "使用说明.txt")) { UseShellExecute = true });
            });
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("退出奶蛙", null, delegate { Close(); });
            // Opening refreshes all marks; menuOpen pauses hover looking and full-screen checks
            // until Closed.
            m.Opening += delegate { menuOpen = true; UpdateMenu(); };
            m.Closed += delegate { menuOpen = false; };
            return m;
        }

        private ToolStripMenuItem ActionEntry(string label, Mood mood)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(label, null, delegate { PlayAction(mood); });
            item.Tag = mood;
            return item;
        }

        private void UpdateMenu()
        {
            // Returns while the menu field is still unassigned, which it is until BuildMenu
            // returns in the constructor.
            if (menu == null) { return; }
            SetToggleMark(soundItem, settings.Sound);
            soundItem.Enabled = sound != null;
            SetToggleMark(topItem, TopMost);
            stopItem.Enabled = Motion.Playing || Motion.Resting;
            SetToggleMark(fullscreenItem, settings.AutoHide);
            SetToggleMark(autoItem, settings.AutoAction);
            SetToggleMark(autostartItem, AutoStart.Enabled);
            if (sleepActionItem != null) { sleepActionItem.Text = Motion.Sleeping ? "叫醒" : "睡觉"; }
            // Walks one level of submenus; int tags are matched to Scale, Palette tags by index to
            // Color, and Mood tags are left untouched.
            foreach (ToolStripItem entry in menu.Items)
            {
                ToolStripMenuItem group = entry as ToolStripMenuItem;
                if (group == null) { continue; }
                foreach (ToolStripItem item in group.DropDownItems)
                {
                    ToolStripMenuItem radio = item as ToolStripMenuItem;
                    if (radio == null) { continue; }
                    if (radio.Tag is int) { radio.Checked = (int)radio.Tag == settings.Scale; }
                    else if (radio.Tag is Palette) { radio.Checked = Palette.IndexOf((Palette)radio.Tag) == settings.Color; }
                }
            }
        }

        /// <summary>
        /// The state is shown twice: as the check mark and as "✓" in the shortcut-key column, with
        /// a single space when off.
        /// </summary>
        private static void SetToggleMark(ToolStripMenuItem item, bool selected)
        {
            item.Checked = selected;
            item.ShowShortcutKeys = true;
            item.ShortcutKeyDisplayString = selected ? "✓" : " ";
        }

        internal void SetSound(bool enabled)
        {
            // Sound can only stay on if a player exists; turning it off also stops any clip that
            // is playing.
            settings.Sound = enabled && sound != null;
            if (!settings.Sound && sound != null) { sound.Stop(); }
            UpdateMenu();
            Save();
        }

        internal void PlayAction(Mood mood)
        {
            if (HiddenForFullscreen) { return; }
            // Sleep goes through ToggleSleep; other moods first wake a sleeper and stand a resting
            // pet, and those changes remain even when Motion.Play then refuses.
            if (mood == Mood.Sleep) { ToggleSleep(); return; }
            if (Motion.Sleeping) { Motion.WakeUp(Now); }
            if (Motion.Resting) { Motion.Stand(Now); }
            if (!Motion.Play(mood, Now)) { return; }
            if (sound != null) { sound.Stop(); }
            RenderNow(true);
            UpdateMenu();
        }

        internal void ToggleSleep()
        {
            if (HiddenForFullscreen) { return; }
            // Wakes a sleeper; otherwise stands a resting pet up before trying to sleep, and
            // returns without redraw if FallAsleep refuses.
            if (Motion.Sleeping) { Motion.WakeUp(Now); }
            else
            {
                if (Motion.Resting) { Motion.Stand(Now); }
                if (!Motion.FallAsleep(Now)) { return; }
            }
            RenderNow(true);
            UpdateMenu();
        }

        internal void SetPalette(Palette palette)
        {
            if (palette == null) { return; }
            settings.Color = Palette.IndexOf(palette);
            assets.SetTint(palette);
            RefreshIcon();
            RenderNow(true);
            Save();
            UpdateMenu();
        }

        /// <summary>
        /// The new icon is set on the form and tray before the old one is disposed, so neither
        /// holds a disposed icon.
        /// </summary>
        private void RefreshIcon()
        {
            Icon fresh = Renderer.CreateIcon(assets.Eye(0));
            Icon old = petIcon;
            petIcon = fresh;
            Icon = fresh;
            if (tray != null) { tray.Icon = fresh; }
            if (old != null && !ReferenceEquals(old, fresh)) { old.Dispose(); }
        }

        internal void SetAutoAction(bool value)
        {
            settings.AutoAction = value;
            // The first auto action comes 18 s after enabling; Tick schedules the later ones.
            if (value) { Motion.NextAuto = Now + 18.0; }
            RenderNow(true);
            Save();
            UpdateMenu();
        }
        internal void SetAutoStart(bool value)
        {
            AutoStart.Enabled = value;
            UpdateMenu();
            Save();
        }
        /// <summary>
        /// Returns false when hidden or when Motion refuses to laugh; sound plays only when enabled
        /// and outside test mode.
        /// </summary>
        internal bool Laugh()
        {
            if (HiddenForFullscreen) { return false; }
            if (!Motion.Laugh(Now)) { return false; }
            if (sound != null && settings.Sound && !testing) { sound.Play(); }
            RenderNow(true);
            return true;
        }
        internal void StopLaugh()
        {
            Motion.Stop();
            if (sound != null) { sound.Stop(); }
            RenderNow(true);
        }
        internal void Tick()
        {
            TickWithForeground(Native.GetForegroundWindow());
        }
        /// <summary>
        /// Tick passes the real foreground window; any caller may supply another handle.
        /// </summary>
        internal void TickWithForeground(IntPtr foreground)
        {
            if (Now >= nextFullscreenCheck)
            {
                nextFullscreenCheck = Now + 0.12;
                CheckFullscreenWindow(foreground, false);
            }
            if (HiddenForFullscreen) { return; }
            Point client = PointToClient(Cursor.Position);
            // The pet looks at the cursor only while it is over a part reported by surface.Hit and
            // the menu is closed.
            bool look = !menuOpen && surface.Hit(client.X, client.Y);
            bool wasPlaying = Motion.Playing;
            Motion.Update(Now, look, assets.Duration, assets.BlinkCount / assets.BlinkFps);
            // A finished action or laugh also ends its sound.
            if (wasPlaying && !Motion.Playing && sound != null) { sound.Stop(); }
            if (settings.AutoAction && Now >= Motion.NextAuto)
            {
                // Plays only when Motion is idle, but reschedules either way, 22 to 48 s ahead;
                // NextDouble 0.5 gives 35 s.
                if (Motion.Idle) { Motion.Play(autoPool[picker.Next(autoPool.Length)], Now); }
                Motion.NextAuto = Now + 22.0 + picker.NextDouble() * 26.0;
            }
            RenderNow(false);
        }
        internal void RenderNow(bool force)
        {
            if (!IsHandleCreated || disposing || HiddenForFullscreen) { return; }
            // The key changes only when the drawn frame would; e.g. playing at Elapsed 1.26 s with
            // Fps 24 gives "L30", then scale and colour are appended, like "L30/85/C2".
            string visual = Motion.Resting ? "R" :
                (Motion.Playing ? "L" + (int)(Motion.Elapsed * assets.Fps) :
                (Motion.Blinking ? "B" + (Motion.Look > 0.5 ? 1 : 0) + "/" + (int)((Motion.Clock - Motion.BlinkStart) * assets.BlinkFps) :
                "E" + (int)Math.Round(Motion.Look * (assets.EyeCount - 1))));
            // Moving, poking, waking, acting and sleeping states add a 60-per-second clock step,
            // so these animations redraw up to 60 times a second.
            if (Motion.Poking || Motion.Moving || Motion.Waking) { visual += "/M" + (int)(Motion.Clock * 60.0); }
            if (Motion.Acting || Motion.Sleeping) { visual += "/A" + (int)Motion.Action + "/" + (int)(Motion.Clock * 60.0); }
            visual += "/" + settings.Scale + "/C" + settings.Color;
            if (!force && visual == lastVisual) { return; }
            // The bitmap is only needed for the surface update and is disposed right after it.
            using (Bitmap bmp = Renderer.Render(assets, Motion, settings.Scale))
            {
                surface.Update(Handle, bmp, Location);
            }
            lastVisual = visual;
        }
        internal void SetAutoHide(bool value)
        {
            settings.AutoHide = value;
            // The gate is reset; turning hiding off shows the pet at once, turning it on checks
            // immediately outside test mode.
            fullscreenGate.Reset();
            if (!value) { ApplyFullscreen(false); }
            else if (!testing) { CheckFullscreen(true); }
            Save();
            UpdateMenu();
        }
        private void CheckFullscreen(bool immediate)
        {
            CheckFullscreenWindow(Native.GetForegroundWindow(), immediate);
        }
        private void CheckFullscreenWindow(IntPtr foreground, bool immediate)
        {
            // Skipped until ready, while the menu is open or while a press is active, so the pet
            // never vanishes mid-drag or mid-menu; covered is always false with AutoHide off.
            if (!ready || menuOpen || gesture.Pressed) { return; }
            bool covered = settings.AutoHide && Fullscreen.IsActive(
                foreground, Handle, Screen.FromRectangle(Bounds).Bounds);
            // Immediate checks set the gate and apply the result directly; timed ones apply only
            // when gate.Update reports a change.
            if (immediate)
            {
                fullscreenGate.Set(covered, Now);
                ApplyFullscreen(covered);
                return;
            }
            if (fullscreenGate.Update(covered, Now)) { ApplyFullscreen(fullscreenGate.Hidden); }
        }
        internal void ApplyFullscreen(bool hidden)
        {
            // Repeated calls with the current state do nothing.
            if (hidden == HiddenForFullscreen) { return; }
            HiddenForFullscreen = hidden;
            if (hidden)
            {
                // Hiding cancels any press, releases capture, suspends Motion, stops sound and
                // slows the timer to 150 ms.
                gesture.Cancel();
                Capture = false;
                Motion.Suspend(Now);
                if (sound != null) { sound.Stop(); }
                Hide();
                timer.Interval = 150;
            }
            else
            {
                // Showing suspends Motion again, restores 16 ms and forces a render, since
                // RenderNow drew nothing while hidden.
                Motion.Suspend(Now);
                timer.Interval = 16;
                Show();
                RenderNow(true);
            }
        }
        private void ReturnHome()
        {
            Home();
            // The check runs after the move because the new spot may be on another screen; the pet
            // is shown only if not hidden there.
            if (!testing) { CheckFullscreen(true); }
            if (!HiddenForFullscreen) { Show(); RenderNow(true); }
            Save();
        }
        /// <summary>
        /// Integer math: assets of 200×160 at scale 85 give 170×136.
        /// </summary>
        private Size SizeFor(int scale) { return new Size(assets.Width * scale / 100, assets.Height * scale / 100); }
        internal void SetSize(int scale)
        {
            // Keeps the bottom centre fixed: Left 1000, width 170, Top 800, height 136 gives
            // centre 1085 and bottom 936; a new 220×176 size then lands at Left 975, Top 760.
            int centerX = Left + Width / 2;
            int bottom = Top + Height;
            settings.Scale = Math.Max(50, Math.Min(150, scale));
            ClientSize = SizeFor(settings.Scale);
            Location = new Point(centerX - Width / 2, bottom - Height);
            KeepVisible();
            RenderNow(true);
            Save();
            UpdateMenu();
        }
        internal void Home()
        {
            // Uses the screen under the cursor; the pet sits 24 px from the right and sinks
            // 12·scale/100 px below the working area, e.g. 10 px at scale 85 after truncating
            // 10.2.
            Screen screen = Screen.FromPoint(Cursor.Position);
            Rectangle area = screen.WorkingArea;
            Location = new Point(area.Right - Width - 24, area.Bottom - Height + (int)(12 * settings.Scale / 100.0));
            KeepVisible();
        }
        /// <summary>
        /// X stays within the area; Y may pass the bottom by allowance; when size exceeds the area,
        /// Max wins and the left or top edge aligns, e.g. p (-50, 900), size 170×136, area
        /// 0,0–1920×1040, allowance 10 gives (0, 900).
        /// </summary>
        internal static Point Clamp(Point p, Size size, Rectangle area, int allowance)
        {
            return new Point(
                Math.Max(area.Left, Math.Min(p.X, area.Right - size.Width)),
                Math.Max(area.Top, Math.Min(p.Y, area.Bottom - size.Height + allowance)));
        }
        private void KeepVisible()
        {
            Screen screen = Screen.FromRectangle(Bounds);
            Location = Clamp(
                Location,
                Size,
                screen.WorkingArea,
                (int)(12 * settings.Scale / 100.0));
        }
        /// <summary>
        /// Records the current position before writing, so every save also stores where the pet is.
        /// </summary>
        private void Save()
        {
            if (testing) { return; }
            settings.X = Left;
            settings.Y = Top;
            settings.Save();
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // A right press ends any drag, cancels the gesture and releases capture before showing
            // the menu at the click point.
            if (e.Button == MouseButtons.Right)
            {
                Motion.EndDrag(Now);
                gesture.Cancel();
                Capture = false;
                menu.Show(this, e.Location);
                return;
            }
            if (e.Button != MouseButtons.Left) { return; }
            // A left press wakes a sleeper, then records the screen origin and window location for
            // a possible drag.
            if (Motion.Sleeping) { Motion.WakeUp(Now); RenderNow(true); UpdateMenu(); }
            gesture.Down(PointToScreen(e.Location));
            lastDragPointer = gesture.Origin;
            dragWindow = Location;
            Capture = true;
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!gesture.Pressed) { return; }
            Point screen = PointToScreen(e.Location);
            gesture.Move(screen);
            if (gesture.Dragged)
            {
                // The first move counted as a drag starts Motion's drag and stops any laugh sound.
                if (!Motion.Holding)
                {
                    Motion.BeginDrag(Now);
                    if (sound != null) { sound.Stop(); }
                }
                Motion.Drag(Now, screen.X - lastDragPointer.X);
                lastDragPointer = screen;
                // Position is computed from the press origin, not summed per move, so the window
                // cannot drift from the pointer.
                Location = new Point(
                    dragWindow.X + screen.X - gesture.Origin.X,
                    dragWindow.Y + screen.Y - gesture.Origin.Y);
                RenderNow(true);
            }
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left || !gesture.Pressed) { return; }
            // Read before gesture.Up; the outcome is chosen in order: drag end, double-click
            // laugh, standing up from rest, then a poke.
            bool dragged = gesture.Dragged;
            bool doubleClick = gesture.Up(PointToScreen(e.Location), Now);
            Capture = false;
            if (dragged)
            {
                Motion.EndDrag(Now);
                KeepVisible();
                RenderNow(true);
                Save();
            }
            else if (doubleClick)
            {
                Laugh();
            }
            else if (Motion.Resting)
            {
                Motion.Stand(Now);
                RenderNow(true);
            }
            else if (Motion.Poke(Now, e.X * 100.0 / settings.Scale, e.Y * 100.0 / settings.Scale))
            {
                RenderNow(true);
            }
        }
        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);
            // When capture is lost while a press is still active, the press is ended like a
            // finished drag.
            if (!Capture && gesture.Pressed)
            {
                Motion.EndDrag(Now);
                gesture.Cancel();
                KeepVisible();
                RenderNow(true);
                Save();
            }
        }
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The final position is saved before the timer stops.
            Save();
            timer.Stop();
            if (sound != null) { sound.Stop(); }
            base.OnFormClosing(e);
        }
        protected override void Dispose(bool disposingNow)
        {
            // The flag makes cleanup run once and stops RenderNow; the menu's font was created in
            // BuildMenu and is disposed after the menu.
            if (disposingNow && !disposing)
            {
                disposing = true;
                timer.Dispose();
                if (tray != null) { tray.Visible = false; tray.Dispose(); }
                if (menu != null)
                {
                    Font old = menu.Font;
                    menu.Dispose();
                    old.Dispose();
                }
                if (sound != null) { sound.Stop(); sound.Dispose(); }
                surface.Dispose();
                if (petIcon != null) { petIcon.Dispose(); }
            }
            base.Dispose(disposingNow);
        }
    }
}
