using System.Drawing.Printing;
using PDFtoImage;

namespace ImobiControl.Desktop;

internal static class PdfPrinter {
    // Prints on the default printer with no dialog: every page when page is 0, else only that page.
    public static async Task Print(Form owner, string title, byte[] pdf, int page) {
        owner.UseWaitCursor = true;
        try {
            await Task.Run(() => {
                int count = Conversion.GetPageCount(pdf);
                if (page < 0 || page > count) throw new InvalidDataException($"O documento não tem a página {page}; ele tem {count} página(s).");
                int next = page == 0 ? 1 : page, last = page == 0 ? count : page;
                using PrintDocument document = new() { DocumentName = title, PrintController = new StandardPrintController() };
                document.PrintPage += (_, e) => {
                    using MemoryStream png = new();
                    Conversion.SavePng(png, pdf, next - 1);
                    png.Position = 0;
                    using Bitmap image = new(png);
                    // Fits the page to the printable area, keeping its proportions. Graphics starts
                    // at the printer's hard margins.
                    RectangleF area = e.PageSettings.PrintableArea;
                    // Mono reports an empty printable area, so the whole page stands in for it.
                    if (area.Width <= 0 || area.Height <= 0) area = e.PageBounds;
                    float scale = Math.Min(area.Width / image.Width, area.Height / image.Height);
                    float width = image.Width * scale, height = image.Height * scale;
                    e.Graphics!.DrawImage(image, area.X - e.PageSettings.HardMarginX + (area.Width - width) / 2, area.Y - e.PageSettings.HardMarginY + (area.Height - height) / 2, width, height);
                    e.HasMorePages = ++next <= last;
                };
                document.Print();
            });
        } finally {
            owner.UseWaitCursor = false;
        }
    }
}
