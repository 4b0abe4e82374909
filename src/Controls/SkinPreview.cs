/*
 * Draws a flat front view of a Minecraft-format skin in a WPF element. SetSkin checks the bitmap's
 * size, crops the front-facing regions into a frozen DrawingGroup laid out on a 16×32 unit grid,
 * and stores it. Reset swaps back to a placeholder figure built from colored rectangles on the
 * same grid. OnRender scales whichever drawing is current by a whole-pixel cell size and centers
 * it.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BeldeMex.Controls;

/// <summary>
/// A flat Minecraft skin preview drawn straight from skin pixels.
/// </summary>
public sealed class SkinPreview : FrameworkElement
{
    /// <summary>
    /// Current figure in skin units; both setters replace it with a frozen group and invalidate the
    /// visual.
    /// </summary>
    private DrawingGroup _drawing = CreateFallback();

    public SkinPreview()
    {
        // Nearest-neighbor scaling keeps each texel a sharp square block when enlarged.
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.NearestNeighbor);
        SnapsToDevicePixels = true;
        IsHitTestVisible = false;
    }

    /// <summary>
    /// Restore the default Steve silhouette.
    /// </summary>
    public void Reset()
    {
        this._drawing = CreateFallback();
        this.InvalidateVisual();
    }

    /// <summary>
    /// Load a skin and draw it. Slim = true for Alex.
    /// </summary>
    public bool SetSkin(BitmapSource skin, bool slim = false)
    {
        // Only widths that are a multiple of 64 up to 2048, square or twice as wide as high.
        if (skin.PixelWidth < 64 || skin.PixelWidth > 2048 || skin.PixelWidth % 64 != 0
            || (skin.PixelHeight != skin.PixelWidth && skin.PixelHeight * 2 != skin.PixelWidth))
        {
            // The previous drawing stays in place when the size check fails.
            return false;
        }

        // Texture pixels per texel, for example 2 for a 128-wide skin, so texel x 44 becomes pixel
        // 88.
        var scale = skin.PixelWidth / 64;
        // Square skins carry separate left limbs and outer layers; 2:1 skins carry only right
        // limbs and a hat.
        bool legacy = skin.PixelHeight == skin.PixelWidth;
        // Only square skins get the 3-wide slim arm; 2:1 skins always use 4.
        int armW = slim && legacy ? 3 : 4;

        var group = new DrawingGroup();
        var dc = group.Open();

        // Crops a w×h texel region at (x, y) and draws it at (dx, dy) in grid units. Outer pieces
        // grow by 0.25 on each side.
        void Part(int x, int y, int w, int h, double dx, double dy, bool mirror = false, bool outer = false)
        {
            Int32Rect src = new(x * scale, y * scale, w * scale, h * scale);
            CroppedBitmap piece = new(skin, src);
            piece.Freeze();

            double pad = outer ? 0.25 : 0; // outer layer sits slightly above the base
            Rect rect = new(dx - pad, dy - pad, w + pad * 2, h + pad * 2);

            if (mirror)
            {
                // Flips about the vertical line through the piece's centre, so it stays in place;
                // dx 12 and w 4 flip around x 14.
                dc.PushTransform(new ScaleTransform(-1, 1, dx + w / 2.0, 0));
            }

            dc.DrawImage(piece, rect);

            if (mirror)
            {
                dc.Pop();
            }
        }

        try
        {
            // Base: head, body, right arm, right leg.
            Part(8, 8, 8, 8, 4, 0);
            Part(20, 20, 8, 12, 4, 8);
            // The right arm ends at the body's left edge, so a slim arm starts at x 1 instead of
            // 0.
            Part(44, 20, armW, 12, 4 - armW, 8);
            Part(4, 20, 4, 12, 4, 20);

            // Left arm/leg base: own texture in square skins, mirrored right limbs otherwise.
            Part(legacy ? 36 : 44, legacy ? 52 : 20, armW, 12, 12, 8, mirror: !legacy);
            Part(legacy ? 20 : 4, legacy ? 52 : 20, 4, 12, 8, 20, mirror: !legacy);

            // Head outer: always for square skins, otherwise only when the hat area has transparency.
            if (legacy || HasTransparency(skin, 32 * scale, 0, 32 * scale, 16 * scale))
            {
                // The region checked spans texels 32–63 across and 0–15 down.
                Part(40, 8, 8, 8, 4, 0, outer: true);
            }

            if (legacy)
            {
                // Body / limb outers only exist in the square format.
                Part(20, 36, 8, 12, 4, 8, outer: true);
                Part(44, 36, armW, 12, 4 - armW, 8, outer: true);
                Part(52, 52, armW, 12, 12, 8, outer: true);
                Part(4, 36, 4, 12, 4, 20, outer: true);
                Part(4, 52, 4, 12, 8, 20, outer: true);
            }
        }
        finally
        {
            // Closing in finally ends the context even if a crop throws; Freeze needs it closed.
            dc.Close();
        }

        group.Freeze();

        this._drawing = group;
        this.InvalidateVisual();
        return true;
    }

    private static bool HasTransparency(BitmapSource source, int x, int y, int w, int h)
    {
        // Bgra32 gives four bytes per pixel with alpha last, so each row is w*4 bytes.
        FormatConvertedBitmap bgra = new(source, PixelFormats.Bgra32, null, 0);
        byte[] data = new byte[w * h * 4];
        bgra.CopyPixels(new Int32Rect(x, y, w, h), data, w * 4, 0);
        // Starting at 3 and stepping by 4 visits only the alpha bytes; any value below 255 counts.
        for (int i = 3; i < data.Length; i += 4)
        {
            if (data[i] < 255)
            {
                return true;
            }
        }
        return false;
    }

    private static DrawingGroup CreateFallback()
    {
        DrawingGroup group = new();
        DrawingContext dc = group.Open();
        // Later blocks paint over earlier ones, so the order of calls sets which detail shows.
        void Block(string color, int x, int y, int w, int h) =>
            dc.DrawRectangle(new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)!), null, new(x, y, w, h));
        try
        {
            // Skin
            Block("#D8AA7C", 4, 0, 8, 8);
            Block("#533D2B", 4, 0, 8, 2);
            Block("#533D2B", 4, 2, 1, 2);
            Block("#533D2B", 11, 2, 1, 2);
            Block("#FFF0D7", 5, 4, 2, 1);
            Block("#FFF0D7", 9, 4, 2, 1);
            Block("#31554F", 6, 4, 1, 1);
            Block("#31554F", 9, 4, 1, 1);
            Block("#A16D4E", 7, 6, 2, 1);
            // Clothes
            Block("#3C7463", 4, 8, 8, 12);
            Block("#D8AA7C", 7, 8, 2, 1);
            Block("#315F51", 4, 10, 1, 10);
            Block("#508774", 10, 10, 1, 9);
            Block("#3C7463", 0, 8, 4, 4);
            Block("#3C7463", 12, 8, 4, 4);
            Block("#D8AA7C", 0, 12, 4, 8);
            Block("#D8AA7C", 12, 12, 4, 8);
            Block("#BC9068", 0, 12, 1, 8);
            Block("#BC9068", 15, 12, 1, 8);
            // Pants and boots
            Block("#4A5357", 4, 20, 4, 10);
            Block("#535E61", 8, 20, 4, 10);
            Block("#343B3B", 4, 30, 4, 2);
            Block("#343B3B", 8, 30, 4, 2);
        }
        finally
        {
            dc.Close();
        }

        group.Freeze();
        return group;
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);

        // Cell is the largest whole pixel size at which an 18×34 area fits, leaving one unit of
        // margin around the 16×32 figure. For example, 180×340 gives 10, and anything below 1
        // draws nothing.
        double cell = Math.Floor(Math.Min(ActualWidth / 18.0, ActualHeight / 34.0));
        if (cell < 1)
        {
            return;
        }

        // A 200-wide element with cell 10 is offset by (200 − 160) / 2 = 20 pixels.
        dc.PushTransform(new TranslateTransform(Math.Round((ActualWidth - 16 * cell) / 2), Math.Round((ActualHeight - 32 * cell) / 2)));
        dc.PushTransform(new ScaleTransform(cell, cell));
        dc.DrawDrawing(this._drawing);
        // Pops in reverse order of the pushes.
        dc.Pop();
        dc.Pop();
    }
}
