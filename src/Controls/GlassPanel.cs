using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BeldeMex.Controls;

/// <summary>The panel that frames every section: a cream-paper gradient background
/// with a light edge, heavier at the bottom.</summary>
public class GlassPanel : ContentControl
{
    /// <summary>Present and still so existing callers compile; each panel draws only its own body.</summary>
    public Visual? Backdrop { get; set; }

    /// The panel radius; the template draws its corners at a fixed 4.
    public double CornerRadius { get; set; } = 4;

    /// Kept for callers; the panel draws no blur or magnification.
    public double BlurRadius { get; set; }
    public double Magnification { get; set; } = 1;

    /// Kept for callers; the panel draws no tint.
    public Brush? Tint { get; set; }

    public GlassPanel()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        var bg = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 1)
        };
        // Cream-paper gradient, top-left to bottom-right.
        bg.GradientStops.Add(new GradientStop(Color.FromArgb(0xFC, 0xFF, 0xFD, 0xF5), 0.0));
        // Both ends are slightly transparent, so a little of what lies behind shows through.
        bg.GradientStops.Add(new GradientStop(Color.FromArgb(0xF9, 0xF5, 0xF4, 0xE1), 1.0));
        border.SetValue(Border.BackgroundProperty, bg);
        // ...with a near-white edge, two pixels at the bottom.
        border.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Color.FromArgb(0xEB, 0xFF, 0xFF, 0xF4)));
        // The bottom edge is two pixels thick, which makes the panel look heavier at the bottom.
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 2));
        // The corners stay fixed at 4 whatever CornerRadius is set to.
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));

        // Padding lands on the border (markup padding reaches the border, not the panel).
        border.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding")
        { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        // The presenter gets the panel's Content through a binding, because a template built in
        // code has no implicit content hookup.
        var cp = new FrameworkElementFactory(typeof(ContentPresenter));
        cp.SetBinding(ContentPresenter.ContentProperty, new System.Windows.Data.Binding("Content")
        { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        border.AppendChild(cp);
        // The template is set in the constructor, so every instance gets it unless a style or
        // caller replaces it.
        Template = new ControlTemplate(typeof(GlassPanel)) { VisualTree = border };
    }
}
