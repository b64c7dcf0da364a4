/*
 * Keeps per-user options as one JSON file, settings.json, in the folder that Folder names. Load
 * builds an AppSettings from the file. Every property absent from the file keeps its initializer
 * value, because System.Text.Json constructs the object first and then sets only the properties it
 * finds. Save writes the whole object back indented, overwriting the file.
 */
namespace Valnenia.Fenrinor
{
    /// <summary>Per-user settings persisted under LocalApplicationData.</summary>
    public sealed class AppSettings
    {
        public string Theme { get; set; } = "System";
        public string Language { get; set; } = "cs-CZ";
        public long CacheMb { get; set; } = 512;
        public double Zoom { get; set; } = 100;
        public string ZoomMode { get; set; } = "FitWidth";
        public string Layout { get; set; } = "Continuous";
        public bool SideOpen { get; set; } = true;
        public double SideWidth { get; set; } = 280;
        public double CommentsWidth { get; set; } = 260;
        public bool Night { get; set; }
        public bool CommentsOpen { get; set; }
        public bool IntroSeen { get; set; }
        public System.Collections.Generic.List<string> Recent { get; set; } = new();
        public System.Collections.Generic.List<string> Session { get; set; } = new();
        public string Shell { get; set; } = "System";
        public bool InvertColors { get; set; }
        public string InvertMode { get; set; } = KnownInvertModes.ExactReversed;
        public int CropPercent { get; set; }
        public bool Crop { get; set; }
        public bool StartBookmark { get; set; }
        public bool AskFilePermissions { get; set; }
        public bool RememberThumbSize { get; set; }
        public bool ThumbsFromStoredFace { get; set; }
        public bool SmartPanning { get; set; }
        public bool GrayscaleRender { get; set; }
        public System.Collections.Generic.List<string> BreadcrumbIgnore { get; set; } = new();
        public System.Collections.Generic.List<string> JsAllowedDomains { get; set; } = new();
        public int MaxMemoryMb { get; set; }
        public string AutoUpdate { get; set; } = "Manual";
        public bool EnableAutoUpdateCheckingIndefinitely { get; set; }
        public bool DefaultPdfOffered { get; set; }
    }

    /// <summary>The two ways night colours can be inverted.</summary>
    public static class KnownInvertModes
    {
        public const string ExactReversed = "ExactReversed";
        public const string NormalLuminance = "NormalLuminance";
    }

    /// <summary>Loads and saves settings.json.</summary>
    public static class SettingsStore
    {
        /// <summary>
        /// Only Save uses these options, and Load deserializes with the library defaults. Property
        /// names therefore match case-sensitively: a hand-edited "theme" key is ignored and Theme
        /// stays "System".
        /// </summary>
        static readonly System.Text.Json.JsonSerializerOptions Options = new() { WriteIndented = true };

        /// <summary>
        /// Built on each call from the current user's LocalApplicationData; App and ErrorReporter
        /// also read and write crash.txt here.
        /// </summary>
        public static string Folder => System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Valnenia", "FENRINOR");

        /// <summary>Parses settings.json; missing or unreadable files produce defaults.</summary>
        public static AppSettings Load()
        {
            // Any failure, such as malformed JSON or a locked file, yields defaults. A broken file
            // is then overwritten with those defaults if Save runs before it is fixed.
            try
            {
                var path = System.IO.Path.Combine(Folder, "settings.json");
                if (!System.IO.File.Exists(path)) return new AppSettings();
                // A file holding only null deserializes to null, which also falls back to
                // defaults.
                return System.Text.Json.JsonSerializer.Deserialize<AppSettings>(System.IO.File.ReadAllText(path)) ?? new AppSettings();
            }
            catch { return new AppSettings(); }
        }

        /// <summary>The settings file to open in an editor; null while none has been saved.</summary>
        public static string? PathForOpen()
        {
            var path = System.IO.Path.Combine(Folder, "settings.json");
            return System.IO.File.Exists(path) ? path : null;
        }

        public static void Save(AppSettings settings)
        {
            // Unlike Load, Save catches nothing, so IO errors reach the caller.
            System.IO.Directory.CreateDirectory(Folder);
            System.IO.File.WriteAllText(System.IO.Path.Combine(Folder, "settings.json"), System.Text.Json.JsonSerializer.Serialize(settings, Options));
        }
    }
}
