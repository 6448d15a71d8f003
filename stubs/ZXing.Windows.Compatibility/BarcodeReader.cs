/*
 * Stand-in for ZXing.Net.Bindings.Windows.Compatibility's BarcodeReader: a ZXing.Net reader that
 * takes a System.Drawing.Bitmap. The bitmap's pixels are copied as 32-bit BGRA and handed to
 * ZXing.Net's RGBLuminanceSource; decoding, options and auto-rotation are ZXing.Net's own.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ZXing.Windows.Compatibility;

public class BarcodeReader : BarcodeReader<Bitmap>
{
    public BarcodeReader()
        : base(FromBitmap)
    {
    }

    private static LuminanceSource FromBitmap(Bitmap bitmap)
    {
        var width = bitmap.Width;
        var height = bitmap.Height;
        var pixels = new byte[width * height * 4];
        var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            for (var y = 0; y < height; y++)
                Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * width * 4, width * 4);
        }
        finally
        {
            bitmap.UnlockBits(data);
        }

        return new RGBLuminanceSource(pixels, width, height, RGBLuminanceSource.BitmapFormat.BGRA32);
    }
}
