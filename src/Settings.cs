/*
 * Loads and saves user options as key=value lines in settings.ini under the local application data
 * folder. Load starts from the field defaults and overwrites only keys that parse. An I/O error
 * keeps whatever was read so far, and Save ignores failures.
 */
using System;
using System.IO;

namespace PrireLix {
sealed class Settings {
    /// <summary>
    /// Scale is a percentage, clamped to 50..150 on load, and Position records whether a saved x
    /// was found.
    /// </summary>
    internal int Scale = 85, X, Y, Color;
    internal bool Position, OnTop = true, AutoHide = true, Sound, AutoAction = true;
    internal static string Folder { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrireLixPet"); } }
    internal static Settings Load() {
        Settings settings = new Settings();
        try {
            string path = Path.Combine(Folder, "settings.ini"); if (!File.Exists(path)) return settings;
            foreach (string line in File.ReadAllLines(path)) {
                // Lines with no '=' or with more than one are skipped, and keys are
                // case-sensitive.
                string[] parts = line.Split('='); if (parts.Length != 2) continue;
                int value;
                if (parts[0] == "scale" && int.TryParse(parts[1], out value)) settings.Scale = Math.Max(50, Math.Min(150, value));
                if (parts[0] == "x" && int.TryParse(parts[1], out value)) { settings.X = value; settings.Position = true; }
                if (parts[0] == "y" && int.TryParse(parts[1], out value)) settings.Y = value;
                // Sound is on only for the exact text True, while top, fullscreen and auto stay on
                // unless the text is exactly False; both match how Save writes bool values.
                if (parts[0] == "sound") settings.Sound = parts[1] == "True";
                if (parts[0] == "top") settings.OnTop = parts[1] != "False";
                if (parts[0] == "fullscreen") settings.AutoHide = parts[1] != "False";
                // A colour index outside Palette.All falls back to 0.
                if (parts[0] == "color" && int.TryParse(parts[1], out value)) settings.Color = value >= 0 && value < Palette.All.Length ? value : 0;
                if (parts[0] == "auto") settings.AutoAction = parts[1] != "False";
            }
        } catch { }
        return settings;
    }
    internal void Save() {
        try {
            Directory.CreateDirectory(Folder);
            // x and y are written even when Position is false, and the next Load then treats the
            // position as saved.
            File.WriteAllLines(Path.Combine(Folder, "settings.ini"), new[] { "scale=" + Scale, "x=" + X, "y=" + Y, "sound=" + Sound, "top=" + OnTop, "fullscreen=" + AutoHide, "color=" + Color, "auto=" + AutoAction });
        } catch { }
    }
}
}
