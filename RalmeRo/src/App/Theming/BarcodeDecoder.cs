using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using ZXing;
using ZXing.Common;

namespace App.Theming;

// Decodes a QR code from an image. Large images are first scaled down so
// that their longest side is at most MaxSide.
static class BarcodeDecoder
{
    const uint MaxSide = 1600;

    public static async Task<string?> DecodeFileAsync(IRandomAccessStream stream)
    {
        var dec = await BitmapDecoder.CreateAsync(stream);
        var (w, h) = (dec.PixelWidth, dec.PixelHeight);

        var transform = new BitmapTransform();
        if (Math.Max(w, h) > MaxSide)
        {
            // Example: a 4000x3000 image gives scale 0.4 and decodes at 1600x1200; Math.Max(1,
            // ...) keeps a very thin image at least one pixel wide.
            var scale = MaxSide / (double)Math.Max(w, h);
            (w, h) = ((uint)Math.Max(1, w * scale), (uint)Math.Max(1, h * scale));
            transform.ScaledWidth = w;
            transform.ScaledHeight = h;
            transform.InterpolationMode = BitmapInterpolationMode.Fant;
        }

        var pixelData = await dec.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, transform,
            ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage);

        // Composite alpha over white. ZXing's luminance conversion ignores
        // alpha, so a code on a transparent background would otherwise read
        // as solid black.
        var pixels = pixelData.DetachPixelData();
        // The i + 3 bound stops a trailing partial pixel from being indexed past the end.
        for (int i = 0; i + 3 < pixels.Length; i += 4)
        {
            // missingAlpha is how far the pixel is from opaque. With premultiplied colour, adding it and
            // clamping to 255 is the same as blending over white; fully opaque pixels are left
            // alone.
            var missingAlpha = 255 - pixels[i + 3];
            if (missingAlpha > 0)
            {
                pixels[i] = (byte)Math.Min(255, pixels[i] + missingAlpha);
                pixels[i + 1] = (byte)Math.Min(255, pixels[i + 1] + missingAlpha);
                pixels[i + 2] = (byte)Math.Min(255, pixels[i + 2] + missingAlpha);
                pixels[i + 3] = 255;
            }
        }

        // w and h here are the scaled size, which matches the buffer returned through transform.
        return await Task.Run(() => DecodePixels(pixels, (int)w, (int)h, true));
    }

    // Decodes a bitmap that is already in memory, converting it to BGRA8 first.
    public static string? DecodeBitmap(SoftwareBitmap bitmap)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        // The copy or conversion means the caller's bitmap is never read or disposed here.
        using var src = bitmap.BitmapPixelFormat == BitmapPixelFormat.Bgra8
            ? SoftwareBitmap.Copy(bitmap)
            : SoftwareBitmap.Convert(bitmap, BitmapPixelFormat.Bgra8);
        // Sized for tightly packed rows, four bytes per pixel, as the BGRA32 luminance source
        // expects.
        var pixels = new byte[src.PixelWidth * src.PixelHeight * 4];
        src.CopyToBuffer(pixels.AsBuffer());
        return DecodePixels(pixels, src.PixelWidth, src.PixelHeight, aggressive: false);
    }

    public static string? DecodePixels(byte[] pixels, int width, int height, bool aggressive)
    {
        var reader = new BarcodeReaderGeneric
        {
            AutoRotate = true,
            Options = new DecodingOptions
            {
                PossibleFormats = new[] { BarcodeFormat.QR_CODE },
                // The slower, more thorough search is only used when asked for.
                TryHarder = aggressive,
                TryInverted = true,
            },
        };
        var src = new RGBLuminanceSource(pixels, width, height, RGBLuminanceSource.BitmapFormat.BGRA32);
        var text = reader.Decode(src)?.Text;
        // An empty decode is reported as null, so callers only need one check for "no code".
        return text is { Length: > 0 } ? text : null;
    }
}
