/*
 * Holds a fixed theme palette built from packed 0xAARRGGBB numbers, plus a helper that wraps a
 * color in a new SolidColorBrush.
 */
using System.Windows.Media;

namespace SelnoNor.App.Ui.Theme;

public static class Colors
{
    /// <summary>
    /// Each byte is shifted down and masked: alpha from bits 24 to 31, then red, green and blue.
    /// For example, 0xFF2ECC71 gives A=255, R=46, G=204, B=113.
    /// </summary>
    private static Color FromHex(uint argb) => Color.FromArgb(
        (byte)((argb >> 24) & 0xFF),
        (byte)((argb >> 16) & 0xFF),
        (byte)((argb >> 8) & 0xFF),
        (byte)(argb & 0xFF)
    );

    public static readonly Color BrandViolet = FromHex(0xFF7C4DFF);
    public static readonly Color BrandVioletLight = FromHex(0xFFB49BFF);
    public static readonly Color BrandVioletDark = FromHex(0xFF4A2E99);

    public static readonly Color Background = FromHex(0xFF0D0D12);
    public static readonly Color Surface = FromHex(0xFF17171F);
    public static readonly Color SurfaceHigh = FromHex(0xFF1F1F2A);
    public static readonly Color Outline = FromHex(0xFF2A2A38);

    public static readonly Color TextPrimary = FromHex(0xFFF1F1F7);
    public static readonly Color TextSecondary = FromHex(0xFF9B9BB0);
    public static readonly Color TextOnPrimary = FromHex(0xFFFFFFFF);

    public static readonly Color Success = FromHex(0xFF2ECC71);
    public static readonly Color Danger = FromHex(0xFFE74C3C);
    public static readonly Color Warning = FromHex(0xFFF1C40F);

    /// <summary>
    /// Every call builds a new brush rather than returning a shared instance.
    /// </summary>
    public static SolidColorBrush Brush(Color color) => new(color);
}
