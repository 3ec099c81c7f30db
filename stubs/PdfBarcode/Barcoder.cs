// Replaces the Barcoder package (not served): Code128Encoder.Encode gives the Code 128 modules (encoded by ZXing.Net),
// ImageRenderer draws them as bars into a JPEG/PNG/BMP/GIF image.
using System.Drawing;
using System.IO;
using System.Linq;
using ZXing.OneD;

namespace Barcoder
{
    public interface IBarcode
    {
        string Content { get; }
        /// <summary>The code's modules, left to right: true is a bar.</summary>
        bool[] Modules { get; }
    }
}

namespace Barcoder.Code128
{
    public static class Code128Encoder
    {
        private class Code128 : IBarcode
        {
            public string Content { get; set; }
            public bool[] Modules { get; set; }
        }

        /// <summary>
        /// This stub's Encode takes only the content, while the Barcoder package's
        /// Code128Encoder.Encode also has optional checksum and GS1 flags; ZXing's Code128Writer
        /// used here always appends the Code 128 check symbol.
        /// </summary>
        public static IBarcode Encode(string content) => new Code128 { Content = content, Modules = new Code128Writer().encode(content) };
    }
}

namespace Barcoder.Renderer.Image
{
    public enum ImageFormat { Bmp, Gif, Jpeg, Png }

    public class ImageRenderer
    {
        private readonly int pixelSize, barHeight;
        private readonly ImageFormat format;
        private readonly int jpegQuality;

        public ImageRenderer(int pixelSize, int barHeightFor1DBarcode, ImageFormat imageFormat, int jpegQuality)
        {
            this.pixelSize = pixelSize;
            barHeight = barHeightFor1DBarcode;
            format = imageFormat;
            this.jpegQuality = jpegQuality;
        }

        /// <summary>Draws the bars (pixelSize pixels per module, barHeight modules high) with a white margin around them.</summary>
        public void Render(IBarcode barcode, Stream outputStream)
        {
            var m = barcode.Modules;
            using (var bmp = new Bitmap((m.Length + 2) * pixelSize, (barHeight + 2) * pixelSize))
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                for (int i = 0; i < m.Length; i++)
                    if (m[i]) g.FillRectangle(Brushes.Black, (i + 1) * pixelSize, pixelSize, pixelSize, barHeight * pixelSize);
                if (format != ImageFormat.Jpeg) { bmp.Save(outputStream, Formato()); return; }
                var codec = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
                var p = new System.Drawing.Imaging.EncoderParameters(1);
                p.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)jpegQuality);
                bmp.Save(outputStream, codec, p);
            }
        }

        private System.Drawing.Imaging.ImageFormat Formato() =>
            format == ImageFormat.Png ? System.Drawing.Imaging.ImageFormat.Png : format == ImageFormat.Gif ? System.Drawing.Imaging.ImageFormat.Gif : System.Drawing.Imaging.ImageFormat.Bmp;
    }
}
