// Stand-in for PdfiumViewer (not served here): only PdfDocument.Load and CreatePrintDocument,
// which FiscalPrinter's App uses to print a PDF. Rendering is handed on to Docnet.Core (pdfium).
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;

namespace PdfiumViewer
{
    public class PdfDocument : IDisposable
    {
        // Pages are rendered at twice their size in points (144 dpi).
        private const double Scaling = 2;

        private readonly IDocReader _reader;

        private PdfDocument(IDocReader reader)
        {
            _reader = reader;
        }

        public static PdfDocument Load(string fileName)
        {
            return new PdfDocument(DocLib.Instance.GetDocReader(fileName, new PageDimensions(Scaling)));
        }

        /// <summary>
        /// Prints each page of the PDF, scaled to fit the printable page and keeping its aspect.
        /// </summary>
        public PrintDocument CreatePrintDocument()
        {
            var document = new PrintDocument();
            var pageIndex = 0;
            document.BeginPrint += (s, e) => pageIndex = 0;
            document.PrintPage += (s, e) =>
            {
                using (var page = _reader.GetPageReader(pageIndex))
                using (var bitmap = RenderPage(page))
                {
                    var bounds = e.PageBounds;
                    var scale = Math.Min(bounds.Width / (double)bitmap.Width, bounds.Height / (double)bitmap.Height);
                    e.Graphics.DrawImage(bitmap, new Rectangle(bounds.Left, bounds.Top, (int)(bitmap.Width * scale), (int)(bitmap.Height * scale)));
                }
                pageIndex++;
                e.HasMorePages = pageIndex < _reader.GetPageCount();
            };
            return document;
        }

        private static Bitmap RenderPage(IPageReader page)
        {
            int width = page.GetPageWidth(), height = page.GetPageHeight();
            var bgra = page.GetImage(RenderFlags.RenderAnnotations);
            var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (int y = 0; y < height; y++)
                    Marshal.Copy(bgra, y * width * 4, data.Scan0 + y * data.Stride, width * 4);
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
            // Transparent areas of the page are printed as white paper.
            var result = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(result))
            {
                g.Clear(Color.White);
                g.DrawImage(bitmap, 0, 0, width, height);
            }
            bitmap.Dispose();
            return result;
        }

        public void Dispose()
        {
            _reader.Dispose();
        }
    }
}
