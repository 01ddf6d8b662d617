// Part of the stand-in for the Crystal Reports runtime's export (ExportToDisk): writes a drawn
// report as a one-page PDF file, its text in Courier and its pictures as JPEG images.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text;

namespace CrystalDecisions.CrystalReports.Engine
{
    internal static class Pdf
    {
        private const float Margin = 36, LineHeight = 10, PageWidth = 595, PointsPerPixel = 0.75f;
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        /// <summary>
        /// Puts the whole report on a single page whose height grows with its content, whereas the
        /// Crystal Reports PDF export spreads a long report over pages of fixed size.
        /// </summary>
        internal static byte[] Write(List<object> drawing)
        {
            List<byte[]> jpegs = new List<byte[]>();
            List<SizeF> pixels = new List<SizeF>(), points = new List<SizeF>();
            float pageHeight = 2 * Margin;
            foreach (object item in drawing)
            {
                byte[] bytes = item as byte[];
                if (bytes == null)
                {
                    pageHeight += LineHeight;
                    continue;
                }
                using (Image image = Image.FromStream(new MemoryStream(bytes)))
                using (Bitmap onWhite = new Bitmap(image.Width, image.Height))
                using (MemoryStream jpeg = new MemoryStream())
                {
                    using (Graphics graphics = Graphics.FromImage(onWhite))
                    {
                        graphics.Clear(Color.White);
                        graphics.DrawImage(image, 0, 0, image.Width, image.Height);
                    }
                    onWhite.Save(jpeg, ImageFormat.Jpeg);
                    jpegs.Add(jpeg.ToArray());
                    float scale = Math.Min(PointsPerPixel, (PageWidth - 2 * Margin) / image.Width);
                    pixels.Add(new SizeF(image.Width, image.Height));
                    points.Add(new SizeF(image.Width * scale, image.Height * scale));
                    pageHeight += image.Height * scale + LineHeight;
                }
            }

            StringBuilder content = new StringBuilder();
            float y = pageHeight - Margin;
            int picture = 0;
            foreach (object item in drawing)
            {
                string text = item as string;
                if (text != null)
                {
                    y -= LineHeight;
                    content.Append(Format("BT /F1 8 Tf {0} {1} Td (", Margin, y + 2));
                    content.Append(text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)"));
                    content.Append(") Tj ET\n");
                    continue;
                }
                y -= points[picture].Height + LineHeight / 2;
                content.Append(Format("q {0} 0 0 {1} {2} {3} cm /Im{4} Do Q\n", points[picture].Width, points[picture].Height, Margin, y, picture));
                y -= LineHeight / 2;
                picture++;
            }

            MemoryStream pdf = new MemoryStream();
            List<long> offsets = new List<long>();
            StringBuilder images = new StringBuilder();
            for (int i = 0; i < jpegs.Count; i++)
            {
                images.Append(Format("/Im{0} {1} 0 R ", i, 6 + i));
            }
            Put(pdf, "%PDF-1.4\n");
            AddObject(pdf, offsets, "<< /Type /Catalog /Pages 2 0 R >>");
            AddObject(pdf, offsets, "<< /Type /Pages /Kids [3 0 R] /Count 1 >>");
            AddObject(pdf, offsets, Format("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0} {1}] /Resources << /Font << /F1 4 0 R >> /XObject << {2}>> >> /Contents 5 0 R >>", PageWidth, pageHeight, images));
            AddObject(pdf, offsets, "<< /Type /Font /Subtype /Type1 /BaseFont /Courier /Encoding /WinAnsiEncoding >>");
            AddStream(pdf, offsets, "", Latin1.GetBytes(content.ToString()));
            for (int i = 0; i < jpegs.Count; i++)
            {
                AddStream(pdf, offsets, Format("/Type /XObject /Subtype /Image /Width {0} /Height {1} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode ", pixels[i].Width, pixels[i].Height), jpegs[i]);
            }
            long xref = pdf.Length;
            Put(pdf, Format("xref\n0 {0}\n0000000000 65535 f \n", offsets.Count + 1));
            foreach (long offset in offsets)
            {
                Put(pdf, offset.ToString("0000000000") + " 00000 n \n");
            }
            Put(pdf, Format("trailer\n<< /Size {0} /Root 1 0 R >>\nstartxref\n{1}\n%%EOF\n", offsets.Count + 1, xref));
            return pdf.ToArray();
        }

        private static void AddObject(MemoryStream pdf, List<long> offsets, string body)
        {
            offsets.Add(pdf.Length);
            Put(pdf, Format("{0} 0 obj\n{1}\nendobj\n", offsets.Count, body));
        }

        private static void AddStream(MemoryStream pdf, List<long> offsets, string entries, byte[] data)
        {
            offsets.Add(pdf.Length);
            Put(pdf, Format("{0} 0 obj\n<< {1}/Length {2} >>\nstream\n", offsets.Count, entries, data.Length));
            pdf.Write(data, 0, data.Length);
            Put(pdf, "\nendstream\nendobj\n");
        }

        private static void Put(MemoryStream pdf, string text)
        {
            byte[] bytes = Latin1.GetBytes(text);
            pdf.Write(bytes, 0, bytes.Length);
        }

        private static string Format(string format, params object[] values)
        {
            return string.Format(CultureInfo.InvariantCulture, format, values);
        }
    }
}
