using System.Windows;

namespace BriraTec.Modules.Screenshot;

/// <summary>马赛克设置：颗粒 4~24 px、透明度 20~100 %、笔刷 8~80 px（滑块自身限定范围）。</summary>
public partial class MosaicSettingsDialog : Window
{
    public int Block { get; private set; }

    /// <summary>
    /// Percent; declared new because UIElement.Opacity is the window's own double opacity.
    /// </summary>
    public new int Opacity { get; private set; }

    public int Brush { get; private set; }

    public MosaicSettingsDialog(int block, int opacity, int brush)
    {
        InitializeComponent();
        BlockSlider.Value = block;
        OpacitySlider.Value = opacity;
        BrushSlider.Value = brush;
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        Block = (int)Math.Round(BlockSlider.Value);
        Opacity = (int)Math.Round(OpacitySlider.Value);
        Brush = (int)Math.Round(BrushSlider.Value);
        DialogResult = true;
    }
}
