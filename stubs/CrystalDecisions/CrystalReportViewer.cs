// Stand-in for the Crystal Reports runtime's viewer (CrystalDecisions.Windows.Forms): a control
// that draws its report when it paints, below a strip left free for the form's own buttons, and
// scrolls when the report is longer than the window.
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using CrystalDecisions.CrystalReports.Engine;

namespace CrystalDecisions.Windows.Forms
{
    public class CrystalReportViewer : UserControl
    {
        private const int Strip = 28, Gap = 8;
        private object reportSource;

        public CrystalReportViewer()
        {
            AutoScroll = true;
            BackColor = Color.White;
            DoubleBuffered = true;
            Font = new Font(FontFamily.GenericMonospace, 9);
        }

        public int ActiveViewIndex { get; set; }

        /// <summary>
        /// Kept but never applied in this stub, so the drawn report is not filtered by it, unlike
        /// the Crystal Reports viewer, which uses it as the record selection formula.
        /// </summary>
        public string SelectionFormula { get; set; }

        public string ViewTimeSelectionFormula { get; set; }

        public object ReportSource
        {
            get { return reportSource; }
            set
            {
                reportSource = value;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            ReportDocument report = reportSource as ReportDocument;
            if (report == null) return;
            e.Graphics.TranslateTransform(AutoScrollPosition.X, AutoScrollPosition.Y);
            int y = Strip, width = 0;
            foreach (object item in report.Draw())
            {
                byte[] bytes = item as byte[];
                if (bytes != null)
                {
                    using (Image image = Image.FromStream(new MemoryStream(bytes)))
                    {
                        e.Graphics.DrawImage(image, Gap, y, image.Width, image.Height);
                        y += image.Height + Gap;
                        width = Math.Max(width, image.Width);
                    }
                    continue;
                }
                e.Graphics.DrawString((string)item, Font, Brushes.Black, Gap, y);
                y += Font.Height;
                width = Math.Max(width, (int)e.Graphics.MeasureString((string)item, Font).Width);
            }
            AutoScrollMinSize = new Size(width + 2 * Gap, y + Gap);
        }
    }
}
