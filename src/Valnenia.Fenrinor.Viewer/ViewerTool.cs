/*
 * Enumerates the viewer's tools, from selection and markup to signing, images and editing.
 */
namespace Valnenia.Fenrinor.Viewer;

public enum ViewerTool
{
    /// <summary>
    /// Select is zero and the default; inserting members renumbers every later value.
    /// </summary>
    Select,
    Highlight,
    Underline,
    Strikeout,
    Note,
    // Draw
    FreeText,
    Pen,
    // Sign
    SignDraw,
    SignImage,
    // Picture
    PlaceImage,
    // Modify
    ReplaceText,
    Redact,
}
