using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BriraTec.Modules.Screenshot;

/// <summary>
/// 贴图窗口：无边框、总在最前，左键拖动，Esc 或双击关闭。
/// </summary>
public sealed class PinWindow : Window
{
    private static readonly List<PinWindow> OpenPins = new();
    private readonly BitmapSource _image;

    private PinWindow(BitmapSource image)
    {
        _image = image;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        BorderThickness = new Thickness(1);
        BorderBrush = new SolidColorBrush(Color.FromRgb(59, 158, 255));
        Cursor = Cursors.SizeAll;
        Title = "BriraTec 贴图";
        Content = new Image { Source = image, Width = image.PixelWidth, Height = image.PixelHeight, Stretch = Stretch.Fill };

        MouseLeftButtonDown += (_, e) =>
        {
            // 双击的第一下已经开始拖动（松开即结束），第二下关闭。
            if (e.ClickCount == 2) Close();
            else DragMove();
        };
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) Close();
        };
        Closed += (_, _) => OpenPins.Remove(this);
    }

    /// <summary>
    /// Pins image in a new window; an image that is already pinned only brings its window forward.
    /// </summary>
    public static void ShowOrFocus(BitmapSource image)
    {
        var window = OpenPins.FirstOrDefault(p => ReferenceEquals(p._image, image));
        if (window is null)
        {
            window = new PinWindow(image);
            OpenPins.Add(window);
            window.Show();
        }
        window.Activate();
    }
}
