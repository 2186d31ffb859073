/*
 * Turns a pan-and-zoom view of a photo into a square region of source pixels, crops it, scales it
 * to 512 pixels square and writes it as JPEG. SaveCropped calls ComputeCropRect. ComputeCropRect
 * fits the photo into a 300-unit crop window centred on a 400-unit stage, then applies the
 * caller's scale and translate. It maps the window back into source pixels, then rounds, clamps to
 * the bitmap and forces the region square.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Odyssey.WPF.Teacher.Helpers;

public static class PhotoCropHelper
{
    /// <summary>
    /// Stage geometry: the 300-unit crop window sits at offset 50,50, which centres it in the
    /// 400-unit stage (50 + 300 + 50 = 400).
    /// </summary>
    private const double StageSize = 400.0;
    private const double CropWindowSize = 300.0;
    private const double CropLeft = 50.0;
    private const double CropTop = 50.0;

    public const int OutputSize = 512;
    private const int JpegQuality = 90;

    public static void SaveCropped(
        BitmapSource source,
        double scale,
        double translateX,
        double translateY,
        string outputPath)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentException.ThrowIfNullOrEmpty(outputPath);

        var cropRect = ComputeCropRect(source, scale, translateX, translateY);

        var cropped = new CroppedBitmap(source, cropRect);

        // The rect is square, so a factor taken from its width scales both axes; a 400-pixel crop
        // gives 1.28.
        var factor = OutputSize / (double)cropRect.Width;
        var resized = new TransformedBitmap(cropped, new ScaleTransform(factor, factor));

        var encoder = new JpegBitmapEncoder { QualityLevel = JpegQuality };
        encoder.Frames.Add(BitmapFrame.Create(resized));

        // FileMode.Create replaces any existing file at the path.
        using var stream = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None);
        encoder.Save(stream);
    }

    public static Int32Rect ComputeCropRect(
        BitmapSource source,
        double scale,
        double translateX,
        double translateY)
    {
        ArgumentNullException.ThrowIfNull(source);

        int sw = source.PixelWidth;
        int sh = source.PixelHeight;

        if (sw <= 0 || sh <= 0)
            throw new ArgumentException("Source bitmap has invalid dimensions.", nameof(source));
        if (scale <= 0)
            throw new ArgumentException("Scale must be positive.", nameof(scale));

        // At scale 1, this factor makes the whole image fit inside the crop window.
        var baseFactor = Math.Min(CropWindowSize / sw, CropWindowSize / sh);
        var centerX = StageSize / 2.0;
        var centerY = StageSize / 2.0;

        var imageLeftInStage = centerX - (sw * baseFactor * scale) / 2.0 + translateX;
        var imageTopInStage = centerY - (sh * baseFactor * scale) / 2.0 + translateY;
        var effectiveScale = baseFactor * scale;

        if (effectiveScale <= 0)
            throw new ArgumentException("Effective display scale is zero.", nameof(scale));

        // The window's edges, measured from the image's top-left and divided by the display scale,
        // give source-pixel coordinates.
        var cropXAsDoublePx = (CropLeft - imageLeftInStage) / effectiveScale;
        var cropYAsDoublePx = (CropTop - imageTopInStage) / effectiveScale;
        var cropSizeAsDoublePx = CropWindowSize / effectiveScale;

        var xRounded = (int)Math.Round(cropXAsDoublePx);
        var yRounded = (int)Math.Round(cropYAsDoublePx);
        var wRounded = (int)Math.Round(cropSizeAsDoublePx);
        var hRounded = wRounded;

        // Example: a 600x400 source at scale 1 with no translate gives a fit factor of 0.5 and a
        // raw rect of 0,-100 with size 600. Clamping moves y to 0, cuts the height to 400, and
        // squaring yields 0,0,400,400.
        if (xRounded < 0)
            xRounded = 0;
        if (yRounded < 0)
            yRounded = 0;
        if (xRounded + wRounded > sw)
            wRounded = sw - xRounded;
        if (yRounded + hRounded > sh)
            hRounded = sh - yRounded;

        // Force a square crop after clamping by using the smaller dimension for both axes.
        if (wRounded != hRounded)
            wRounded = hRounded = Math.Min(wRounded, hRounded);

        if (wRounded <= 0 || hRounded <= 0)
            throw new ArgumentException("Computed crop rect has non-positive dimensions.");

        return new Int32Rect(xRounded, yRounded, wRounded, hRounded);
    }
}
