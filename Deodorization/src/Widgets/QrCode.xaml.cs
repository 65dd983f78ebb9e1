/*
 * Shows a QR code for a URL supplied by the network manager and closes when the image is clicked.
 * The code is drawn by ZXing into a GDI bitmap and turned into a WPF image source through its
 * HBITMAP handle, after which the handle and bitmap are released.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZXing;

namespace Deodorization.Widgets
{
    /// <summary>
    /// QrCode.xaml 的交互逻辑
    /// </summary>
    public partial class QrCode : Window
    {
        /// <summary>
        /// Imported to free the HBITMAP that GetHbitmap allocates, since WPF does not release it.
        /// </summary>
        [DllImport("gdi32")]
        private static extern bool DeleteObject(IntPtr hObject);
        public QrCode()
        {
            InitializeComponent();
            vQr.MouseLeftButtonUp += (w, t) => { Close(); };
            this.Loaded += (w, t) =>
            {
                // The URL is fetched on Loaded rather than in the constructor, so it is read each
                // time the window is shown.
                var vUrl = NortaRo.NetManager.GetQrUrl();
                vQr.Source = CreateQRCode(vUrl, 300, 300);
            };
        }
        private ImageSource CreateQRCode(string content, int width, int height)
        {
            // UTF-8 lets non-ASCII content encode, DisableECI leaves out the ECI header, and
            // Margin 1 keeps the quiet zone to one module.
            var options = new ZXing.QrCode.QrCodeEncodingOptions
            {
                DisableECI = true,
                CharacterSet = "UTF-8",
                Width = width,
                Height = height,
                Margin = 1
            };
            var barcodeWriter = new BarcodeWriter();
            barcodeWriter.Format = BarcodeFormat.QR_CODE;
            barcodeWriter.Options = options;
            var bitmap = barcodeWriter.Write(content);
            // The BitmapSource is built from the handle, which is then deleted at once, and the
            // bitmap disposed. Otherwise each opening would leave a GDI handle behind.
            var hBitmap = bitmap.GetHbitmap();
            var bitmapSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            DeleteObject(hBitmap);
            bitmap.Dispose();
            return bitmapSource;
        }
    }
}
