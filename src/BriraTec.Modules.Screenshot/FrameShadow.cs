using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace BriraTec.Modules.Screenshot;

/// <summary>编辑器外框阴影：按截图边缘的明暗选颜色，深色边缘用浅色外发光，否则用黑色阴影。</summary>
internal static class FrameShadow
{
    public static void Apply(DropShadowEffect effect, BitmapSource image)
    {
        // 深色边缘上黑影看不出来，改成浅色外发光把图和背景分开。
        if (EdgeLuminance(image) < 0.35)
        {
            effect.Color = Colors.White;
            effect.Opacity = 0.45;
        }
        else
        {
            effect.Color = Colors.Black;
            effect.Opacity = 0.5;
        }
    }

    /// <summary>
    /// Mean luminance (0 dark to 1 light) of the outermost rows and columns of the image.
    /// </summary>
    private static double EdgeLuminance(BitmapSource image)
    {
        var source = image.Format == PixelFormats.Bgra32
            ? image
            : new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
        int w = source.PixelWidth, h = source.PixelHeight;
        if (w == 0 || h == 0) return 1;
        double sum = 0;
        long count = 0;
        foreach (var edge in new[]
        {
            new Int32Rect(0, 0, w, 1), new Int32Rect(0, h - 1, w, 1),
            new Int32Rect(0, 0, 1, h), new Int32Rect(w - 1, 0, 1, h),
        })
        {
            var pixels = new byte[edge.Width * edge.Height * 4];
            source.CopyPixels(edge, pixels, edge.Width * 4, 0);
            for (var i = 0; i < pixels.Length; i += 4, count++)
                sum += (0.114 * pixels[i] + 0.587 * pixels[i + 1] + 0.299 * pixels[i + 2]) / 255;
        }
        return sum / count;
    }
}
