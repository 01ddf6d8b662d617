// Replacement for BarcodeLib, which NuGet does not serve here: only the members that FormDANFE
// calls. The Code 128 work is handed on to ZXing.Net, with code set C forced.
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using ZXing;
using ZXing.OneD;

namespace BarcodeLib
{
    public enum TYPE { CODE128C }

    public enum SaveTypes { PNG }

    public class Barcode
    {
        private Bitmap encodedImage;

        /// <summary>
        /// Encodes the text as Code 128 set C, which packs two digits into each symbol: a text
        /// that is not all digits throws.
        /// </summary>
        public Image Encode(TYPE type, string text)
        {
            BarcodeWriter writer = new BarcodeWriter
            {
                Format = BarcodeFormat.CODE_128,
                Options = new Code128EncodingOptions { Width = 600, Height = 60, PureBarcode = true, ForceCodeset = Code128EncodingOptions.Codesets.C }
            };
            encodedImage = writer.Write(text);
            return encodedImage;
        }

        /// <summary>
        /// The last encoded picture, as a PNG file's bytes.
        /// </summary>
        public byte[] GetImageData(SaveTypes saveType)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                encodedImage.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }
    }
}
