// Stand-in for the PDFiumCore NuGet package (not served here): the pdfium functions that the
// engine calls, in the forms it calls them, each handed on to the native pdfium library
// ("pdfium": libpdfium.so / pdfium.dll from the bblanchon.PDFium packages). C `unsigned long`
// and FPDF_DWORD are CULong in the imports: 8 bytes on 64-bit Linux, 4 on Windows.
using System;
using System.Runtime.InteropServices;
using static PDFiumCore.FpdfHandle;

namespace PDFiumCore
{
    internal static unsafe class Pdfium
    {
        private const string Lib = "pdfium";

        [DllImport(Lib)] public static extern void FPDF_InitLibrary();
        [DllImport(Lib)] public static extern void FPDF_DestroyLibrary();
        [DllImport(Lib)] public static extern IntPtr FPDF_LoadCustomDocument(IntPtr access, [MarshalAs(UnmanagedType.LPUTF8Str)] string password);
        [DllImport(Lib)] public static extern CULong FPDF_GetLastError();
        [DllImport(Lib)] public static extern CULong FPDF_GetDocPermissions(IntPtr document);
        [DllImport(Lib)] public static extern int FPDF_GetPageCount(IntPtr document);
        [DllImport(Lib)] public static extern IntPtr FPDF_LoadPage(IntPtr document, int index);
        [DllImport(Lib)] public static extern float FPDF_GetPageWidthF(IntPtr page);
        [DllImport(Lib)] public static extern float FPDF_GetPageHeightF(IntPtr page);
        [DllImport(Lib)] public static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int x, int y, int width, int height, int rotate, int flags);
        [DllImport(Lib)] public static extern void FPDF_ClosePage(IntPtr page);
        [DllImport(Lib)] public static extern void FPDF_CloseDocument(IntPtr document);
        [DllImport(Lib)] public static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr firstScan, int stride);
        [DllImport(Lib)] public static extern int FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, CULong color);
        [DllImport(Lib)] public static extern void FPDFBitmap_Destroy(IntPtr bitmap);

        [DllImport(Lib)] public static extern IntPtr FPDFText_LoadPage(IntPtr page);
        [DllImport(Lib)] public static extern void FPDFText_ClosePage(IntPtr text);
        [DllImport(Lib)] public static extern int FPDFText_CountChars(IntPtr text);
        [DllImport(Lib)] public static extern int FPDFText_GetCharIndexAtPos(IntPtr text, double x, double y, double xTolerance, double yTolerance);
        [DllImport(Lib)] public static extern int FPDFText_GetText(IntPtr text, int start, int count, ushort* result);
        [DllImport(Lib)] public static extern int FPDFText_CountRects(IntPtr text, int start, int count);
        [DllImport(Lib)] public static extern int FPDFText_GetRect(IntPtr text, int index, double* left, double* top, double* right, double* bottom);
        [DllImport(Lib)] public static extern IntPtr FPDFText_FindStart(IntPtr text, ushort* what, CULong flags, int start);
        [DllImport(Lib)] public static extern int FPDFText_FindNext(IntPtr handle);
        [DllImport(Lib)] public static extern int FPDFText_GetSchResultIndex(IntPtr handle);
        [DllImport(Lib)] public static extern int FPDFText_GetSchCount(IntPtr handle);
        [DllImport(Lib)] public static extern void FPDFText_FindClose(IntPtr handle);

        [DllImport(Lib)] public static extern IntPtr FPDFBookmark_GetFirstChild(IntPtr document, IntPtr bookmark);
        [DllImport(Lib)] public static extern IntPtr FPDFBookmark_GetNextSibling(IntPtr document, IntPtr bookmark);
        [DllImport(Lib)] public static extern CULong FPDFBookmark_GetTitle(IntPtr bookmark, IntPtr buffer, CULong length);
        [DllImport(Lib)] public static extern IntPtr FPDFBookmark_GetDest(IntPtr document, IntPtr bookmark);
        [DllImport(Lib)] public static extern IntPtr FPDFBookmark_GetAction(IntPtr bookmark);
        [DllImport(Lib)] public static extern CULong FPDFAction_GetType(IntPtr action);
        [DllImport(Lib)] public static extern IntPtr FPDFAction_GetDest(IntPtr document, IntPtr action);
        [DllImport(Lib)] public static extern CULong FPDFAction_GetURIPath(IntPtr document, IntPtr action, IntPtr buffer, CULong length);
        [DllImport(Lib)] public static extern int FPDFDest_GetDestPageIndex(IntPtr document, IntPtr dest);
        [DllImport(Lib)] public static extern IntPtr FPDFLink_GetDest(IntPtr document, IntPtr link);
        [DllImport(Lib)] public static extern IntPtr FPDFLink_GetAction(IntPtr link);
        [DllImport(Lib)] public static extern int FPDFLink_GetAnnotRect(IntPtr link, [In, Out] FS_RECTF_ rect);

        [DllImport(Lib)] public static extern IntPtr FPDFPage_CreateAnnot(IntPtr page, int subtype);
        [DllImport(Lib)] public static extern int FPDFPage_GetAnnotCount(IntPtr page);
        [DllImport(Lib)] public static extern IntPtr FPDFPage_GetAnnot(IntPtr page, int index);
        [DllImport(Lib)] public static extern void FPDFPage_CloseAnnot(IntPtr annot);
        [DllImport(Lib)] public static extern int FPDFPage_RemoveAnnot(IntPtr page, int index);
        [DllImport(Lib)] public static extern int FPDFAnnot_GetSubtype(IntPtr annot);
        [DllImport(Lib)] public static extern int FPDFAnnot_AppendObject(IntPtr annot, IntPtr obj);
        [DllImport(Lib)] public static extern int FPDFAnnot_SetColor(IntPtr annot, FPDFANNOT_COLORTYPE type, uint r, uint g, uint b, uint a);
        [DllImport(Lib)] public static extern int FPDFAnnot_AppendAttachmentPoints(IntPtr annot, [In] FS_QUADPOINTSF quad);
        [DllImport(Lib)] public static extern int FPDFAnnot_SetRect(IntPtr annot, [In] FS_RECTF_ rect);
        [DllImport(Lib)] public static extern int FPDFAnnot_GetRect(IntPtr annot, [In, Out] FS_RECTF_ rect);
        [DllImport(Lib)] public static extern int FPDFAnnot_SetStringValue(IntPtr annot, [MarshalAs(UnmanagedType.LPUTF8Str)] string key, ushort* value);
        [DllImport(Lib)] public static extern CULong FPDFAnnot_GetStringValue(IntPtr annot, [MarshalAs(UnmanagedType.LPUTF8Str)] string key, ushort* buffer, CULong length);
        [DllImport(Lib)] public static extern int FPDFAnnot_SetFlags(IntPtr annot, int flags);
        [DllImport(Lib)] public static extern CULong FPDFAnnot_GetFormFieldName(IntPtr form, IntPtr annot, ushort* buffer, CULong length);
        [DllImport(Lib)] public static extern int FPDFAnnot_GetFormFieldType(IntPtr form, IntPtr annot);
        [DllImport(Lib)] public static extern CULong FPDFAnnot_GetFormFieldValue(IntPtr form, IntPtr annot, ushort* buffer, CULong length);
        [DllImport(Lib)] public static extern int FPDFAnnot_IsChecked(IntPtr form, IntPtr annot);

        [DllImport(Lib)] public static extern int FPDFDoc_GetAttachmentCount(IntPtr document);
        [DllImport(Lib)] public static extern IntPtr FPDFDoc_GetAttachment(IntPtr document, int index);
        [DllImport(Lib)] public static extern CULong FPDFAttachment_GetName(IntPtr attachment, ushort* buffer, CULong length);
        [DllImport(Lib)] public static extern int FPDFAttachment_GetFile(IntPtr attachment, IntPtr buffer, CULong length, CULong* needed);

        [DllImport(Lib)] public static extern IntPtr FPDF_CreateNewDocument();
        [DllImport(Lib)] public static extern IntPtr FPDFPage_New(IntPtr document, int index, double width, double height);
        [DllImport(Lib)] public static extern void FPDFPage_Delete(IntPtr document, int index);
        [DllImport(Lib)] public static extern int FPDF_MovePages(IntPtr document, int* indices, CULong length, int destination);
        [DllImport(Lib)] public static extern int FPDFPage_GetRotation(IntPtr page);
        [DllImport(Lib)] public static extern void FPDFPage_SetRotation(IntPtr page, int rotate);
        [DllImport(Lib)] public static extern void FPDFPage_InsertObject(IntPtr page, IntPtr obj);
        [DllImport(Lib)] public static extern int FPDFPage_RemoveObject(IntPtr page, IntPtr obj);
        [DllImport(Lib)] public static extern void FPDFPageObj_Destroy(IntPtr obj);
        [DllImport(Lib)] public static extern int FPDFPage_CountObjects(IntPtr page);
        [DllImport(Lib)] public static extern IntPtr FPDFPage_GetObject(IntPtr page, int index);
        [DllImport(Lib)] public static extern int FPDFPage_GenerateContent(IntPtr page);
        [DllImport(Lib)] public static extern int FPDFPageObj_GetType(IntPtr obj);
        [DllImport(Lib)] public static extern void FPDFPageObj_Transform(IntPtr obj, double a, double b, double c, double d, double e, double f);
        [DllImport(Lib)] public static extern IntPtr FPDFPageObj_NewImageObj(IntPtr document);
        [DllImport(Lib)] public static extern int FPDFPageObj_CountMarks(IntPtr obj);
        [DllImport(Lib)] public static extern IntPtr FPDFPageObj_GetMark(IntPtr obj, CULong index);
        [DllImport(Lib)] public static extern int FPDFPageObjMark_GetName(IntPtr mark, IntPtr buffer, CULong length, CULong* needed);
        [DllImport(Lib)] public static extern int FPDFPageObjMark_GetParamStringValue(IntPtr mark, [MarshalAs(UnmanagedType.LPUTF8Str)] string key, IntPtr buffer, CULong length, CULong* needed);
        [DllImport(Lib)] public static extern int FPDFImageObj_LoadJpegFileInline(IntPtr* pages, int count, IntPtr image, IntPtr access);
        [DllImport(Lib)] public static extern int FPDFImageObj_SetMatrix(IntPtr image, double a, double b, double c, double d, double e, double f);
        [DllImport(Lib)] public static extern IntPtr FPDFPageObj_CreateNewPath(float x, float y);
        [DllImport(Lib)] public static extern IntPtr FPDFPageObj_CreateNewRect(float x, float y, float w, float h);
        [DllImport(Lib)] public static extern int FPDFPageObj_GetBounds(IntPtr obj, float* left, float* bottom, float* right, float* top);
        [DllImport(Lib)] public static extern int FPDFPageObj_SetStrokeColor(IntPtr obj, uint r, uint g, uint b, uint a);
        [DllImport(Lib)] public static extern int FPDFPageObj_SetStrokeWidth(IntPtr obj, float width);
        [DllImport(Lib)] public static extern int FPDFPageObj_SetFillColor(IntPtr obj, uint r, uint g, uint b, uint a);
        [DllImport(Lib)] public static extern int FPDFPath_LineTo(IntPtr path, float x, float y);
        [DllImport(Lib)] public static extern int FPDFPath_SetDrawMode(IntPtr path, int fillMode, int stroke);
        [DllImport(Lib)] public static extern int FPDFText_SetText(IntPtr text, ushort* value);
        [DllImport(Lib)] public static extern IntPtr FPDFText_LoadFont(IntPtr document, byte* data, uint size, int type, int cid);
        [DllImport(Lib)] public static extern void FPDFFont_Close(IntPtr font);
        [DllImport(Lib)] public static extern IntPtr FPDFPageObj_CreateTextObj(IntPtr document, IntPtr font, float size);
        [DllImport(Lib)] public static extern int FPDFTextObj_SetTextRenderMode(IntPtr text, FPDF_TEXT_RENDERMODE mode);

        [DllImport(Lib)] public static extern IntPtr FPDFDOC_InitFormFillEnvironment(IntPtr document, IntPtr info);
        [DllImport(Lib)] public static extern void FPDFDOC_ExitFormFillEnvironment(IntPtr form);
        [DllImport(Lib)] public static extern void FORM_OnAfterLoadPage(IntPtr page, IntPtr form);
        [DllImport(Lib)] public static extern void FORM_OnBeforeClosePage(IntPtr page, IntPtr form);
        [DllImport(Lib)] public static extern int FORM_OnLButtonDown(IntPtr form, IntPtr page, int modifier, double x, double y);
        [DllImport(Lib)] public static extern int FORM_OnLButtonUp(IntPtr form, IntPtr page, int modifier, double x, double y);
        [DllImport(Lib)] public static extern void FORM_ReplaceSelection(IntPtr form, IntPtr page, ushort* text);
        [DllImport(Lib)] public static extern int FORM_SelectAllText(IntPtr form, IntPtr page);
        [DllImport(Lib)] public static extern int FORM_SetFocusedAnnot(IntPtr form, IntPtr annot);
        [DllImport(Lib)] public static extern int FORM_ForceToKillFocus(IntPtr form);
        [DllImport(Lib)] public static extern void FPDF_FFLDraw(IntPtr form, IntPtr bitmap, IntPtr page, int x, int y, int width, int height, int rotate, int flags);

        [DllImport(Lib)] public static extern int FPDF_ImportPagesByIndex(IntPtr dest, IntPtr source, int* indices, CULong length, int index);
        [DllImport(Lib)] public static extern int FPDF_SaveAsCopy(IntPtr document, IntPtr writer, CULong flags);

        [DllImport(Lib)] public static extern int FPDF_GetSignatureCount(IntPtr document);
        [DllImport(Lib)] public static extern IntPtr FPDF_GetSignatureObject(IntPtr document, int index);
        [DllImport(Lib)] public static extern CULong FPDFSignatureObj_GetContents(IntPtr signature, IntPtr buffer, CULong length);
        [DllImport(Lib)] public static extern CULong FPDFSignatureObj_GetByteRange(IntPtr signature, int* buffer, CULong length);
        [DllImport(Lib)] public static extern CULong FPDFSignatureObj_GetSubFilter(IntPtr signature, sbyte* buffer, CULong length);
        [DllImport(Lib)] public static extern CULong FPDFSignatureObj_GetReason(IntPtr signature, IntPtr buffer, CULong length);
        [DllImport(Lib)] public static extern CULong FPDFSignatureObj_GetTime(IntPtr signature, sbyte* buffer, CULong length);

        public static CULong L(uint value) => new(value);
        public static uint U(CULong value) => (uint)value.Value;
    }

    public static class fpdfview
    {
        public static void FPDF_InitLibrary() => Pdfium.FPDF_InitLibrary();
        public static void FPDF_DestroyLibrary() => Pdfium.FPDF_DestroyLibrary();

        public static FpdfDocumentT FPDF_LoadCustomDocument(FPDF_FILEACCESS access, string password)
        {
            // A failed load gives pdfium's zero handle wrapped in a new FpdfDocumentT, so the
            // result is never null here. PDFiumCore's generated wrappers return null for a zero
            // handle instead. The other wrappers here that return a handle through new behave the
            // same way.
            var document = new FpdfDocumentT(Pdfium.FPDF_LoadCustomDocument(access.Pointer, password));
            GC.KeepAlive(access);
            return document;
        }

        public static uint FPDF_GetLastError() => Pdfium.U(Pdfium.FPDF_GetLastError());
        public static uint FPDF_GetDocPermissions(FpdfDocumentT document) => Pdfium.U(Pdfium.FPDF_GetDocPermissions(Of(document)));
        public static int FPDF_GetPageCount(FpdfDocumentT document) => Pdfium.FPDF_GetPageCount(Of(document));
        public static FpdfPageT FPDF_LoadPage(FpdfDocumentT document, int index) => new(Pdfium.FPDF_LoadPage(Of(document), index));
        public static float FPDF_GetPageWidthF(FpdfPageT page) => Pdfium.FPDF_GetPageWidthF(Of(page));
        public static float FPDF_GetPageHeightF(FpdfPageT page) => Pdfium.FPDF_GetPageHeightF(Of(page));

        public static void FPDF_RenderPageBitmap(FpdfBitmapT bitmap, FpdfPageT page, int x, int y, int width, int height, int rotate, int flags)
            => Pdfium.FPDF_RenderPageBitmap(Of(bitmap), Of(page), x, y, width, height, rotate, flags);

        public static void FPDF_ClosePage(FpdfPageT page) => Pdfium.FPDF_ClosePage(Of(page));
        public static void FPDF_CloseDocument(FpdfDocumentT document) => Pdfium.FPDF_CloseDocument(Of(document));
        public static FpdfBitmapT FPDFBitmapCreateEx(int width, int height, int format, IntPtr firstScan, int stride)
            => new(Pdfium.FPDFBitmap_CreateEx(width, height, format, firstScan, stride));
        public static int FPDFBitmapFillRect(FpdfBitmapT bitmap, int left, int top, int width, int height, uint color)
            => Pdfium.FPDFBitmap_FillRect(Of(bitmap), left, top, width, height, Pdfium.L(color));
        public static void FPDFBitmapDestroy(FpdfBitmapT bitmap) => Pdfium.FPDFBitmap_Destroy(Of(bitmap));
    }

    public static unsafe class fpdf_text
    {
        public static FpdfTextpageT FPDFTextLoadPage(FpdfPageT page) => new(Pdfium.FPDFText_LoadPage(Of(page)));
        public static void FPDFTextClosePage(FpdfTextpageT text) => Pdfium.FPDFText_ClosePage(Of(text));
        public static int FPDFTextCountChars(FpdfTextpageT text) => Pdfium.FPDFText_CountChars(Of(text));
        public static int FPDFTextGetCharIndexAtPos(FpdfTextpageT text, double x, double y, double xTolerance, double yTolerance)
            => Pdfium.FPDFText_GetCharIndexAtPos(Of(text), x, y, xTolerance, yTolerance);

        public static int FPDFTextGetText(FpdfTextpageT text, int start, int count, ref ushort result)
        {
            fixed (ushort* buffer = &result) return Pdfium.FPDFText_GetText(Of(text), start, count, buffer);
        }

        public static int FPDFTextCountRects(FpdfTextpageT text, int start, int count) => Pdfium.FPDFText_CountRects(Of(text), start, count);

        public static int FPDFTextGetRect(FpdfTextpageT text, int index, ref double left, ref double top, ref double right, ref double bottom)
        {
            fixed (double* l = &left, t = &top, r = &right, b = &bottom) return Pdfium.FPDFText_GetRect(Of(text), index, l, t, r, b);
        }

        public static FpdfSchhandleT FPDFTextFindStart(FpdfTextpageT text, ref ushort what, uint flags, int start)
        {
            fixed (ushort* query = &what) return new(Pdfium.FPDFText_FindStart(Of(text), query, Pdfium.L(flags), start));
        }

        public static int FPDFTextFindNext(FpdfSchhandleT handle) => Pdfium.FPDFText_FindNext(Of(handle));
        public static int FPDFTextGetSchResultIndex(FpdfSchhandleT handle) => Pdfium.FPDFText_GetSchResultIndex(Of(handle));
        public static int FPDFTextGetSchCount(FpdfSchhandleT handle) => Pdfium.FPDFText_GetSchCount(Of(handle));
        public static void FPDFTextFindClose(FpdfSchhandleT handle) => Pdfium.FPDFText_FindClose(Of(handle));
    }

    public static class fpdf_doc
    {
        public static FpdfBookmarkT FPDFBookmarkGetFirstChild(FpdfDocumentT document, FpdfBookmarkT bookmark)
            => new(Pdfium.FPDFBookmark_GetFirstChild(Of(document), Of(bookmark)));
        public static FpdfBookmarkT FPDFBookmarkGetNextSibling(FpdfDocumentT document, FpdfBookmarkT bookmark)
            => new(Pdfium.FPDFBookmark_GetNextSibling(Of(document), Of(bookmark)));
        public static uint FPDFBookmarkGetTitle(FpdfBookmarkT bookmark, IntPtr buffer, uint length)
            => Pdfium.U(Pdfium.FPDFBookmark_GetTitle(Of(bookmark), buffer, Pdfium.L(length)));
        public static FpdfDestT FPDFBookmarkGetDest(FpdfDocumentT document, FpdfBookmarkT bookmark)
            => new(Pdfium.FPDFBookmark_GetDest(Of(document), Of(bookmark)));
        public static FpdfActionT FPDFBookmarkGetAction(FpdfBookmarkT bookmark) => new(Pdfium.FPDFBookmark_GetAction(Of(bookmark)));
        public static uint FPDFActionGetType(FpdfActionT action) => Pdfium.U(Pdfium.FPDFAction_GetType(Of(action)));
        public static FpdfDestT FPDFActionGetDest(FpdfDocumentT document, FpdfActionT action)
            => new(Pdfium.FPDFAction_GetDest(Of(document), Of(action)));
        public static uint FPDFActionGetURIPath(FpdfDocumentT document, FpdfActionT action, IntPtr buffer, uint length)
            => Pdfium.U(Pdfium.FPDFAction_GetURIPath(Of(document), Of(action), buffer, Pdfium.L(length)));
        public static int FPDFDestGetDestPageIndex(FpdfDocumentT document, FpdfDestT dest) => Pdfium.FPDFDest_GetDestPageIndex(Of(document), Of(dest));
        public static FpdfDestT FPDFLinkGetDest(FpdfDocumentT document, FpdfLinkT link) => new(Pdfium.FPDFLink_GetDest(Of(document), Of(link)));
        public static FpdfActionT FPDFLinkGetAction(FpdfLinkT link) => new(Pdfium.FPDFLink_GetAction(Of(link)));
        public static int FPDFLinkGetAnnotRect(FpdfLinkT link, FS_RECTF_ rect) => Pdfium.FPDFLink_GetAnnotRect(Of(link), rect);
    }

    /// <summary>
    /// This class has no members in this stub, unlike PDFiumCore, which wraps the functions of
    /// pdfium's fpdf_catalog.h in it.
    /// </summary>
    public static class fpdf_catalog
    {
    }

    public static unsafe class fpdf_annot
    {
        public static FpdfAnnotationT FPDFPageCreateAnnot(FpdfPageT page, int subtype) => new(Pdfium.FPDFPage_CreateAnnot(Of(page), subtype));
        public static int FPDFPageGetAnnotCount(FpdfPageT page) => Pdfium.FPDFPage_GetAnnotCount(Of(page));
        public static FpdfAnnotationT FPDFPageGetAnnot(FpdfPageT page, int index) => new(Pdfium.FPDFPage_GetAnnot(Of(page), index));
        public static void FPDFPageCloseAnnot(FpdfAnnotationT annot) => Pdfium.FPDFPage_CloseAnnot(Of(annot));
        public static int FPDFPageRemoveAnnot(FpdfPageT page, int index) => Pdfium.FPDFPage_RemoveAnnot(Of(page), index);
        public static int FPDFAnnotGetSubtype(FpdfAnnotationT annot) => Pdfium.FPDFAnnot_GetSubtype(Of(annot));
        public static int FPDFAnnotAppendObject(FpdfAnnotationT annot, FpdfPageobjectT obj) => Pdfium.FPDFAnnot_AppendObject(Of(annot), Of(obj));
        public static int FPDFAnnotSetColor(FpdfAnnotationT annot, FPDFANNOT_COLORTYPE type, uint r, uint g, uint b, uint a)
            => Pdfium.FPDFAnnot_SetColor(Of(annot), type, r, g, b, a);
        public static int FPDFAnnotAppendAttachmentPoints(FpdfAnnotationT annot, FS_QUADPOINTSF quad) => Pdfium.FPDFAnnot_AppendAttachmentPoints(Of(annot), quad);
        public static int FPDFAnnotSetRect(FpdfAnnotationT annot, FS_RECTF_ rect) => Pdfium.FPDFAnnot_SetRect(Of(annot), rect);
        public static int FPDFAnnotGetRect(FpdfAnnotationT annot, FS_RECTF_ rect) => Pdfium.FPDFAnnot_GetRect(Of(annot), rect);

        public static int FPDFAnnotSetStringValue(FpdfAnnotationT annot, string key, ref ushort value)
        {
            fixed (ushort* text = &value) return Pdfium.FPDFAnnot_SetStringValue(Of(annot), key, text);
        }

        public static uint FPDFAnnotGetStringValue(FpdfAnnotationT annot, string key, ref ushort buffer, uint length)
        {
            fixed (ushort* text = &buffer) return Pdfium.U(Pdfium.FPDFAnnot_GetStringValue(Of(annot), key, text, Pdfium.L(length)));
        }

        public static int FPDFAnnotSetFlags(FpdfAnnotationT annot, int flags) => Pdfium.FPDFAnnot_SetFlags(Of(annot), flags);

        public static uint FPDFAnnotGetFormFieldName(FpdfFormHandleT form, FpdfAnnotationT annot, ref ushort buffer, uint length)
        {
            fixed (ushort* text = &buffer) return Pdfium.U(Pdfium.FPDFAnnot_GetFormFieldName(Of(form), Of(annot), text, Pdfium.L(length)));
        }

        public static int FPDFAnnotGetFormFieldType(FpdfFormHandleT form, FpdfAnnotationT annot) => Pdfium.FPDFAnnot_GetFormFieldType(Of(form), Of(annot));

        public static uint FPDFAnnotGetFormFieldValue(FpdfFormHandleT form, FpdfAnnotationT annot, ref ushort buffer, uint length)
        {
            fixed (ushort* text = &buffer) return Pdfium.U(Pdfium.FPDFAnnot_GetFormFieldValue(Of(form), Of(annot), text, Pdfium.L(length)));
        }

        public static int FPDFAnnotIsChecked(FpdfFormHandleT form, FpdfAnnotationT annot) => Pdfium.FPDFAnnot_IsChecked(Of(form), Of(annot));
    }

    public static unsafe class fpdf_attachment
    {
        public static int FPDFDocGetAttachmentCount(FpdfDocumentT document) => Pdfium.FPDFDoc_GetAttachmentCount(Of(document));
        public static FpdfAttachmentT FPDFDocGetAttachment(FpdfDocumentT document, int index) => new(Pdfium.FPDFDoc_GetAttachment(Of(document), index));

        public static uint FPDFAttachmentGetName(FpdfAttachmentT attachment, ref ushort buffer, uint length)
        {
            fixed (ushort* text = &buffer) return Pdfium.U(Pdfium.FPDFAttachment_GetName(Of(attachment), text, Pdfium.L(length)));
        }

        public static int FPDFAttachmentGetFile(FpdfAttachmentT attachment, IntPtr buffer, uint length, ref uint needed)
        {
            CULong size = default;
            int result = Pdfium.FPDFAttachment_GetFile(Of(attachment), buffer, Pdfium.L(length), &size);
            needed = Pdfium.U(size);
            return result;
        }
    }

    public static unsafe class fpdf_edit
    {
        public static FpdfDocumentT FPDF_CreateNewDocument() => new(Pdfium.FPDF_CreateNewDocument());
        public static FpdfPageT FPDFPageNew(FpdfDocumentT document, int index, double width, double height)
            => new(Pdfium.FPDFPage_New(Of(document), index, width, height));
        public static void FPDFPageDelete(FpdfDocumentT document, int index) => Pdfium.FPDFPage_Delete(Of(document), index);
        public static int FPDF_MovePages(FpdfDocumentT document, ref int indices, uint length, int destination)
        {
            fixed (int* pages = &indices) return Pdfium.FPDF_MovePages(Of(document), pages, Pdfium.L(length), destination);
        }
        public static int FPDFPageGetRotation(FpdfPageT page) => Pdfium.FPDFPage_GetRotation(Of(page));
        public static void FPDFPageSetRotation(FpdfPageT page, int rotate) => Pdfium.FPDFPage_SetRotation(Of(page), rotate);
        public static void FPDFPageInsertObject(FpdfPageT page, FpdfPageobjectT obj) => Pdfium.FPDFPage_InsertObject(Of(page), Of(obj));
        public static int FPDFPageRemoveObject(FpdfPageT page, FpdfPageobjectT obj) => Pdfium.FPDFPage_RemoveObject(Of(page), Of(obj));
        public static void FPDFPageObjDestroy(FpdfPageobjectT obj) => Pdfium.FPDFPageObj_Destroy(Of(obj));
        public static int FPDFPageCountObjects(FpdfPageT page) => Pdfium.FPDFPage_CountObjects(Of(page));
        public static FpdfPageobjectT FPDFPageGetObject(FpdfPageT page, int index) => new(Pdfium.FPDFPage_GetObject(Of(page), index));
        public static int FPDFPageGenerateContent(FpdfPageT page) => Pdfium.FPDFPage_GenerateContent(Of(page));
        public static int FPDFPageObjGetType(FpdfPageobjectT obj) => Pdfium.FPDFPageObj_GetType(Of(obj));
        public static void FPDFPageObjTransform(FpdfPageobjectT obj, double a, double b, double c, double d, double e, double f)
            => Pdfium.FPDFPageObj_Transform(Of(obj), a, b, c, d, e, f);
        public static FpdfPageobjectT FPDFPageObjNewImageObj(FpdfDocumentT document) => new(Pdfium.FPDFPageObj_NewImageObj(Of(document)));
        public static int FPDFPageObjCountMarks(FpdfPageobjectT obj) => Pdfium.FPDFPageObj_CountMarks(Of(obj));
        public static FpdfPageobjectmarkT FPDFPageObjGetMark(FpdfPageobjectT obj, uint index) => new(Pdfium.FPDFPageObj_GetMark(Of(obj), Pdfium.L(index)));

        public static int FPDFPageObjMarkGetName(FpdfPageobjectmarkT mark, IntPtr buffer, uint length, ref uint needed)
        {
            CULong size = default;
            int result = Pdfium.FPDFPageObjMark_GetName(Of(mark), buffer, Pdfium.L(length), &size);
            needed = Pdfium.U(size);
            return result;
        }

        public static int FPDFPageObjMarkGetParamStringValue(FpdfPageobjectmarkT mark, string key, IntPtr buffer, uint length, ref uint needed)
        {
            CULong size = default;
            int result = Pdfium.FPDFPageObjMark_GetParamStringValue(Of(mark), key, buffer, Pdfium.L(length), &size);
            needed = Pdfium.U(size);
            return result;
        }

        public static int FPDFImageObjLoadJpegFileInline(FpdfPageT pages, int count, FpdfPageobjectT image, FPDF_FILEACCESS access)
        {
            IntPtr page = Of(pages);
            int result = Pdfium.FPDFImageObj_LoadJpegFileInline(page == IntPtr.Zero ? null : &page, count, Of(image), access.Pointer);
            GC.KeepAlive(access);
            return result;
        }

        public static int FPDFImageObjSetMatrix(FpdfPageobjectT image, double a, double b, double c, double d, double e, double f)
            => Pdfium.FPDFImageObj_SetMatrix(Of(image), a, b, c, d, e, f);
        public static FpdfPageobjectT FPDFPageObjCreateNewPath(float x, float y) => new(Pdfium.FPDFPageObj_CreateNewPath(x, y));
        public static FpdfPageobjectT FPDFPageObjCreateNewRect(float x, float y, float w, float h) => new(Pdfium.FPDFPageObj_CreateNewRect(x, y, w, h));

        public static int FPDFPageObjGetBounds(FpdfPageobjectT obj, ref float left, ref float bottom, ref float right, ref float top)
        {
            fixed (float* l = &left, b = &bottom, r = &right, t = &top) return Pdfium.FPDFPageObj_GetBounds(Of(obj), l, b, r, t);
        }

        public static int FPDFPageObjSetStrokeColor(FpdfPageobjectT obj, uint r, uint g, uint b, uint a) => Pdfium.FPDFPageObj_SetStrokeColor(Of(obj), r, g, b, a);
        public static int FPDFPageObjSetStrokeWidth(FpdfPageobjectT obj, float width) => Pdfium.FPDFPageObj_SetStrokeWidth(Of(obj), width);
        public static int FPDFPageObjSetFillColor(FpdfPageobjectT obj, uint r, uint g, uint b, uint a) => Pdfium.FPDFPageObj_SetFillColor(Of(obj), r, g, b, a);
        public static int FPDFPathLineTo(FpdfPageobjectT path, float x, float y) => Pdfium.FPDFPath_LineTo(Of(path), x, y);
        public static int FPDFPathSetDrawMode(FpdfPageobjectT path, int fillMode, int stroke) => Pdfium.FPDFPath_SetDrawMode(Of(path), fillMode, stroke);

        public static int FPDFTextSetText(FpdfPageobjectT text, ref ushort value)
        {
            fixed (ushort* chars = &value) return Pdfium.FPDFText_SetText(Of(text), chars);
        }

        public static FpdfFontT FPDFTextLoadFont(FpdfDocumentT document, byte* data, uint size, int type, int cid)
            => new(Pdfium.FPDFText_LoadFont(Of(document), data, size, type, cid));
        public static void FPDFFontClose(FpdfFontT font) => Pdfium.FPDFFont_Close(Of(font));
        public static FpdfPageobjectT FPDFPageObjCreateTextObj(FpdfDocumentT document, FpdfFontT font, float size)
            => new(Pdfium.FPDFPageObj_CreateTextObj(Of(document), Of(font), size));
        public static int FPDFTextObjSetTextRenderMode(FpdfPageobjectT text, FPDF_TEXT_RENDERMODE mode) => Pdfium.FPDFTextObj_SetTextRenderMode(Of(text), mode);
    }

    public static unsafe class fpdf_formfill
    {
        public static FpdfFormHandleT FPDFDOC_InitFormFillEnvironment(FpdfDocumentT document, FPDF_FORMFILLINFO info)
            => new(Pdfium.FPDFDOC_InitFormFillEnvironment(Of(document), info.Pointer));
        public static void FPDFDOC_ExitFormFillEnvironment(FpdfFormHandleT form) => Pdfium.FPDFDOC_ExitFormFillEnvironment(Of(form));
        public static void FORM_OnAfterLoadPage(FpdfPageT page, FpdfFormHandleT form) => Pdfium.FORM_OnAfterLoadPage(Of(page), Of(form));
        public static void FORM_OnBeforeClosePage(FpdfPageT page, FpdfFormHandleT form) => Pdfium.FORM_OnBeforeClosePage(Of(page), Of(form));
        public static int FORM_OnLButtonDown(FpdfFormHandleT form, FpdfPageT page, int modifier, double x, double y)
            => Pdfium.FORM_OnLButtonDown(Of(form), Of(page), modifier, x, y);
        public static int FORM_OnLButtonUp(FpdfFormHandleT form, FpdfPageT page, int modifier, double x, double y)
            => Pdfium.FORM_OnLButtonUp(Of(form), Of(page), modifier, x, y);

        public static void FORM_ReplaceSelection(FpdfFormHandleT form, FpdfPageT page, ref ushort text)
        {
            fixed (ushort* chars = &text) Pdfium.FORM_ReplaceSelection(Of(form), Of(page), chars);
        }

        public static int FORM_SelectAllText(FpdfFormHandleT form, FpdfPageT page) => Pdfium.FORM_SelectAllText(Of(form), Of(page));
        public static int FORM_SetFocusedAnnot(FpdfFormHandleT form, FpdfAnnotationT annot) => Pdfium.FORM_SetFocusedAnnot(Of(form), Of(annot));
        public static int FORM_ForceToKillFocus(FpdfFormHandleT form) => Pdfium.FORM_ForceToKillFocus(Of(form));
        public static void FPDF_FFLDraw(FpdfFormHandleT form, FpdfBitmapT bitmap, FpdfPageT page, int x, int y, int width, int height, int rotate, int flags)
            => Pdfium.FPDF_FFLDraw(Of(form), Of(bitmap), Of(page), x, y, width, height, rotate, flags);
    }

    public static unsafe class fpdf_ppo
    {
        public static int FPDF_ImportPagesByIndex(FpdfDocumentT dest, FpdfDocumentT source, ref int indices, uint length, int index)
        {
            fixed (int* pages = &indices) return Pdfium.FPDF_ImportPagesByIndex(Of(dest), Of(source), pages, Pdfium.L(length), index);
        }
    }

    public static class fpdf_save
    {
        public static int FPDF_SaveAsCopy(FpdfDocumentT document, FPDF_FILEWRITE_ writer, uint flags)
        {
            int result = Pdfium.FPDF_SaveAsCopy(Of(document), writer.Pointer, Pdfium.L(flags));
            GC.KeepAlive(writer);
            return result;
        }
    }

    public static unsafe class fpdf_signature
    {
        public static int FPDF_GetSignatureCount(FpdfDocumentT document) => Pdfium.FPDF_GetSignatureCount(Of(document));
        public static FpdfSignatureT FPDF_GetSignatureObject(FpdfDocumentT document, int index) => new(Pdfium.FPDF_GetSignatureObject(Of(document), index));
        public static uint FPDFSignatureObjGetContents(FpdfSignatureT signature, IntPtr buffer, uint length)
            => Pdfium.U(Pdfium.FPDFSignatureObj_GetContents(Of(signature), buffer, Pdfium.L(length)));

        public static uint FPDFSignatureObjGetByteRange(FpdfSignatureT signature, ref int buffer, uint length)
        {
            fixed (int* values = &buffer) return Pdfium.U(Pdfium.FPDFSignatureObj_GetByteRange(Of(signature), values, Pdfium.L(length)));
        }

        public static uint FPDFSignatureObjGetReason(FpdfSignatureT signature, IntPtr buffer, uint length)
            => Pdfium.U(Pdfium.FPDFSignatureObj_GetReason(Of(signature), buffer, Pdfium.L(length)));
        public static uint FPDFSignatureObjGetSubFilter(FpdfSignatureT signature, sbyte* buffer, uint length)
            => Pdfium.U(Pdfium.FPDFSignatureObj_GetSubFilter(Of(signature), buffer, Pdfium.L(length)));
        public static uint FPDFSignatureObjGetTime(FpdfSignatureT signature, sbyte* buffer, uint length)
            => Pdfium.U(Pdfium.FPDFSignatureObj_GetTime(Of(signature), buffer, Pdfium.L(length)));
    }
}
