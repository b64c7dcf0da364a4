/*
 * Wraps the PDFium bindings with shared helpers. These are flag and type constants, one-time
 * library setup and teardown under two locks, and null-pointer checks for handle wrappers. They
 * also build wrappers around raw pointers by reflection, convert UTF-16 buffers and rectangles,
 * supply a form-fill callback table, and import two native entry points directly.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using PDFiumCore;

namespace Valnenia.Fenrinor.Pdf;

internal static class PdfNative
{
    public const int AnnotFlag = 0x01;
    public const int LcdText = 0x02;
    public const int Printing = 0x0800;
    public const int BitmapBgra = 0x04;
    public const uint SaveIncremental = 1;
    public const uint SaveFull = 2;
    public const int PermPrint = 0x04;
    public const int PermModify = 0x08;
    public const int PermCopy = 0x10;
    public const int PermAnnotate = 0x20;
    public const int PermFillForm = 0x100;
    public const int SubtypeText = 0x1;
    public const int SubtypeFreeText = 0x3;
    public const int SubtypeHighlight = 0x9;
    public const int SubtypeUnderline = 0xA;
    public const int SubtypeStrikeout = 0xC;
    public const int SubtypeStamp = 0xD;
    public const int SubtypeInk = 0xF;
    public const int SubtypeWidget = 0x14;
    /// <summary>
    /// These run 0 to 5 in the same order as PdfPageObjectKind, so a raw object type in that range
    /// casts straight to the enum.
    /// </summary>
    public const int PageObjUnknown = 0;
    public const int PageObjText = 1;
    public const int PageObjPath = 2;
    public const int PageObjImage = 3;
    public const int PageObjShading = 4;
    public const int PageObjForm = 5;
    public const int FillModeNone = 0;
    public const int FillModeAlternate = 1;
    public const int FillModeWinding = 2;
    public const uint ErrFile = 2;
    public const uint ErrFormat = 3;
    public const uint ErrPassword = 4;

    /// <summary>
    /// EnsureLibrary and ResetLibrary take Api before Gate, so any code that holds both must take
    /// Api first or risk deadlock.
    /// </summary>
    internal static readonly object Api = new();

    private static readonly object Gate = new();
    private static bool _ready;

    /// <summary>
    /// Initializes PDFium only once; while _ready is set, later calls return at once, and holding
    /// Api makes setup wait for any other holder of Api.
    /// </summary>
    public static void EnsureLibrary()
    {
        lock (Api)
        {
            lock (Gate)
            {
                if (_ready) return;
                fpdfview.FPDF_InitLibrary();
                _ready = true;
            }
        }
    }

    /// <summary>
    /// Destroys the library only if it was initialized and clears the flag, so a later
    /// EnsureLibrary initializes it again.
    /// </summary>
    public static void ResetLibrary()
    {
        lock (Api)
        {
            lock (Gate)
            {
                if (!_ready) return;
                fpdfview.FPDF_DestroyLibrary();
                _ready = false;
            }
        }
    }

    /// <summary>
    /// True only for a non-null wrapper whose native pointer is non-zero; a wrapper made by Blank
    /// fails this check.
    /// </summary>
    public static bool Alive(FpdfDocumentT? handle) => handle is not null && handle.__Instance != IntPtr.Zero;
    public static bool Alive(FpdfPageT? handle) => handle is not null && handle.__Instance != IntPtr.Zero;
    public static bool Alive(FpdfTextpageT? handle) => handle is not null && handle.__Instance != IntPtr.Zero;
    public static bool Alive(FpdfBitmapT? handle) => handle is not null && handle.__Instance != IntPtr.Zero;
    public static bool Alive(FpdfFormHandleT? handle) => handle is not null && handle.__Instance != IntPtr.Zero;
    public static bool Alive(FpdfAnnotationT? handle) => handle is not null && handle.__Instance != IntPtr.Zero;
    public static bool Alive(FpdfBookmarkT? handle) => handle is not null && handle.__Instance != IntPtr.Zero;
    public static bool Alive(FpdfDestT? handle) => handle is not null && handle.__Instance != IntPtr.Zero;
    public static bool Alive(FpdfActionT? handle) => handle is not null && handle.__Instance != IntPtr.Zero;
    public static bool Alive(FpdfLinkT? handle) => handle is not null && handle.__Instance != IntPtr.Zero;
    public static bool Alive(FpdfAttachmentT? handle) => handle is not null && handle.__Instance != IntPtr.Zero;
    public static bool Alive(FpdfFontT? handle) => handle is not null && handle.__Instance != IntPtr.Zero;
    public static bool Alive(FpdfPageobjectT? handle) => handle is not null && handle.__Instance != IntPtr.Zero;
    public static bool Alive(FpdfSignatureT? handle) => handle is not null && handle.__Instance != IntPtr.Zero;
    public static bool Alive(FpdfSchhandleT? handle) => handle is not null && handle.__Instance != IntPtr.Zero;

    /// <summary>
    /// Calls the last non-public instance constructor of T that has two parameters, passing
    /// IntPtr.Zero and false; Last throws if T has no such constructor.
    /// </summary>
    public static T Blank<T>() where T : class =>
        (T)typeof(T)
            .GetConstructors(BindingFlags.Instance | BindingFlags.NonPublic)
            .Last(static candidate => candidate.GetParameters().Length == 2)
            .Invoke([IntPtr.Zero, false]);

    /// <summary>
    /// byteLength counts bytes, not characters: 12 bytes gives 6 units, clamped to the buffer size,
    /// and one trailing zero unit is dropped, so "abcde" plus a terminator yields "abcde". An odd
    /// count rounds down.
    /// </summary>
    public static string FromWide(ushort[] buffer, uint byteLength)
    {
        var chars = (int)(byteLength / 2);
        if (chars <= 0) return "";
        if (chars > buffer.Length) chars = buffer.Length;
        if (buffer[chars - 1] == 0) chars--;
        if (chars <= 0) return "";
        var result = new char[chars];
        for (var index = 0; index < chars; index++) result[index] = (char)buffer[index];
        return new string(result);
    }

    /// <summary>
    /// Returns a zero-terminated array one unit longer than the text; null counts as empty and
    /// gives a single zero.
    /// </summary>
    public static ushort[] Wide(string text)
    {
        var chars = (text ?? "").ToCharArray();
        var result = new ushort[chars.Length + 1];
        for (var index = 0; index < chars.Length; index++) result[index] = chars[index];
        return result;
    }

    /// <summary>
    /// Puts the smaller value of each pair first: (10, 50, 2, 5) becomes (2, 5, 10, 50).
    /// </summary>
    public static PdfRect Normalize(double left, double top, double right, double bottom)
    {
        return new PdfRect(Math.Min(left, right), Math.Min(top, bottom), Math.Max(left, right), Math.Max(top, bottom));
    }

    /// <summary>
    /// Doubles are narrowed to float here.
    /// </summary>
    public static FS_RECTF_ Rect(PdfRect rect) => new()
    {
        Left = (float)rect.Left,
        Bottom = (float)rect.Bottom,
        Right = (float)rect.Right,
        Top = (float)rect.Top,
    };

    /// <summary>
    /// Points 1 and 2 are the top-left and top-right corners, points 3 and 4 the bottom-left and
    /// bottom-right.
    /// </summary>
    public static FS_QUADPOINTSF Quad(PdfRect rect) => new()
    {
        X1 = (float)rect.Left,
        Y1 = (float)rect.Top,
        X2 = (float)rect.Right,
        Y2 = (float)rect.Top,
        X3 = (float)rect.Left,
        Y3 = (float)rect.Bottom,
        X4 = (float)rect.Right,
        Y4 = (float)rect.Bottom,
    };

    /// <summary>
    /// Version 1 with XFA off; every callback does nothing or returns zero or a null pointer, so
    /// the form engine gets no page or rotation from the host.
    /// </summary>
    public static unsafe FPDF_FORMFILLINFO CreateFormInfo() => new()
    {
        Version = 1,
        XfaDisabled = 1,
        Release = delegate { },
        FFI_Invalidate = delegate { },
        FFI_OutputSelectedRect = delegate { },
        FFI_SetCursor = delegate { },
        FFI_SetTimer = static (_, _, _) => 0,
        FFI_KillTimer = delegate { },
        FFI_OnChange = delegate { },
        FFI_GetPage = static (_, _, _) => IntPtr.Zero,
        FFI_GetCurrentPage = static (_, _) => IntPtr.Zero,
        FFI_GetRotation = static (_, _) => 0,
        FFI_SetTextFieldFocus = Focus,
        FFI_DoGoToAction = GoTo,
    };

    internal static unsafe void Focus(IntPtr self, ushort* value, uint length, int isFocus)
    {
    }

    internal static unsafe void GoTo(IntPtr self, int page, int zoom, float* positions, int count)
    {
    }

    /// <summary>
    /// points must address count FS_POINTF entries.
    /// </summary>
    [DllImport("pdfium", EntryPoint = "FPDFAnnot_AddInkStroke", CallingConvention = CallingConvention.Cdecl)]
    public static extern int AddInkStroke(IntPtr annot, IntPtr points, nuint count);

    /// <summary>
    /// startPos is passed by reference so each call resumes where the previous one stopped; the
    /// link comes back as a raw pointer that From can wrap.
    /// </summary>
    [DllImport("pdfium", EntryPoint = "FPDFLink_Enumerate", CallingConvention = CallingConvention.Cdecl)]
    public static extern int EnumerateLinks(IntPtr page, ref int startPos, out IntPtr link);

    /// <summary>
    /// Same reflection path as Blank, but wraps the given pointer instead of zero.
    /// </summary>
    public static T From<T>(IntPtr pointer) where T : class =>
        (T)typeof(T)
            .GetConstructors(BindingFlags.Instance | BindingFlags.NonPublic)
            .Last(static candidate => candidate.GetParameters().Length == 2)
            .Invoke([pointer, false]);
}
