// Stand-in for the PDFiumCore NuGet package (not served here): the handle classes, structs,
// enums and delegates that the engine (Valnenia.Fenrinor.Pdf) uses, written from the engine's
// calls and pdfium's public C headers. The functions are in Functions.cs.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using PDFiumCore.Delegates;

namespace PDFiumCore.Delegates
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate int Func_int___IntPtr_uint_bytePtr_uint(IntPtr param, uint position, byte* buffer, uint size);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int Func_int___IntPtr_IntPtr_uint(IntPtr self, IntPtr data, uint size);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void Action___IntPtr(IntPtr self);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void Action___IntPtr_IntPtr_double_double_double_double(IntPtr self, IntPtr page, double left, double top, double right, double bottom);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void Action___IntPtr_int(IntPtr self, int value);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int Func_int___IntPtr_int_IntPtr(IntPtr self, int elapse, IntPtr callback);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate IntPtr Func_IntPtr___IntPtr_IntPtr_int(IntPtr self, IntPtr document, int pageIndex);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate IntPtr Func_IntPtr___IntPtr_IntPtr(IntPtr self, IntPtr document);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int Func_int___IntPtr_IntPtr(IntPtr self, IntPtr page);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate void Action___IntPtr_ushortPtr_uint_int(IntPtr self, ushort* value, uint length, int isFocus);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate void Action___IntPtr_int_int_floatPtr_int(IntPtr self, int pageIndex, int zoomMode, float* positions, int count);
}

namespace PDFiumCore
{
    /// <summary>A pdfium handle: the native pointer, zero when there is none.</summary>
    public abstract class FpdfHandle
    {
        protected FpdfHandle(IntPtr native) => __Instance = native;

        public IntPtr __Instance { get; }

        internal static IntPtr Of(FpdfHandle handle) => handle?.__Instance ?? IntPtr.Zero;
    }

    public sealed class FpdfDocumentT : FpdfHandle { internal FpdfDocumentT(IntPtr native, bool skipVTables = false) : base(native) { } }
    public sealed class FpdfPageT : FpdfHandle { internal FpdfPageT(IntPtr native, bool skipVTables = false) : base(native) { } }
    public sealed class FpdfTextpageT : FpdfHandle { internal FpdfTextpageT(IntPtr native, bool skipVTables = false) : base(native) { } }
    public sealed class FpdfBitmapT : FpdfHandle { internal FpdfBitmapT(IntPtr native, bool skipVTables = false) : base(native) { } }
    public sealed class FpdfFormHandleT : FpdfHandle { internal FpdfFormHandleT(IntPtr native, bool skipVTables = false) : base(native) { } }
    public sealed class FpdfAnnotationT : FpdfHandle { internal FpdfAnnotationT(IntPtr native, bool skipVTables = false) : base(native) { } }
    public sealed class FpdfBookmarkT : FpdfHandle { internal FpdfBookmarkT(IntPtr native, bool skipVTables = false) : base(native) { } }
    public sealed class FpdfDestT : FpdfHandle { internal FpdfDestT(IntPtr native, bool skipVTables = false) : base(native) { } }
    public sealed class FpdfActionT : FpdfHandle { internal FpdfActionT(IntPtr native, bool skipVTables = false) : base(native) { } }
    public sealed class FpdfLinkT : FpdfHandle { internal FpdfLinkT(IntPtr native, bool skipVTables = false) : base(native) { } }
    public sealed class FpdfAttachmentT : FpdfHandle { internal FpdfAttachmentT(IntPtr native, bool skipVTables = false) : base(native) { } }
    public sealed class FpdfFontT : FpdfHandle { internal FpdfFontT(IntPtr native, bool skipVTables = false) : base(native) { } }
    public sealed class FpdfPageobjectT : FpdfHandle { internal FpdfPageobjectT(IntPtr native, bool skipVTables = false) : base(native) { } }
    public sealed class FpdfPageobjectmarkT : FpdfHandle { internal FpdfPageobjectmarkT(IntPtr native, bool skipVTables = false) : base(native) { } }
    public sealed class FpdfSignatureT : FpdfHandle { internal FpdfSignatureT(IntPtr native, bool skipVTables = false) : base(native) { } }
    public sealed class FpdfSchhandleT : FpdfHandle { internal FpdfSchhandleT(IntPtr native, bool skipVTables = false) : base(native) { } }

    public enum FPDFANNOT_COLORTYPE
    {
        FPDFANNOT_COLORTYPE_Color = 0,
        FPDFANNOT_COLORTYPE_InteriorColor = 1,
    }

    public enum FPDF_TEXT_RENDERMODE
    {
        FPDF_TEXTRENDERMODE_UNKNOWN = -1,
        FPDF_TEXTRENDERMODE_FILL = 0,
        FPDF_TEXTRENDERMODE_STROKE = 1,
        FPDF_TEXTRENDERMODE_FILL_STROKE = 2,
        FPDF_TEXTRENDERMODE_INVISIBLE = 3,
        FPDF_TEXTRENDERMODE_FILL_CLIP = 4,
        FPDF_TEXTRENDERMODE_STROKE_CLIP = 5,
        FPDF_TEXTRENDERMODE_FILL_STROKE_CLIP = 6,
        FPDF_TEXTRENDERMODE_CLIP = 7,
    }

    /// <summary>FS_RECTF in pdfium's field order (left, top, right, bottom); pdfium may write into it.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public sealed class FS_RECTF_
    {
        public float Left;
        public float Top;
        public float Right;
        public float Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    public sealed class FS_QUADPOINTSF
    {
        public float X1, Y1, X2, Y2, X3, Y3, X4, Y4;
    }

    /// <summary>Native memory that pdfium reads, with the delegates it calls, for as long as this object lives.</summary>
    public abstract unsafe class NativeBlock
    {
        private readonly List<Delegate> _callbacks = new();

        protected NativeBlock(int size) => Pointer = (IntPtr)NativeMemory.AllocZeroed((nuint)size);

        ~NativeBlock() => NativeMemory.Free((void*)Pointer);

        internal IntPtr Pointer { get; }

        protected IntPtr Keep(Delegate callback)
        {
            if (callback is null) return IntPtr.Zero;
            _callbacks.Add(callback);
            return Marshal.GetFunctionPointerForDelegate(callback);
        }
    }

    /// <summary>FPDF_FILEACCESS: pdfium reads the document through MGetBlock until the document closes.</summary>
    public sealed unsafe class FPDF_FILEACCESS : NativeBlock
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct Native { public CULong FileLen; public IntPtr GetBlock; public IntPtr Param; }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int GetBlock(IntPtr param, CULong position, byte* buffer, CULong size);

        private Func_int___IntPtr_uint_bytePtr_uint _getBlock;

        public FPDF_FILEACCESS() : base(sizeof(Native)) { }

        private Native* Data => (Native*)Pointer;

        public uint MFileLen { get => (uint)Data->FileLen.Value; set => Data->FileLen = new CULong(value); }

        public IntPtr MParam { get => Data->Param; set => Data->Param = value; }

        public Func_int___IntPtr_uint_bytePtr_uint MGetBlock
        {
            get => _getBlock;
            set
            {
                _getBlock = value;
                Data->GetBlock = value is null ? IntPtr.Zero : Keep(new GetBlock((param, position, buffer, size) =>
                    value(param, (uint)position.Value, buffer, (uint)size.Value)));
            }
        }
    }

    /// <summary>FPDF_FILEWRITE: pdfium hands each block of a saved file to WriteBlock.</summary>
    public sealed unsafe class FPDF_FILEWRITE_ : NativeBlock
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct Native { public int Version; public IntPtr WriteBlock; }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int Write(IntPtr self, IntPtr data, CULong size);

        private Func_int___IntPtr_IntPtr_uint _writeBlock;

        public FPDF_FILEWRITE_() : base(sizeof(Native)) { }

        private Native* Data => (Native*)Pointer;

        public int Version { get => Data->Version; set => Data->Version = value; }

        public Func_int___IntPtr_IntPtr_uint WriteBlock
        {
            get => _writeBlock;
            set
            {
                _writeBlock = value;
                Data->WriteBlock = value is null ? IntPtr.Zero : Keep(new Write((self, data, size) =>
                    value(self, data, (uint)size.Value)));
            }
        }
    }

    /// <summary>FPDF_FORMFILLINFO up to xfa_disabled: pdfium keeps it until the form environment exits.</summary>
    public sealed unsafe class FPDF_FORMFILLINFO : NativeBlock
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct Native
        {
            public int Version;
            public IntPtr Release, Invalidate, OutputSelectedRect, SetCursor, SetTimer, KillTimer, GetLocalTime, OnChange,
                GetPage, GetCurrentPage, GetRotation, ExecuteNamedAction, SetTextFieldFocus, DoURIAction, DoGoToAction, JsPlatform;
            public int XfaDisabled;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void TextFieldFocus(IntPtr self, ushort* value, CULong length, int isFocus);

        private Action___IntPtr _release;
        private Action___IntPtr_IntPtr_double_double_double_double _invalidate, _outputSelectedRect;
        private Action___IntPtr_int _setCursor, _killTimer;
        private Func_int___IntPtr_int_IntPtr _setTimer;
        private Action___IntPtr _onChange;
        private Func_IntPtr___IntPtr_IntPtr_int _getPage;
        private Func_IntPtr___IntPtr_IntPtr _getCurrentPage;
        private Func_int___IntPtr_IntPtr _getRotation;
        private Action___IntPtr_ushortPtr_uint_int _setTextFieldFocus;
        private Action___IntPtr_int_int_floatPtr_int _doGoToAction;

        public FPDF_FORMFILLINFO() : base(sizeof(Native)) { }

        private Native* Data => (Native*)Pointer;

        public int Version { get => Data->Version; set => Data->Version = value; }
        public int XfaDisabled { get => Data->XfaDisabled; set => Data->XfaDisabled = value; }

        public Action___IntPtr Release { get => _release; set => Data->Release = Keep(_release = value); }
        public Action___IntPtr_IntPtr_double_double_double_double FFI_Invalidate { get => _invalidate; set => Data->Invalidate = Keep(_invalidate = value); }
        public Action___IntPtr_IntPtr_double_double_double_double FFI_OutputSelectedRect { get => _outputSelectedRect; set => Data->OutputSelectedRect = Keep(_outputSelectedRect = value); }
        public Action___IntPtr_int FFI_SetCursor { get => _setCursor; set => Data->SetCursor = Keep(_setCursor = value); }
        public Func_int___IntPtr_int_IntPtr FFI_SetTimer { get => _setTimer; set => Data->SetTimer = Keep(_setTimer = value); }
        public Action___IntPtr_int FFI_KillTimer { get => _killTimer; set => Data->KillTimer = Keep(_killTimer = value); }
        public Action___IntPtr FFI_OnChange { get => _onChange; set => Data->OnChange = Keep(_onChange = value); }
        public Func_IntPtr___IntPtr_IntPtr_int FFI_GetPage { get => _getPage; set => Data->GetPage = Keep(_getPage = value); }
        public Func_IntPtr___IntPtr_IntPtr FFI_GetCurrentPage { get => _getCurrentPage; set => Data->GetCurrentPage = Keep(_getCurrentPage = value); }
        public Func_int___IntPtr_IntPtr FFI_GetRotation { get => _getRotation; set => Data->GetRotation = Keep(_getRotation = value); }
        public Action___IntPtr_int_int_floatPtr_int FFI_DoGoToAction { get => _doGoToAction; set => Data->DoGoToAction = Keep(_doGoToAction = value); }

        public Action___IntPtr_ushortPtr_uint_int FFI_SetTextFieldFocus
        {
            get => _setTextFieldFocus;
            set
            {
                _setTextFieldFocus = value;
                Data->SetTextFieldFocus = value is null ? IntPtr.Zero : Keep(new TextFieldFocus((self, text, length, focus) =>
                    value(self, text, (uint)length.Value, focus)));
            }
        }
    }
}
