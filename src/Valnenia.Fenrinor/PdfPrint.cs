/*
 * Turns a print choice into a list of page numbers, then prints those pages through the Windows
 * print dialog. Run starts a background STA thread and blocks the caller until that thread signals
 * it is done. The thread disables the owner window while the dialog and printing run, then
 * re-enables and refocuses it. Any exception from the thread is rethrown on the caller. Show
 * renders each page only when PrintPage asks for it, copying the tile's BGRA bytes into a bitmap
 * and drawing it at the top-left of the margins.
 */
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

        /// <summary>
        /// Walks From to To inclusive and keeps the pages whose parity is enabled, so From greater
        /// than To gives an empty list; for example From 1, To 5 with only Odd set yields 1, 3, 5.
        /// </summary>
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
            // Set by the print thread and read only after finished.Wait returns, so the event
            // orders the write before the read.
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
                            // Running in finally keeps the owner window usable even when the
                            // dialog or printing throws.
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
                // Windows Forms dialogs need a single-threaded apartment, so the state must be set
                // before Start.
                thread.SetApartmentState(System.Threading.ApartmentState.STA);
                thread.Start();
                finished.Wait();
                // ExceptionDispatchInfo rethrows on the calling thread while keeping the print
                // thread's stack trace.
                if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
            }
        }

        static void Show(string title, System.Collections.Generic.IReadOnlyList<int> pages, Func<int, Pdf.RenderedTile> renderPage, bool fitPage, IntPtr owner, Action<int, int> progress)
        {
            // Index into pages that persists across PrintPage calls and advances by one page per
            // call.
            var next = 0;
            using var document = new System.Drawing.Printing.PrintDocument();
            document.DocumentName = title;
            document.PrintPage += (_, args) =>
            {
                // With no pages left or no Graphics, the job ends without drawing.
                if (next >= pages.Count || args.Graphics is null) { args.HasMorePages = false; return; }
                progress?.Invoke(next + 1, pages.Count);
                var tile = renderPage(pages[next]);
                using var bitmap = new System.Drawing.Bitmap(tile.Width, tile.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                var data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, tile.Width, tile.Height), System.Drawing.Imaging.ImageLockMode.WriteOnly, bitmap.PixelFormat);
                // The byte count is the smaller of the tile array and the locked buffer (stride
                // times height), so the copy moves no more than either one holds.
                try { System.Runtime.InteropServices.Marshal.Copy(tile.Bgra, 0, data.Scan0, Math.Min(tile.Bgra.Length, Math.Abs(data.Stride) * tile.Height)); }
                finally { bitmap.UnlockBits(data); }
                var area = args.MarginBounds;
                // Fit mode takes the smaller axis ratio so the whole image stays inside the
                // margins with its aspect ratio kept; otherwise a 2550-pixel-wide tile at 300 dpi
                // scales by 1/3 to 850 hundredths, which is 8.5 inches.
                var scale = fitPage ? Math.Min((float)area.Width / bitmap.Width, (float)area.Height / bitmap.Height) : 100f / Dpi; // the page's units are hundredths of an inch
                var width = bitmap.Width * scale;
                var height = bitmap.Height * scale;
                args.Graphics.DrawImage(bitmap, area.Left, area.Top, width, height);
                // After the last page, next equals Count, so HasMorePages becomes false.
                args.HasMorePages = ++next < pages.Count;
            };
            using var dialog = new System.Windows.Forms.PrintDialog();
            dialog.Document = document;
            dialog.UseEXDialog = true;
            // The page range option is turned off because the pages to print are passed in already
            // chosen.
            dialog.AllowSomePages = false;
            // Printing starts only when the dialog returns OK; a cancel returns without printing.
            if ((owner == IntPtr.Zero ? dialog.ShowDialog() : dialog.ShowDialog(new HwndOwner(owner))) == System.Windows.Forms.DialogResult.OK) document.Print();
        }

        static bool Wanted(int page, PrintChoice choice)
        {
            // A page is odd when page % 2 is 1. Each parity is kept only if the choice enables it,
            // so with both flags off no page is wanted.
            var odd = page % 2 == 1;
            if (odd && !choice.Odd) return false;
            if (!odd && !choice.Even) return false;
            return true;
        }

        /// <summary>
        /// Wraps a raw window handle so ShowDialog can take it as the dialog's owner.
        /// </summary>
        sealed class HwndOwner(IntPtr handle) : System.Windows.Forms.IWin32Window
        {
            public IntPtr Handle { get; } = handle;
        }
    }
}
