/*
 * Lets the user pick the recognition language from the service's list and fetch the model files
 * that are missing. The _loading flag wraps every programmatic change to the combo, so only the
 * user's picks reach TrySetLanguage. After each language attempt and each download,
 * RefreshModelStatus re-reads the missing files. That list drives the status text and whether the
 * download button is enabled.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BriraTec.Core.Modules;

namespace BriraTec.Modules.Ocr;

/// <summary>OCR 设置窗口：识别语言切换 + 模型状态与下载。</summary>
public partial class OcrSettingsWindow : Window
{
    private readonly IOcrService _ocr;
    /// <summary>
    /// True only while code sets the combo; OnLanguageChanged returns at once while it is set.
    /// </summary>
    private bool _loading;

    public OcrSettingsWindow(IOcrService ocr)
    {
        InitializeComponent();
        _ocr = ocr;
        // 以当前激活的其他窗口为主人；没有时不设主人。
        Owner = System.Windows.Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w != this);

        _loading = true;
        LanguageCombo.ItemsSource = ocr.SupportedLanguages;
        // If LanguageName is not one of SupportedLanguages, the combo is left without a selection,
        // and OnLanguageChanged then ignores it.
        LanguageCombo.SelectedItem = ocr.LanguageName;
        _loading = false;

        RefreshModelStatus();
    }

    private void OnLanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || LanguageCombo.SelectedItem is not string name) return;

        // 切换可能因语言模型未下载而被拒绝；随后刷新缺失模型与状态。
        StatusText.Text = _ocr.TrySetLanguage(name)
            ? $"识别语言已切换为「{name}」"
            : $"「{name}」所需模型尚未就绪，请先下载缺失模型";
        RefreshModelStatus();
    }

    private void RefreshModelStatus()
    {
        var missing = _ocr.MissingModelFiles;
        ModelStatusText.Text = missing.Count == 0
            ? "已就绪：识别在本机完成，不联网、不限次数。"
            : $"缺少 {missing.Count} 个文件：{string.Join("、", missing)}";
        ModelPathText.Text = $"模型目录：{_ocr.ModelsDirectory}";
        // Enabled only while files are missing, so a download cannot be started when every file is
        // present.
        DownloadButton.IsEnabled = missing.Count > 0;
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    /// <summary>下载当前缺失的 OCR 模型文件，并显示进度。</summary>
    private async void OnDownloadClick(object sender, RoutedEventArgs e)
    {
        DownloadButton.IsEnabled = false;
        DownloadProgress.Visibility = Visibility.Visible;
        DownloadProgress.Value = 0;
        DownloadStatusText.Text = "准备下载…";
        try
        {
            // The reported value goes into the progress bar unscaled, so its scale has to match
            // the bar's range.
            var progress = new System.Progress<double>(value => DownloadProgress.Value = value);
            var downloaded = await _ocr.DownloadModelsAsync(
                file => Dispatcher.Invoke(() => DownloadStatusText.Text = $"正在下载 {file}…"), progress);
            // A false result is read as there having been nothing to download.
            DownloadStatusText.Text = downloaded ? "模型下载完成" : "没有需要下载的文件";
        }
        catch (System.Exception ex)
        {
            DownloadStatusText.Text = $"下载失败：{ex.Message}";
        }
        finally
        {
            DownloadProgress.Visibility = Visibility.Collapsed;
            // The language picked while its models were missing is tried again; if it is still
            // refused, the combo goes back to the language in use.
            OnLanguageChanged(LanguageCombo, null!);
            _loading = true;
            LanguageCombo.SelectedItem = _ocr.LanguageName;
            _loading = false;
            RefreshModelStatus();
        }
    }
}
