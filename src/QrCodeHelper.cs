using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;

namespace evreto
{
    /// <summary>
    /// Turns the server's qrCode text (what the customer's phone scans) into an image for the QR
    /// page. PngByteQRCode writes the PNG itself, so no System.Drawing is needed.
    /// </summary>
    public static class QrCodeHelper
    {
        /// <summary>
        /// Returns a frozen image, usable from any thread, or null when the text is empty or
        /// cannot be encoded; StartQrPaymentProcessAsync treats null as a failed QR.
        /// </summary>
        public static ImageSource? LoadQrImage(string qrText)
        {
            if (string.IsNullOrWhiteSpace(qrText)) return null;
            try
            {
                byte[] png = PngByteQRCodeHelper.GetQRCode(qrText, QRCodeGenerator.ECCLevel.M, 10);
                var image = new BitmapImage();
                using (var ms = new MemoryStream(png))
                {
                    image.BeginInit();
                    // OnLoad reads the whole stream now, so it can be closed right after.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = ms;
                    image.EndInit();
                }
                image.Freeze();
                return image;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
