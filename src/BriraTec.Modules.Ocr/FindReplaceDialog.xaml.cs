/*
 * Find-and-replace window: Replace All hands the search text to ReplaceRequested subscribers, who
 * can read Replace and CaseSensitive and later call ReportResult to write back the texts and a
 * count.
 */
using System;
using System.Windows;

namespace BriraTec.Modules.Ocr;

public partial class FindReplaceDialog : Window
{
    public string Find => FindBox.Text ?? "";
    public string Replace => ReplaceBox.Text ?? "";
    public bool CaseSensitive => CaseSensitiveBox.IsChecked == true;

    public event Action<string>? ReplaceRequested;

    public FindReplaceDialog(Window owner)
    {
        InitializeComponent();
        Owner = owner;
    }

    private void OnReplaceAllClick(object sender, RoutedEventArgs e)
    {
        var find = FindBox.Text ?? "";
        // An empty search text is refused here with a status message, and no event is raised.
        if (find.Length == 0)
        {
            StatusText.Text = "请输入要查找的内容";
            return;
        }
        ReplaceRequested?.Invoke(find);
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    public void ReportResult(string text, string find, string replace, int count)
    {
        FindBox.Text = find;
        ReplaceBox.Text = replace;
        // A count of zero or less shows the not-found message naming the search text; a count of 3
        // reports three replacements.
        StatusText.Text = count > 0 ? $"已替换 {count} 处" : $"未找到「{find}」";
    }
}
