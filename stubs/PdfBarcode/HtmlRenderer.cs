// Replaces the HtmlRenderer.PdfSharp package (not served): PdfGenerator.GeneratePdf lays the HTML's text out plainly
// (one paragraph per block element, lines wrapped to the page) on PDFsharp pages; it is not an HTML renderer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace TheArtOfDev.HtmlRenderer.PdfSharp
{
    public static class PdfGenerator
    {
        public static PdfDocument GeneratePdf(string html, PageSize pageSize, int margin)
        {
            if (GlobalFontSettings.FontResolver == null && Environment.OSVersion.Platform != PlatformID.Win32NT)
                GlobalFontSettings.FontResolver = new SystemFontResolver();
            var doc = new PdfDocument();
            // Every line is drawn in one fixed font at size 10 with a 14-point line step. The
            // HTML's CSS, tables and images are not applied, unlike the HtmlRenderer library,
            // which lays out styles and boxes.
            var font = new XFont("Arial", 10);
            XGraphics g = null;
            PdfPage page = null;
            double y = 0;
            foreach (var line in Lines(html))
            {
                if (g == null || y + 14 > page.Height.Point - margin)
                {
                    g?.Dispose();
                    page = doc.AddPage();
                    page.Size = pageSize;
                    g = XGraphics.FromPdfPage(page);
                    y = margin;
                }
                foreach (var part in Wrap(g, font, line, page.Width.Point - 2 * margin))
                {
                    g.DrawString(part, font, XBrushes.Black, new XRect(margin, y, page.Width.Point - 2 * margin, 14), XStringFormats.TopLeft);
                    y += 14;
                }
            }
            if (doc.PageCount == 0) doc.AddPage().Size = pageSize;
            g?.Dispose();
            return doc;
        }

        private static IEnumerable<string> Lines(string html)
        {
            var text = Regex.Replace(html ?? "", @"<(script|style|head)[\s\S]*?</\1>", "", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<br\s*/?>|</(p|div|h\d|li|tr|table|title)>", "\n", RegexOptions.IgnoreCase);
            text = WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(text, "<[^>]*>", ""), @"[ \t\r]+", " "));
            return text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0);
        }

        private static IEnumerable<string> Wrap(XGraphics g, XFont font, string line, double width)
        {
            var current = "";
            foreach (var word in line.Split(' '))
            {
                var next = current.Length == 0 ? word : current + " " + word;
                if (current.Length > 0 && g.MeasureString(next, font).Width > width) { yield return current; current = word; }
                else current = next;
            }
            yield return current;
        }

        /// <summary>Outside Windows PDFsharp finds no fonts by itself: one TrueType font of the system serves them all.</summary>
        private class SystemFontResolver : IFontResolver
        {
            private static readonly Lazy<byte[]> font = new Lazy<byte[]>(() =>
            {
                var files = new[] { "/usr/share/fonts", "/usr/local/share/fonts", "/Library/Fonts" }.Where(Directory.Exists)
                    .SelectMany(d => Directory.GetFiles(d, "*.ttf", SearchOption.AllDirectories)).ToList();
                var file = files.FirstOrDefault(f => Path.GetFileName(f) == "DejaVuSans.ttf") ?? files.FirstOrDefault()
                    ?? throw new FileNotFoundException("No TrueType font found for the PDF");
                return File.ReadAllBytes(file);
            });

            /// <summary>
            /// Every family, bold and italic request resolves to the same single face, so bold or
            /// italic text looks like regular text here.
            /// </summary>
            public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) => new FontResolverInfo("system");

            public byte[] GetFont(string faceName) => font.Value;
        }
    }
}
