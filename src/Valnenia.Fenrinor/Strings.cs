/*
 * Holds every UI text in two tables, Czech and English, keyed by identifiers such as
 * CommandCatalog's TextKey values. Use picks the language, and Get reads from whichever table that
 * language selects at the moment of the call. Text already placed in the UI keeps its old language
 * until it is fetched again. FormatList and ParseStringList turn a list into one editable line and
 * back. For example, "a.com, b.com\r\n c.com;;" parses to a.com, b.com and c.com, because
 * separators split the line, entries are trimmed and empty ones are dropped. An item that itself
 * holds a comma or semicolon comes back as two items.
 */
namespace Valnenia.Fenrinor
{
    /// <summary>All UI strings in the two supported languages.</summary>
    static class Strings
    {
        /// <summary>
        /// Keys use the dictionary's default comparer, which is ordinal and case-sensitive, so
        /// Get("open") misses "Open" and returns "open". Entries are set through the indexer inside
        /// the initializer, so a key written twice keeps its last value instead of throwing. Some
        /// values state limits or examples as plain text, such as the 4 GB in TooLarge or the page
        /// numbers in OddPages and EvenPages. Nothing in this class checks them against any code.
        /// </summary>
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

        /// <summary>
        /// Get never falls back from one table to the other. A key present in Czech but absent here
        /// shows English users the raw key, for example "CrashSend" instead of "Send report". A new
        /// string therefore goes into both tables under the same key.
        /// </summary>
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

        /// <summary>
        /// Only Use writes this, through the private setter, and Use maps every input to one of two
        /// values. Get's comparison with "en-US" therefore fully decides which table is read.
        /// Because the value starts at cs-CZ, text fetched before any call to Use is Czech, which
        /// matches the AppSettings.Language default.
        /// </summary>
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

        /// <summary>
        /// After Use("en-US"), Get("Search") returns "Find". After Use("de-DE"), which Use turns
        /// into cs-CZ, it returns "Hledat". Get("Missing") returns "Missing" in either language.
        /// TryGetValue keeps a missing key from throwing, so a mistyped key appears on screen as
        /// the key itself rather than as an exception. A null key still throws, from the dictionary
        /// lookup.
        /// </summary>
        public static string Get(string key) => (Language == "en-US" ? English : Czech).TryGetValue(key, out var value) ? value : key;
    }
}
