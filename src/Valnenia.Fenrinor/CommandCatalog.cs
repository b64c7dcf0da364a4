/*
 * Lists the app's commands in one fixed order, each with the Strings key for its label and, for
 * some, its shortcut text. Get finds a command by id with a linear scan, so ids must be unique:
 * with duplicates only the first would ever be returned.
 */
namespace Valnenia.Fenrinor;

/// <summary>A command of the toolbar, the palette and the shortcuts: its id, icon, text key and key gesture.</summary>
public sealed record AppCommand(string Id, string Glyph, string TextKey, string Gesture = "");

/// <summary>Every command that MainWindow.BuildActions runs, with the shortcut Root_KeyDown gives it.</summary>
public static class CommandCatalog
{
    /// <summary>
    /// Id and TextKey can differ: "find" uses the key "Search", which Strings turns into "Find" or
    /// "Hledat". An empty Gesture means the command has no shortcut text. Gesture is only a display
    /// string here, and nothing in this file parses it.
    /// </summary>
    public static IReadOnlyList<AppCommand> All { get; } =
    [
        new("open", "\uE8E5", "Open", "Ctrl+O"),
        new("save", "\uE74E", "Save", "Ctrl+S"),
        new("save-as", "\uE792", "SaveAs", "Ctrl+Shift+S"),
        new("print", "\uE749", "Print", "Ctrl+P"),
        new("find", "\uE721", "Search", "Ctrl+F"),
        new("palette", "\uE8A9", "Palette", "Ctrl+K"),
        new("copy", "\uE8C8", "Copy", "Ctrl+C"),
        new("zoom-in", "\uE8A3", "ZoomIn", "Ctrl++"),
        new("zoom-out", "\uE71F", "ZoomOut", "Ctrl+-"),
        new("fit-width", "\uE9A6", "FitWidth"),
        new("fit-page", "\uE9A8", "FitPage"),
        new("actual", "\uE71E", "Actual"),
        new("rotate", "\uE7AD", "Rotate"),
        new("rotate-page", "\uE89E", "RotatePage"),
        new("move-page-up", "\uE74A", "MovePageUp"),
        new("move-page-down", "\uE74B", "MovePageDown"),
        new("night", "\uE708", "Night"),
        new("continuous", "\uE8A9", "Continuous"),
        new("single", "\uE8A5", "Single"),
        new("two", "\uE89A", "TwoUp"),
        new("book", "\uE82D", "Book"),
        new("fullscreen", "\uE740", "FullScreen", "F11"),
        new("page-up", "\uE70E", "PageUp", "PageUp"),
        new("page-down", "\uE70D", "PageDown", "PageDown"),
        new("first-page", "\uE892", "FirstPage", "Home"),
        new("last-page", "\uE893", "LastPage", "End"),
        new("toggle-side", "\uE700", "ToggleSide", "Ctrl+Shift+N"),
        new("toggle-comments", "\uE90A", "ToggleComments"),
        new("select", "\uE8B3", "Select"),
        new("highlight", "\uE7E6", "Highlight"),
        new("underline", "\uE8DC", "Underline"),
        new("strike", "\uEDE0", "Strike"),
        new("note", "\uE70B", "Note"),
        new("freetext", "\uE8D2", "FreeText"),
        new("pen", "\uED63", "Pen"),
        new("sign-draw", "\uEE56", "SignDraw"),
        new("sign-image", "\uE8B9", "SignImage"),
        new("place-image", "\uEB9F", "PlaceImage"),
        new("replace-text", "\uE8AC", "ReplaceText"),
        new("redact", "\uE75C", "Redact"),
        new("delete-page", "\uE74D", "DeletePage"),
        new("merge", "\uE71D", "Merge"),
        new("extract", "\uE7A8", "Extract"),
        new("insert-image", "\uE7C5", "InsertImage"),
        new("export-png", "\uEE71", "ExportPng"),
        new("ocr", "\uE8D4", "Ocr"),
        new("signatures", "\uEB95", "Signatures"),
        new("settings", "\uE713", "Settings"),
        new("register", "\uE8A7", "Register"),
        new("check-updates", "\uE895", "CheckUpdates"),
        new("about", "\uE946", "About"),
    ];

    /// <summary>
    /// Uses an ordinal, case-sensitive match, and an unknown id gives null rather than throwing.
    /// For example, Get("zoom-in") returns the command whose Gesture is "Ctrl++", while
    /// Get("Zoom-In") returns null.
    /// </summary>
    public static AppCommand? Get(string id) => All.FirstOrDefault(command => command.Id == id);
}
