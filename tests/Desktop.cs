/*
 * What the tests share: the folder the program was built into (its assets and the Win32 stand-in
 * lie beside the tests), a pet window opened the way Main opens it, the message pump that lets
 * posted messages and Shown arrive, and the built PrireLix.exe started as a user starts it, with a
 * home of its own so that its settings.ini and registry never touch the user's.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// WinForms keeps its windows on one thread.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrireLix
{
    internal static class Desktop
    {
        internal static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Shows the window and lets Shown run, which marks it ready and draws the first frame.
        /// </summary>
        internal static PetWindow Open(Assets assets, bool test)
        {
            PetWindow pet = new PetWindow(assets, test);
            pet.Show();
            Pump(delegate { return false; }, 0.2);
            return pet;
        }

        /// <summary>
        /// Runs the message loop until the condition holds or the seconds run out, and returns the
        /// condition's last answer.
        /// </summary>
        internal static bool Pump(Func<bool> until, double seconds = 5)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.Elapsed.TotalSeconds < seconds)
            {
                Application.DoEvents();
                if (until()) { return true; }
                Thread.Sleep(10);
            }
            return until();
        }

        /// <summary>
        /// Posts a mouse message to the window as X delivers one, at a point in its client area.
        /// </summary>
        internal static void Mouse(PetWindow pet, int message, Point client, int buttons)
        {
            Native.PostMessage(pet.Handle, message, (IntPtr)buttons, (IntPtr)((client.Y << 16) | (client.X & 0xFFFF)));
        }

        internal static void Click(PetWindow pet, Point client)
        {
            Mouse(pet, 0x0201, client, 1);
            Mouse(pet, 0x0202, client, 0);
        }

        /// <summary>
        /// A private member of the window, for the parts that only the menu, the tray or Windows
        /// reach.
        /// </summary>
        internal static object Member(object target, string name, params object[] args)
        {
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
            FieldInfo field = target.GetType().GetField(name, flags);
            return field != null ? field.GetValue(target) : target.GetType().GetMethod(name, flags).Invoke(target, args);
        }

        internal static ToolStripMenuItem Item(ToolStripItemCollection items, string text)
        {
            foreach (ToolStripItem item in items) { if (item.Text == text) { return (ToolStripMenuItem)item; } }
            throw new InvalidOperationException("no menu item " + text);
        }

        /// <summary>
        /// A new empty home, with the settings folder that Mono takes from it.
        /// </summary>
        internal static string Home()
        {
            string home = Path.Combine(Path.GetTempPath(), "prirelix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            return home;
        }

        internal static string SettingsFile(string home)
        {
            return Path.Combine(home, ".local", "share", "PrireLixPet", "settings.ini");
        }

        /// <summary>
        /// Starts PrireLix.exe from the folder under Mono on the tests' display.
        /// </summary>
        internal static Process Start(string folder, string home, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(folder, "PrireLix.exe") + "\" " + arguments) { UseShellExecute = false };
            info.EnvironmentVariables["HOME"] = home;
            info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share");
            return Process.Start(info);
        }

        /// <summary>
        /// Runs one switch to its end.
        /// </summary>
        internal static void Run(string home, string arguments)
        {
            using (Process p = Start(Folder, home, arguments)) { Assert.True(p.WaitForExit(120000), arguments); }
        }
    }
}
