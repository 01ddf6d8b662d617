/*
 * Drives FormDANFE through openDanfe, its PDF button and carregaImagem, then checks what the
 * form's single viewer holds: the ReportDocument whose Draw() list mixes text lines and picture
 * bytes in drawing order. Helpers find the viewer and the button among the form's controls, write
 * edited copies of nfe.xml to temp files and make a small PNG logo. Save dialogs and message boxes
 * block the action that opens them, so each is answered by a WinForms timer started beforehand,
 * which ticks inside the modal loop and acts on the first new modal form. Parallel runs are turned
 * off for the assembly, so only one test's windows are in Application.OpenForms when a timer looks
 * for that form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Windows.Forms;
using Xunit;
using ZXing;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Nfe.Tests
{
    public class FormDANFETests
    {
        /// <summary>
        /// The access key nfe.xml is expected to carry; the first test finds it in the chNFe line
        /// and as the barcode's text, and the letter-key test swaps its first character for A.
        /// </summary>
        private const string Key = "35261211222333000181550010000012341123456784";

        [Fact]
        public void OpenDanfeShowsTheInvoiceWithBarcodeLogoDuplicatesAndStatus()
        {
            string logo = NewLogo();
            FormDANFE form = new FormDANFE();
            // The third argument comes back as the last text line, here "DocIdStatus: 7".
            form.openDanfe("nfe.xml", logo, 7);

            List<object> drawing = Report(form).Draw();
            // Lines are joined with newlines so a single Contains can also span adjacent lines, as
            // the infProt check below does.
            string text = string.Join("\n", drawing.OfType<string>());
            Assert.Contains("cProd: PAR-001", text);
            Assert.Contains("CST: 101   orig: 0", text);
            Assert.Contains("vIPI: 2.50   pIPI: 5.00", text);
            Assert.Contains("vICMS: 8.62   vIPI: 0.00   pIPI: 0.00", text);
            Assert.Contains("chNFe: " + Key, text);
            Assert.Contains("nDup: 002   dVenc: 2027-02-08   vDup: 62.15", text);
            Assert.Contains("xNome: Transportes Rapidos Ltda", text);
            Assert.EndsWith("DocIdStatus: 7", text);

            // With a logo and a protocol there are exactly two pictures: the barcode first, then
            // the logo.
            byte[][] pictures = drawing.OfType<byte[]>().ToArray();
            Assert.Equal(2, pictures.Length);
            using (Bitmap barcode = new Bitmap(new MemoryStream(pictures[0])))
            {
                // ZXing reads the drawn picture back, so the barcode must be Code 128 and encode
                // the whole key.
                Result read = new BarcodeReader().Decode(barcode);
                Assert.Equal(BarcodeFormat.CODE_128, read.BarcodeFormat);
                Assert.Equal(Key, read.Text);
            }
            // The logo file's bytes reach the drawing unchanged.
            Assert.Equal(File.ReadAllBytes(logo), pictures[1]);
        }

        [Fact]
        public void CsosnIsPaddedToThreeDigits()
        {
            FormDANFE form = new FormDANFE();
            // Turning CSOSN 101 into 1 must show "CST: 001": the CSOSN goes under the CST label,
            // left-padded with zeros to three digits.
            form.openDanfe(Sample("<CSOSN>101</CSOSN>", "<CSOSN>1</CSOSN>"), "", 0);

            Assert.Contains("CST: 001   orig: 0", string.Join("\n", Report(form).Draw().OfType<string>()));
        }

        [Fact]
        public void AnIssqnTotalWithoutPisOrCofinsStillGetsThoseFields()
        {
            FormDANFE form = new FormDANFE();
            form.openDanfe(Sample("</ICMSTot>", "</ICMSTot><ISSQNtot><vServ>40.00</vServ></ISSQNtot>"), "", 0);

            // In this regex "." does not match a newline, so vServ, vPIS and vCOFINS must all sit
            // on the one line after the [ISSQNtot] header, even though the added block has only
            // vServ.
            Assert.Matches(@"\[ISSQNtot\]\nvServ: 40.00 .*vPIS: .*vCOFINS: ", string.Join("\n", Report(form).Draw().OfType<string>()));
        }

        [Fact]
        public void WithoutLogoOrProtocolThePhotoIsSuppressedAndNoBarcodeIsDrawn()
        {
            string xml = File.ReadAllText("nfe.xml");
            string path = Path.GetTempFileName();
            // Everything from protNFe onward is cut, and nfeProc is closed again after NFe so the
            // file stays well-formed XML.
            File.WriteAllText(path, xml.Remove(xml.IndexOf("<protNFe")).Replace("</NFe>", "</NFe></nfeProc>"));
            FormDANFE form = new FormDANFE();
            form.openDanfe(path, "", 0);

            ReportDocument report = Report(form);
            Assert.True(report.ReportDefinition.ReportObjects["Photo1"].ObjectFormat.EnableSuppress);
            List<object> drawing = report.Draw();
            // No picture at all: the empty logo path drops the logo, and without a protocol no
            // barcode is drawn either.
            Assert.Empty(drawing.OfType<byte[]>());
            // The [infProt] header is followed directly by the next section's header, so the
            // section has no lines.
            Assert.Contains("[infProt]\n[DetalheProdNFe]", string.Join("\n", drawing.OfType<string>()));
        }

        [Fact]
        public void AnEmptyPathKeepsTheReportShown()
        {
            FormDANFE form = new FormDANFE();
            form.openDanfe("nfe.xml", "", 0);
            object shown = Viewer(form).ReportSource;

            form.openDanfe("", "", 0);

            // Same compares references: an empty path must leave the very object shown before.
            Assert.Same(shown, Viewer(form).ReportSource);
        }

        [Fact]
        public void AFileThatIsNotAnNfeOrAKeyWithALetterShowsTheError()
        {
            string notNfe = Path.GetTempFileName();
            File.WriteAllText(notNfe, "<pedido><numero>1</numero></pedido>");
            string letterKey = Sample("<chNFe>" + Key, "<chNFe>A" + Key.Substring(1));

            foreach (string xml in new[] { notNfe, letterKey })
            {
                FormDANFE form = new FormDANFE();
                string message = MessageShownBy(() => form.openDanfe(xml, "", 0));
                Assert.StartsWith("Erro ao abrir a DANFE. Detalhes: ", message);
            }
        }

        [Fact]
        public void ThePdfButtonSavesTheShownReportAndCancelWritesNothing()
        {
            FormDANFE form = new FormDANFE();
            // The form is shown so its button is visible, since PerformClick raises Click only on
            // a control that can be selected.
            form.Show();
            form.openDanfe("nfe.xml", "", 3);
            string pdf = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");

            // The timer starts before the click because the click blocks in the save dialog until
            // the timer answers it; leaving the using block disposes the timer.
            using (WhenModal(dialog => Answer(dialog, pdf, "Save")))
            {
                PdfButton(form).PerformClick();
            }
            // Latin-1 maps each byte to one character, so the report's lines can be found as the
            // literal "(...) Tj" strings of the uncompressed content stream.
            string written = Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(pdf));
            Assert.StartsWith("%PDF-", written);
            Assert.Contains("(CNPJ: 44555666000199   xNome: Construtora Modelo SA", written);
            Assert.Contains("(DocIdStatus: 3) Tj", written);

            string cancelled = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
            using (WhenModal(dialog => Answer(dialog, cancelled, "Cancel")))
            {
                PdfButton(form).PerformClick();
            }
            Assert.False(File.Exists(cancelled));
            form.Close();
        }

        [Fact]
        public void ThePdfButtonWithNoReportShowsTheError()
        {
            FormDANFE form = new FormDANFE();
            form.Show();
            string pdf = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");

            string message;
            using (WhenModal(dialog => Answer(dialog, pdf, "Save")))
            {
                // Two timers are live here: the save dialog is answered with Save, and the error
                // box that follows is read and closed.
                message = MessageShownBy(() => PdfButton(form).PerformClick());
            }
            Assert.Contains("NullReferenceException", message);
            Assert.False(File.Exists(pdf));
            form.Close();
        }

        [Fact]
        public void CarregaImagemReadsTheFileOrGivesNull()
        {
            string logo = NewLogo();
            FormDANFE form = new FormDANFE();

            Assert.Equal(File.ReadAllBytes(logo), form.carregaImagem(logo));
            // A missing file gives null rather than an exception.
            Assert.Null(form.carregaImagem(logo + ".missing"));
            // With the file read-only and already open for shared reading, carregaImagem can only
            // succeed by opening it for reading alone and letting other readers share it.
            File.SetAttributes(logo, FileAttributes.ReadOnly);
            using (new FileStream(logo, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Assert.Equal(File.ReadAllBytes(logo), form.carregaImagem(logo));
            }
        }

        private static CrystalReportViewer Viewer(FormDANFE form)
        {
            // Single throws unless the form holds exactly one viewer among its top-level controls.
            return form.Controls.OfType<CrystalReportViewer>().Single();
        }

        private static ReportDocument Report(FormDANFE form)
        {
            return (ReportDocument)Viewer(form).ReportSource;
        }

        private static Button PdfButton(FormDANFE form)
        {
            // The form's only top-level Button is taken as the PDF button.
            return form.Controls.OfType<Button>().Single();
        }

        private static string Sample(string from, string to)
        {
            string path = Path.GetTempFileName();
            // Replace changes every occurrence of from, and the edited copy goes to a new temp
            // file whose path is returned.
            File.WriteAllText(path, File.ReadAllText("nfe.xml").Replace(from, to));
            return path;
        }

        private static string NewLogo()
        {
            string path = Path.GetTempFileName();
            using (Bitmap logo = new Bitmap(40, 20))
            {
                // Sets one red pixel on an otherwise blank 40×20 bitmap and saves it as PNG over
                // the new temp file.
                logo.SetPixel(3, 4, Color.Red);
                logo.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
            return path;
        }

        /// <summary>
        /// Fills the save dialog's file name and clicks one of its buttons.
        /// </summary>
        private static void Answer(Form dialog, string fileName, string button)
        {
            // Matches the exact ComboBox type, not subclasses, with empty text, and takes it as
            // the file name box; Single throws if none or several match.
            dialog.Controls.OfType<ComboBox>().Single(box => box.GetType() == typeof(ComboBox) && box.Text == "").Text = fileName;
            dialog.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
        }

        /// <summary>
        /// Runs the action, closes the message box that it shows and returns the box's text
        /// (Mono keeps it in the box's msgbox_text field).
        /// </summary>
        private static string MessageShownBy(Action action)
        {
            string message = null;
            using (WhenModal(box =>
            {
                // The box's text is read from its private field by reflection before the box is
                // closed.
                message = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                box.Close();
            }))
            {
                // While action waits in the box's modal loop, the timer fills message and closes
                // the box; if action shows no box, null is returned.
                action();
            }
            return message;
        }

        /// <summary>
        /// Answers the next modal window that opens, from a timer that ticks in its message loop.
        /// </summary>
        private static Timer WhenModal(Action<Form> answer)
        {
            // A WinForms timer ticks on the UI thread's message loop, which the modal loop keeps
            // running, so it still fires while ShowDialog blocks; it checks every 100 ms.
            Timer timer = new Timer { Interval = 100 };
            // Forms already open when the timer starts, such as the test's own form, are never
            // answered.
            HashSet<Form> open = new HashSet<Form>(Application.OpenForms.Cast<Form>());
            timer.Tick += (sender, e) =>
            {
                Form modal = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Modal && !open.Contains(form));
                if (modal == null) return;
                // Stopped before answering, so each timer handles one window only.
                timer.Stop();
                answer(modal);
            };
            timer.Start();
            // Returned for a using block, whose Dispose stops the timer even if no modal window
            // ever opened.
            return timer;
        }
    }
}
