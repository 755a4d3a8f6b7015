// Stand-in for ZXing.Windows.Compatibility.BarcodeReader from the package ZXing.Net.Bindings.Windows.Compatibility,
// which the registry here does not serve. It is ZXing.Net's own BarcodeReader<Bitmap>: this file only copies the
// bitmap's pixels into ZXing's RGBLuminanceSource, and ZXing.Net does all the decoding.
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ZXing.Windows.Compatibility
{
    public class BarcodeReader : BarcodeReader<Bitmap>
    {
        public BarcodeReader()
            : base(CreateSource)
        {
        }

        private static LuminanceSource CreateSource(Bitmap bitmap)
        {
            var area = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            var data = bitmap.LockBits(area, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                var pixels = new byte[bitmap.Width * bitmap.Height * 4];
                for (var row = 0; row < bitmap.Height; row++)
                {
                    Marshal.Copy(data.Scan0 + row * data.Stride, pixels, row * bitmap.Width * 4, bitmap.Width * 4);
                }

                return new RGBLuminanceSource(pixels, bitmap.Width, bitmap.Height, RGBLuminanceSource.BitmapFormat.BGRA32);
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }
    }
}
