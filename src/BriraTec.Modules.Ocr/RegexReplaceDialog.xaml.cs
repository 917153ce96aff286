/*
 * Previews a regex replacement over a fixed source text; after the dialog closes with DialogResult
 * true, the caller reads Pattern and Replacement. Every pattern change reruns the replacement on
 * the original text. OK runs it once more and keeps the dialog open while the pattern is invalid.
 */
using System.Windows;
using System.Windows.Controls;

namespace BriraTec.Modules.Ocr;

/// <summary>识别文本的正则替换对话框，带替换结果预览。</summary>
public partial class RegexReplaceDialog : Window
{
    private readonly string _source;

    public string Pattern => PatternBox.Text;

    public string Replacement => ReplacementBox.Text;

    public RegexReplaceDialog(string source)
    {
        InitializeComponent();
        _source = source;
        // Before any pattern is typed, the preview is just the unchanged source.
        PreviewBox.Text = source;
        Loaded += (_, _) => PatternBox.Focus();
    }

    private void OnPatternChanged(object sender, TextChangedEventArgs e)
    {
        // Always works from _source, not the current preview, so edits never pile up.
        string result = OcrTextTools.RegexReplaceAll(_source, PatternBox.Text, ReplacementBox.Text, out string? error, out int count);
        PreviewBox.Text = result;
        if (error != null)
        {
            StatusText.Text = "正则表达式错误：" + error;
            return;
        }

        // A count of zero means the pattern is valid but matches nothing.
        StatusText.Text = count > 0 ? $"将替换 {count} 处" : "没有匹配项";
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        // 正则出错时不允许关掉
        _ = OcrTextTools.RegexReplaceAll(_source, PatternBox.Text, ReplacementBox.Text, out string? error, out _);
        // Closes only when the pattern parses; otherwise the error is shown and the dialog stays
        // open.
        if (error == null)
        {
            DialogResult = true;
            return;
        }

        StatusText.Text = "请先修正正则表达式：" + error;
    }

    private void OnCancelClick(object sender, RoutedEventArgs e) => DialogResult = false;
}
