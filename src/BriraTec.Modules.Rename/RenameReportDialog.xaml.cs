/*
 * Lists the planned entries and shows how many are Ready and how many will be skipped. The Apply
 * button is disabled when no entry is Ready. Only Apply sets Confirmed, together with a true
 * dialog result. Cancel sets the dialog result to false.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace BriraTec.Modules.Rename;

/// <summary>改名报告单弹窗 + 一键执行确认。</summary>
public partial class RenameReportDialog : Window
{
    public bool Confirmed { get; private set; }

    public RenameReportDialog(IReadOnlyList<RenameEntry> entries)
    {
        InitializeComponent();
        ReportList.ItemsSource = entries;

        var ready = entries.Count(x => x.Status == RenameStatus.Ready);
        var others = entries.Count - ready;
        SummaryText.Text = others == 0
            ? $"本次将重命名 {ready} 个文件，确认后立即执行，可随时「撤销上一次」。"
            : $"本次将重命名 {ready} 个文件，跳过 {others} 个（冲突或无效，见状态列）。";
        ApplyButton.IsEnabled = ready > 0;
    }

    private void OnApplyClick(object sender, RoutedEventArgs e)
    {
        Confirmed = true;
        DialogResult = true;
    }

    private void OnCancelClick(object sender, RoutedEventArgs e) => DialogResult = false;
}
