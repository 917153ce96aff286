/*
 * Shows the outcome of a single recognition in its own window: the text on success, the error
 * otherwise, plus the elapsed time. The box text can then be copied or reworked with the same
 * OcrTextTools operations as the panel, each reporting in the meta line. When an OCR service is
 * passed in, a settings button opens the OCR settings window for that service.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using BriraTec.Core.Modules;

namespace BriraTec.Modules.Ocr;

/// <summary>
/// OCR 识别结果窗口：展示单次识别文本，可一键复制。
/// </summary>
public partial class OcrResultWindow : Window
{
    private readonly OcrResult _result;
    private readonly IOcrService? _ocr;

    public OcrResultWindow(OcrResult result, BitmapSource? source = null, IOcrService? ocr = null)
    {
        InitializeComponent();
        _result = result;
        _ocr = ocr;
        // The settings button appears only when a service was given. OnSettingsClick checks again,
        // so a click without one does nothing.
        SettingsButton.Visibility = ocr != null ? Visibility.Visible : Visibility.Collapsed;

        ResultBox.Text = result.Success ? result.Text : $"识别失败：{result.Error}";
        // An elapsed time of zero or less leaves the meta line empty.
        MetaText.Text = result.ElapsedMs > 0 ? $"耗时 {result.ElapsedMs} ms" : "";
    }

    /// <summary>打开 OCR 设置窗口(语言切换 / 模型下载)。</summary>
    private void OnSettingsClick(object sender, RoutedEventArgs e)
    {
        if (_ocr == null) return;

        // Modal and owned by this window; the shown result is not re-read after it closes.
        new OcrSettingsWindow(_ocr) { Owner = this }.ShowDialog();
    }

    private void OnCopyClick(object sender, RoutedEventArgs e)
    {
        // An empty box is reported here rather than silently ignored.
        if (string.IsNullOrEmpty(ResultBox.Text))
        {
            MetaText.Text = "没有可复制的内容";
            return;
        }

        Clipboard.SetText(ResultBox.Text);
        MetaText.Text = "已复制到剪贴板";
    }

    private void OnSmartFormatClick(object sender, RoutedEventArgs e)
    {
        ResultBox.Text = OcrTextTools.SmartFormat(ResultBox.Text);
        MetaText.Text = "已智能排版";
    }

    private void OnAffixClick(object sender, RoutedEventArgs e)
    {
        var dialog = new AffixDialog(this);
        if (dialog.ShowDialog() == true)
        {
            ResultBox.Text = OcrTextTools.AddAffixes(ResultBox.Text, dialog.Prefix, dialog.Suffix, dialog.PerLine);
            MetaText.Text = "已添加前后缀";
        }
    }

    private void OnFindReplaceClick(object sender, RoutedEventArgs e)
    {
        var dialog = new FindReplaceDialog(this);
        // Fires once per request while the dialog is open; each run rewrites the current box text
        // and reports the count back to the dialog.
        dialog.ReplaceRequested += find =>
        {
            var replaced = OcrTextTools.ReplaceAll(ResultBox.Text, find, dialog.Replace, dialog.CaseSensitive, out var count);
            ResultBox.Text = replaced;
            dialog.ReportResult(replaced, find, dialog.Replace, count);
        };
        dialog.ShowDialog();
    }

    private void OnRemoveBlankLinesClick(object sender, RoutedEventArgs e)
    {
        ResultBox.Text = OcrTextTools.RemoveBlankLines(ResultBox.Text);
        MetaText.Text = "已删除空行";
    }

    private void OnTrimLinesClick(object sender, RoutedEventArgs e)
    {
        ResultBox.Text = OcrTextTools.TrimLines(ResultBox.Text);
        MetaText.Text = "已按行清理";
    }

    private void OnRegexReplaceClick(object sender, RoutedEventArgs e)
    {
        var dialog = new RegexReplaceDialog(ResultBox.Text) { Owner = this };
        if (dialog.ShowDialog() != true) return;

        ResultBox.Text = OcrTextTools.RegexReplaceAll(ResultBox.Text, dialog.Pattern, dialog.Replacement,
            out _, out var count);
        MetaText.Text = count > 0 ? $"已正则替换 {count} 处" : "正则替换完成（无匹配）";
    }
}
