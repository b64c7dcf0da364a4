using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Controls;
using System;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
namespace Valnenia.Fenrinor
{
    /// <summary>Prints rendered pages through the Windows Forms print dialog on a separate STA thread, disabling the owner window meanwhile.</summary>
    static class PdfPrint
    {
        public const int Dpi = 300; // pages are rendered for the sheet at this resolution

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool EnableWindow(nint hWnd, bool enable);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool SetForegroundWindow(nint hWnd);

        public static System.Collections.Generic.IReadOnlyList<int> PageNumbers(PrintChoice choice)
        {
            var pages = new System.Collections.Generic.List<int>();
            for (var p = choice.From; p <= choice.To; p++)
            {
                if (Wanted(p, choice)) pages.Add(p);
            }
            return pages;
        }

        public static void Run(string title, System.Collections.Generic.IReadOnlyList<int> pages, Func<int, Pdf.RenderedTile> renderPage, bool fitPage, IntPtr owner, Action<int, int> progress)
        {
            Exception failure = null;
            using (var finished = new System.Threading.ManualResetEventSlim())
            {
                var thread = new System.Threading.Thread(() =>
                {
                    try
                    {
                        if (owner != IntPtr.Zero) EnableWindow(owner, false);
                        try
                        {
                            Show(title, pages, renderPage, fitPage, owner, progress);
                        }
                        finally
                        {
                            if (owner != IntPtr.Zero)
                            {
                                EnableWindow(owner, true);
                                SetForegroundWindow(owner);
                            }
                        }
                    }
                    catch (Exception error)
                    {
                        failure = error;
                    }
                    finally
                    {
                        finished.Set();
                    }
                })
                {
                    IsBackground = true,
                };
                thread.SetApartmentState(System.Threading.ApartmentState.STA);
                thread.Start();
                finished.Wait();
                if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
            }
        }

        static void Show(string title, System.Collections.Generic.IReadOnlyList<int> pages, Func<int, Pdf.RenderedTile> renderPage, bool fitPage, IntPtr owner, Action<int, int> progress)
        {
            var next = 0;
            using var document = new System.Drawing.Printing.PrintDocument();
            document.DocumentName = title;
            document.PrintPage += (_, args) =>
            {
                if (next >= pages.Count || args.Graphics is null) { args.HasMorePages = false; return; }
                var sequence = next + 1;
                progress?.Invoke(sequence, pages.Count);
                var tile = renderPage(pages[next]);
                using var bitmap = new System.Drawing.Bitmap(tile.Width, tile.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                var data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, tile.Width, tile.Height), System.Drawing.Imaging.ImageLockMode.WriteOnly, bitmap.PixelFormat);
                try { System.Runtime.InteropServices.Marshal.Copy(tile.Bgra, 0, data.Scan0, Math.Min(tile.Bgra.Length, Math.Abs(data.Stride) * tile.Height)); }
                finally { bitmap.UnlockBits(data); }
                var area = args.MarginBounds;
                var scale = fitPage ? Math.Min((float)area.Width / bitmap.Width, (float)area.Height / bitmap.Height) : 100f / Dpi; // the page's units are hundredths of an inch
                var width = bitmap.Width * scale;
                var height = bitmap.Height * scale;
                args.Graphics.DrawImage(bitmap, area.Left, area.Top, width, height);
                args.HasMorePages = ++next < pages.Count;
            };
            using var dialog = new System.Windows.Forms.PrintDialog();
            dialog.Document = document;
            dialog.UseEXDialog = true;
            dialog.AllowSomePages = false;
            if ((owner == IntPtr.Zero ? dialog.ShowDialog() : dialog.ShowDialog(new HwndOwner(owner))) == System.Windows.Forms.DialogResult.OK) document.Print();
        }

        static bool Wanted(int page, PrintChoice choice)
        {
            var odd = page % 2 == 1;
            if (odd && !choice.Odd) return false;
            if (!odd && !choice.Even) return false;
            return true;
        }

        sealed class HwndOwner(IntPtr handle) : System.Windows.Forms.IWin32Window
        {
            public IntPtr Handle { get; } = handle;
        }
    }
}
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
        static readonly System.Text.Json.JsonSerializerOptions Options = new() { WriteIndented = true };

        public static string Folder => System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Valnenia", "FENRINOR");

        /// <summary>Parses settings.json; missing or unreadable files produce defaults.</summary>
        public static AppSettings Load()
        {
            try
            {
                var path = System.IO.Path.Combine(Folder, "settings.json");
                if (!System.IO.File.Exists(path)) return new AppSettings();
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
            System.IO.Directory.CreateDirectory(Folder);
            System.IO.File.WriteAllText(System.IO.Path.Combine(Folder, "settings.json"), System.Text.Json.JsonSerializer.Serialize(settings, Options));
        }
    }
}
namespace Valnenia.Fenrinor
{
    /// <summary>All UI strings in the two supported languages.</summary>
    static class Strings
    {
        static readonly System.Collections.Generic.Dictionary<string, string> Czech = new()
        {
            ["Tagline"] = "Saipsův PDF Reader",
            ["Open"] = "Otevřít", ["Ready"] = "Připraveno", ["Save"] = "Uložit", ["SaveAs"] = "Uložit jako", ["Print"] = "Tisk", ["Search"] = "Hledat",
            ["ZoomIn"] = "Přiblížit", ["ZoomOut"] = "Oddálit", ["FitWidth"] = "Šířka", ["FitPage"] = "Stránka", ["Actual"] = "100 %",
            ["Rotate"] = "Otočit pohled", ["RotatePage"] = "Otočit stránku", ["MovePageUp"] = "Stránku nahoru", ["MovePageDown"] = "Stránku dolů",
            ["Night"] = "Noční", ["Thumbs"] = "Náhledy",
            ["Outline"] = "Osnova", ["Files"] = "Přílohy", ["Layers"] = "Vrstvy", ["Comments"] = "Komentáře",
            ["Continuous"] = "Souvisle", ["Single"] = "Jedna", ["TwoUp"] = "Dvě", ["Book"] = "Kniha",
            ["FullScreen"] = "Celá obrazovka", ["Settings"] = "Nastavení", ["Palette"] = "Příkazy",

            ["Highlight"] = "Zvýraznit", ["Underline"] = "Podtrhnout", ["Strike"] = "Přeškrtnout", ["Note"] = "Poznámka", ["FreeText"] = "Text",
            ["Pen"] = "Pero", ["SignDraw"] = "Podpis perem", ["SignImage"] = "Podpis obrázkem", ["PlaceImage"] = "Umístit obrázek",
            ["ReplaceText"] = "Nahradit text", ["Redact"] = "Redigovat", ["DeleteComment"] = "Smazat", ["RedactConfirm"] = "Redakce trvale odstraní obsah. Pokračovat?",
            ["Select"] = "Výběr", ["Copy"] = "Kopírovat", ["DeletePage"] = "Smazat stránku", ["Merge"] = "Sloučit", ["Extract"] = "Vyjmout",
            ["InsertImage"] = "Vložit jako stránku", ["ExportPng"] = "Export PNG", ["Ocr"] = "Rozpoznat text", ["Signatures"] = "Podpisy",
            ["Password"] = "Heslo", ["WrongPassword"] = "Špatné heslo",
            ["Empty"] = "Soubor je prázdný", ["Corrupt"] = "Soubor nejde přečíst", ["TooLarge"] = "Soubor je větší než 4 GB", ["Io"] = "Soubor nejde otevřít",
            ["Page"] = "Stránka", ["About"] = "O aplikaci", ["Register"] = "Registrovat .pdf", ["Registered"] = "Registrováno — potvrďte FENRINOR ve Výchozích aplikacích",
            ["Theme"] = "Motiv", ["Language"] = "Jazyk", ["Cache"] = "Cache MB", ["Ok"] = "OK", ["Cancel"] = "Zrušit", ["Drop"] = "Přetáhněte sem PDF",
            ["NoCopy"] = "Kopírování je zakázané", ["NoPrint"] = "Tisk je zakázaný", ["NoPages"] = "Žádná stránka k tisku", ["NoAnnotate"] = "Anotace jsou zakázané", ["NoModify"] = "Úpravy dokumentu jsou zakázané",
            ["OcrUnavailable"] = "OCR není dostupné (chybí jazykový balíček)", ["OcrEmpty"] = "Na stránce se nenašel text", ["EmptyPane"] = "Nic tady není", ["CheckUpdates"] = "Zkontrolovat aktualizace",
            ["UpdateAvailable"] = "Je dostupná nová verze", ["UpdateCurrent"] = "Používáte aktuální verzi", ["UpdateFailed"] = "Aktualizaci se nepodařilo ověřit", ["UpdateOpen"] = "Otevřít vydání",
            ["UpdateInstall"] = "Stáhnout a nainstalovat", ["UpdateDownloading"] = "Stahuji aktualizaci", ["UpdateReady"] = "Instalátor je ověřený",
            ["Saved"] = "Uloženo", ["PasswordRequired"] = "Dokument je zašifrovaný", ["OddPages"] = "Liché (1, 3, 5)", ["EvenPages"] = "Sudé (2, 4, 6)",
            ["SaveFailed"] = "Uložení PDF selhalo.", ["SaveReopenFailed"] = "Soubor je uložený, ale nepodařilo se ho znovu otevřít.",
            ["Unexpected"] = "Akce se nepovedla.", ["CrashTitle"] = "FENRINOR narazilo na chybu", ["CrashBody"] = "Podrobnosti jsou v souboru crash.txt ve složce nastavení.",

            ["Freeware"] = "Freeware. Oficiální sestavení je zdarma k použití, i v práci. Autorská práva zůstávají Saipsovi.",
            ["Copyright"] = "Copyright © 2026 fenrinor.example", ["ThirdParty"] = "Oznámení třetích stran", ["Coffee"] = "Buy Me a Coffee", ["Revolut"] = "Revolut", ["SupportNote"] = "Podpora je dobrovolná a nic neodemkne.",
            ["ThemeSystem"] = "Systém", ["ThemeLight"] = "Světlý", ["ThemeDark"] = "Tmavý",
            ["PageUp"] = "Předchozí stránka", ["PageDown"] = "Další stránka", ["FirstPage"] = "První stránka", ["LastPage"] = "Poslední stránka",
            ["ToggleSide"] = "Postranní panel", ["ToggleComments"] = "Komentáře", ["Layout"] = "Rozložení", ["Annotate"] = "Anotace", ["Recent"] = "Nedávné",
            ["UnsavedTitle"] = "Neuložené změny", ["UnsavedBody"] = "Dokument má neuložené změny. Uložit před zavřením?", ["SaveChanges"] = "Uložit", ["Discard"] = "Neukládat",
            ["FindPrev"] = "Předchozí", ["FindNext"] = "Další", ["CloseFind"] = "Zavřít hledání",
            ["IntroSkip"] = "Přeskočit",

            ["SettingsTitle"] = "Nastavení", ["OpenSettingsFile"] = "Otevřít soubor nastavení", ["ShellHint"] = "Motiv okna se projeví po restartu.",
            ["ColorNormal"] = "Barvy: normální", ["ColorSmart"] = "Barvy: chytré převrácení", ["ColorContrast"] = "Barvy: vysoký kontrast",
            ["CropOff"] = "bez ořezu", ["Crop50"] = "lehký ořez", ["Crop60"] = "střední ořez", ["Crop70"] = "silný ořez", ["Crop80"] = "nejsilnější ořez",
            ["AskRemain"] = "Ptát se před přístupem k souborům", ["Bookmark"] = "Otevírat na poslední pozici", ["ThumbRemember"] = "Pamatovat velikost náhledů",
            ["FromStoredFace"] = "Náhledy z uloženého vzhledu", ["SmartPan"] = "Chytré posouvání", ["GrayscaleRender"] = "Vykreslovat v odstínech šedi", ["MaxUnlimited"] = "Bez omezení",
            ["UpdateManual"] = "Aktualizace: ručně", ["UpdateAuto"] = "Aktualizace: automaticky", ["UpdateOff"] = "Aktualizace: vypnuto", ["UpdatePollIndefinitely"] = "Hledat aktualizace průběžně",
            ["ChecksUpdates"] = "Hledám aktualizace…", ["UpdateBusy"] = "Aktualizace teď není k dispozici", ["NoUpdates"] = "Neaktualizovat", ["Download"] = "Stáhnout", ["Reinstall"] = "Přeinstalovat",
            ["AlreadyDefault"] = "FENRINOR už je výchozí aplikací pro PDF", ["DefaultDone"] = "FENRINOR je zaregistrovaný — potvrďte ho ve Výchozích aplikacích",
            ["DefaultKept"] = "Výchozí aplikace zůstala beze změny", ["AssocFailed"] = "Přiřazení souborů .pdf se nepodařilo",
            ["DriveRemoved"] = "Disk se souborem byl odpojen", ["ReconnectDrive"] = "Připojte disk a zkuste to znovu.", ["Retry"] = "Zkusit znovu", ["Close"] = "Zavřít",
            ["Access"] = "Přístup k souboru byl odepřen", ["Network"] = "Síť není dostupná", ["Security"] = "Soubor neprošel kontrolou zabezpečení",
            ["SupportOpenFailed"] = "Odkaz se nepodařilo otevřít. Zkopírujte si ho:", ["CrashSend"] = "Odeslat hlášení", ["CrashIgnore"] = "Ignorovat", ["CrashReport"] = "Nahlásit",
        };

        static readonly System.Collections.Generic.Dictionary<string, string> English = new()
        {
            ["Tagline"] = "Valnenia PDF Reader",
            ["Open"] = "Open", ["Ready"] = "Ready", ["Save"] = "Save", ["SaveAs"] = "Save as", ["Print"] = "Print", ["Search"] = "Find",
            ["ZoomIn"] = "Zoom in", ["ZoomOut"] = "Zoom out", ["FitWidth"] = "Fit width", ["FitPage"] = "Fit page", ["Actual"] = "100%",
            ["Rotate"] = "Rotate view", ["RotatePage"] = "Rotate page", ["MovePageUp"] = "Move page up", ["MovePageDown"] = "Move page down",
            ["Night"] = "Night", ["Thumbs"] = "Thumbnails",
            ["Outline"] = "Outline", ["Files"] = "Attachments", ["Layers"] = "Layers", ["Comments"] = "Comments",
            ["Continuous"] = "Continuous", ["Single"] = "Single", ["TwoUp"] = "Two pages", ["Book"] = "Book",
            ["FullScreen"] = "Full screen", ["Settings"] = "Settings", ["Palette"] = "Commands",

            ["Highlight"] = "Highlight", ["Underline"] = "Underline", ["Strike"] = "Strikeout", ["Note"] = "Note", ["FreeText"] = "Text",
            ["Pen"] = "Pen", ["SignDraw"] = "Draw signature", ["SignImage"] = "Image signature", ["PlaceImage"] = "Place image",
            ["ReplaceText"] = "Replace text", ["Redact"] = "Redact", ["DeleteComment"] = "Delete", ["RedactConfirm"] = "Redaction permanently removes content. Continue?",
            ["Select"] = "Select", ["Copy"] = "Copy", ["DeletePage"] = "Delete page", ["Merge"] = "Merge", ["Extract"] = "Extract",
            ["InsertImage"] = "Insert as page", ["ExportPng"] = "Export PNG", ["Ocr"] = "Recognize text", ["Signatures"] = "Signatures",
            ["Password"] = "Password", ["WrongPassword"] = "Wrong password",
            ["Empty"] = "The file is empty", ["Corrupt"] = "The file cannot be read", ["TooLarge"] = "The file is larger than 4 GB", ["Io"] = "The file cannot be opened",
            ["Page"] = "Page", ["About"] = "About", ["Register"] = "Register .pdf", ["Registered"] = "Registered — confirm FENRINOR in Default apps",
            ["Theme"] = "Theme", ["Language"] = "Language", ["Cache"] = "Cache MB", ["Ok"] = "OK", ["Cancel"] = "Cancel", ["Drop"] = "Drop a PDF here",
            ["NoCopy"] = "Copying is not allowed", ["NoPrint"] = "Printing is not allowed", ["NoPages"] = "No pages to print", ["NoAnnotate"] = "Annotations are not allowed", ["NoModify"] = "Document changes are not allowed",
            ["OcrUnavailable"] = "OCR is unavailable (language pack missing)", ["OcrEmpty"] = "No text found on this page", ["EmptyPane"] = "Nothing here", ["CheckUpdates"] = "Check for updates",
            ["UpdateAvailable"] = "A newer version is available", ["UpdateCurrent"] = "You are on the latest version", ["UpdateFailed"] = "Could not check for updates", ["UpdateOpen"] = "Open the release",
            ["UpdateInstall"] = "Download and install", ["UpdateDownloading"] = "Downloading the update", ["UpdateReady"] = "The installer was verified",
            ["Saved"] = "Saved", ["PasswordRequired"] = "The document is encrypted", ["OddPages"] = "Odd (1, 3, 5)", ["EvenPages"] = "Even (2, 4, 6)",
            ["SaveFailed"] = "Saving the PDF failed.", ["SaveReopenFailed"] = "The file was saved, but it could not be reopened.",
            ["Unexpected"] = "The action failed.", ["CrashTitle"] = "FENRINOR hit an error", ["CrashBody"] = "Details are in crash.txt in the settings folder.",

            ["Freeware"] = "Freeware. The official build is free to use, including at work. Copyright remains with Valnenia.",
            ["Copyright"] = "Copyright © 2026 fenrinor.example", ["ThirdParty"] = "Third-party notices", ["Coffee"] = "Buy Me a Coffee", ["Revolut"] = "Revolut", ["SupportNote"] = "Support is voluntary and unlocks nothing.",
            ["ThemeSystem"] = "System", ["ThemeLight"] = "Light", ["ThemeDark"] = "Dark",
            ["PageUp"] = "Previous page", ["PageDown"] = "Next page", ["FirstPage"] = "First page", ["LastPage"] = "Last page",
            ["ToggleSide"] = "Side pane", ["ToggleComments"] = "Comments", ["Layout"] = "Layout", ["Annotate"] = "Annotate", ["Recent"] = "Recent",
            ["UnsavedTitle"] = "Unsaved changes", ["UnsavedBody"] = "This document has unsaved changes. Save before closing?", ["SaveChanges"] = "Save", ["Discard"] = "Don't save",
            ["FindPrev"] = "Previous", ["FindNext"] = "Next", ["CloseFind"] = "Close find",
            ["IntroSkip"] = "Skip",

            ["SettingsTitle"] = "Settings", ["OpenSettingsFile"] = "Open the settings file", ["ShellHint"] = "The window theme applies after a restart.",
            ["ColorNormal"] = "Colours: normal", ["ColorSmart"] = "Colours: smart invert", ["ColorContrast"] = "Colours: high contrast",
            ["CropOff"] = "no cropping", ["Crop50"] = "light crop", ["Crop60"] = "medium crop", ["Crop70"] = "strong crop", ["Crop80"] = "strongest crop",
            ["AskRemain"] = "Ask before accessing files", ["Bookmark"] = "Open at the last position", ["ThumbRemember"] = "Remember the thumbnail size",
            ["FromStoredFace"] = "Thumbnails from the stored appearance", ["SmartPan"] = "Smart panning", ["GrayscaleRender"] = "Render in greyscale", ["MaxUnlimited"] = "Unlimited",
            ["UpdateManual"] = "Updates: manual", ["UpdateAuto"] = "Updates: automatic", ["UpdateOff"] = "Updates: off", ["UpdatePollIndefinitely"] = "Keep checking for updates",
            ["ChecksUpdates"] = "Checking for updates…", ["UpdateBusy"] = "No update is available right now", ["NoUpdates"] = "Don't update", ["Download"] = "Download", ["Reinstall"] = "Reinstall",
            ["AlreadyDefault"] = "FENRINOR is already the default PDF app", ["DefaultDone"] = "FENRINOR is registered — confirm it in Default apps",
            ["DefaultKept"] = "The default app was left unchanged", ["AssocFailed"] = "Could not register for .pdf files",
            ["DriveRemoved"] = "The drive holding the file was removed", ["ReconnectDrive"] = "Reconnect the drive and try again.", ["Retry"] = "Retry", ["Close"] = "Close",
            ["Access"] = "Access to the file was denied", ["Network"] = "The network is unavailable", ["Security"] = "The file failed a security check",
            ["SupportOpenFailed"] = "The link could not be opened. Copy it:", ["CrashSend"] = "Send report", ["CrashIgnore"] = "Ignore", ["CrashReport"] = "Report",
        };

        public static string Language { get; private set; } = "cs-CZ";

        /// <summary>The two languages, in the order the settings list shows them.</summary>
        public static System.Collections.Generic.IReadOnlyList<System.Globalization.CultureInfo> Cultures { get; } =
            [new System.Globalization.CultureInfo("cs-CZ"), new System.Globalization.CultureInfo("en-US")];

        /// <summary>A list as one line of a text box: items separated by semicolons.</summary>
        public static string FormatList(System.Collections.Generic.IEnumerable<string> items) => string.Join("; ", items ?? []);

        /// <summary>The items of a text box's line: separated by semicolons, commas or line breaks.</summary>
        public static System.Collections.Generic.List<string> ParseStringList(string text) =>
            [.. (text ?? "").Split([';', ',', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)];

        /// <summary>Selects the UI language; unknown values fall back to Czech.</summary>
        public static void Use(string language) => Language = language == "en-US" ? "en-US" : "cs-CZ";

        public static string Get(string key) => (Language == "en-US" ? English : Czech).TryGetValue(key, out var value) ? value : key;
    }
}
namespace Valnenia.Fenrinor
{
    /// <summary>A release described by the signed update manifest.</summary>
    sealed record UpdateManifest(string Version, string Url, string Sha256, long Size);

    /// <summary>Where official builds live and the key that signs the manifest.</summary>
    static class UpdateFeed
    {
        public const string Host = "fenrinor.example";

        public const string ManifestUrl = "https://fenrinor.example/updates/latest.json";

        public const string SignatureUrl = "https://fenrinor.example/updates/latest.json.sig";

        /// <summary>SPKI public key, P-256.</summary>
        public const string PublicKeyPem = """
            -----BEGIN PUBLIC KEY-----
            MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAELBdVRiczhsplfSEav2aEPoHunXXN
            AvgKPp9EZW4aUHJ9HANHdP02uoOEPr4VDJweGeix/YiyG7c5mqZGFVk3ng==
            -----END PUBLIC KEY-----
            """;

        public static bool Verify(ReadOnlySpan<byte> manifest, ReadOnlySpan<byte> signature)
        {
            using var key = System.Security.Cryptography.ECDsa.Create();
            key.ImportFromPem(PublicKeyPem);
            return key.VerifyData(manifest, signature, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }

        public static bool IsDownloadUrl(string url, out Uri uri)
        {
            uri = null;
            if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed)) return false;
            if (!string.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return false;
            if (!parsed.IdnHost.Equals(Host, StringComparison.OrdinalIgnoreCase)) return false;
            if (!parsed.AbsolutePath.StartsWith("/download/", StringComparison.Ordinal)) return false;
            if (!parsed.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return false;
            uri = parsed;
            return true;
        }
    }
}
