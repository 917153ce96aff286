/*
 * Hosts a batch-rename view: a case-insensitive set of source paths feeds
 * BatchRenameEngine.BuildPlan, whose entries are adjusted to keep hand-typed names, checked for
 * conflicts, and shown through an observable collection bound to the file list. Adding or clearing
 * files and editing rules all lead to RebuildPreview, while editing a name cell only recomputes
 * that entry's target and rechecks the current list. Applying moves only Ready entries after the
 * report dialog confirms, then saves the successful moves as one batch in the history store and
 * puts the new paths into the source set. Undo reads the last batch and moves files back where
 * that is possible.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace BriraTec.Modules.Rename;

/// <summary>
/// 批量重命名面板：左侧规则 + 中间实时预览 + 右侧操作，对标 BulkRenameUtility。
/// 执行后自动落快照，支持「撤销上一次」；改名使用 File.Move。
/// </summary>
public partial class RenamePanel : UserControl
{
    private readonly RenameHistoryStore _history;
    /// <summary>
    /// Paths are compared ignoring case, so one file added twice with different casing counts once;
    /// BuildPlan reads this set, not _entries.
    /// </summary>
    private readonly HashSet<string> _sourcePaths = new(StringComparer.OrdinalIgnoreCase);
    private readonly ObservableCollection<RenameEntry> _entries = new();

    // 规则面板控件在构造期间触发的 SelectionChanged 不应重建预览；用此标记守护。
    private bool _ready;

    public RenamePanel(string dataDirectory)
    {
        InitializeComponent();
        _history = new RenameHistoryStore(dataDirectory);
        FileList.ItemsSource = _entries;
        // Set only after the list is bound, so any rule or cell handler that fires earlier returns
        // without touching the preview.
        _ready = true;
    }

    // ================= 添加文件 =================

    /// <summary>接收外部传入的文件路径。</summary>
    public void AddFiles(IEnumerable<string> filePaths)
    {
        var added = 0;
        // Blank paths, missing files and paths already in the set (ignoring case) are skipped, and
        // only newly added paths are counted.
        foreach (var f in filePaths)
            if (!string.IsNullOrWhiteSpace(f) && File.Exists(f) && _sourcePaths.Add(f))
                added++;
        // The preview is rebuilt even when nothing new was added.
        RebuildPreview();
        if (added > 0)
            StatusText.Text = $"已添加 {added} 个文件";
    }

    private void OnAddFilesClick(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "选择要重命名的文件",
            Multiselect = true,
            Filter = "所有文件|*.*"
        };
        if (dlg.ShowDialog(Window.GetWindow(this)) == true)
            AddFiles(dlg.FileNames);
    }

    private void OnAddFolderClick(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "选择文件夹（添加其中所有文件）", Multiselect = false };
        if (dlg.ShowDialog() != true) return;
        // Only files directly in the chosen folder are listed, not those in subfolders, and hidden
        // files are left out.
        var files = Directory.EnumerateFiles(dlg.FolderName)
            .Where(f => !File.GetAttributes(f).HasFlag(FileAttributes.Hidden))
            .ToList();
        AddFiles(files);
    }

    private void OnRemoveSelectedClick(object sender, RoutedEventArgs e)
    {
        // The selection is copied first because removing entries from _entries changes
        // SelectedItems while it is being enumerated.
        foreach (var entry in FileList.SelectedItems.Cast<RenameEntry>().ToList())
        {
            _sourcePaths.Remove(entry.SourcePath);
            _entries.Remove(entry);
        }
        // No rebuild happens here, so the remaining entries keep their earlier planned names and
        // statuses until the next rebuild.
        RefreshCount();
    }

    private void OnClearClick(object sender, RoutedEventArgs e)
    {
        _sourcePaths.Clear();
        _entries.Clear();
        RefreshCount();
        StatusText.Text = "列表已清空";
    }

    // ================= 规则变化 → 实时预览 =================

    /// <summary>任意规则控件变化时重建预览（只读，纯计算）。</summary>
    private void OnRulesChanged(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        RebuildPreview();
    }

    private void RebuildPreview()
    {
        // 正则合法性前置校验（有正则时）
        if (!string.IsNullOrWhiteSpace(RegexFindBox.Text))
        {
            // The pattern is compiled only to test it. An invalid pattern empties the preview and
            // shows the parser's message instead of being passed to the engine.
            try { _ = new Regex(RegexFindBox.Text); }
            catch (Exception ex)
            {
                _entries.Clear();
                RefreshCount();
                StatusText.Text = "正则表达式错误：" + ex.Message;
                return;
            }
        }

        var options = CollectOptions();

        // 保留用户在某条目上已手动改过的名称。
        var manualNames = _entries.Where(e => e.ManualOverride && e.ManualName.Length > 0)
            .ToDictionary(e => e.SourcePath, e => e.ManualName, StringComparer.OrdinalIgnoreCase);

        // BuildPlan returns new entries, so manual names were taken from the old entries
        // beforehand and keyed by source path. An empty manual name is not kept, so a cleared cell
        // goes back to the rule name on the next rebuild.
        var plan = BatchRenameEngine.BuildPlan(_sourcePaths, options);

        // 用规则派生的名称覆盖可见列；若用户手动改过，保留手动值
        foreach (var entry in plan)
        {
            // RuleName always holds the name the rules produce, even when a manual name replaces
            // NewPath. Reset relies on this.
            entry.RuleName = Path.GetFileName(entry.NewPath);
            if (manualNames.TryGetValue(entry.SourcePath, out var manual))
            {
                entry.ManualName = manual;
                entry.ManualOverride = true;
                // The manual name is placed in the source file's own directory, so a manual edit
                // can change the name but not the folder.
                entry.NewPath = Path.Combine(Path.GetDirectoryName(entry.SourcePath) ?? "", manual);
            }
            else
            {
                entry.ManualName = entry.RuleName;
                entry.ManualOverride = false;
            }
        }

        // Entries are checked before they are published, so their statuses already reflect any
        // manual names.
        RevalidateAll(plan);

        _entries.Clear();
        foreach (var entry in plan)
            _entries.Add(entry);

        RefreshCount();
        var ready = plan.Count(x => x.Status == RenameStatus.Ready);
        var others = plan.Count(x => x.Status != RenameStatus.Ready);
        StatusText.Text = ready + others == 0
            ? "请先添加文件"
            : $"可重命名 {ready} 项，需处理 {others} 项";
    }

    /// <summary>对计划重新校验冲突（规则切换或手动改名后重跑）。</summary>
    private static void RevalidateAll(IReadOnlyList<RenameEntry> plan)
    {
        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in plan)
        {
            var origin = Path.GetFileName(e.SourcePath);
            var newName = Path.GetFileName(e.NewPath);

            // Checks run in priority order and the first match wins. Example: two entries both
            // aiming at a.txt in a folder that has no a.txt; the first becomes Ready and the
            // second DuplicateTarget. Renaming a.txt to A.txt is Ready: the ordinal name check
            // sees a change, and the existing-target check ignores a target that equals its own
            // source when case is ignored. Only entries that pass every earlier check are added to
            // targets.
            if (string.IsNullOrEmpty(newName) || newName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                e.Status = RenameStatus.InvalidName;
            else if (!File.Exists(e.SourcePath))
                e.Status = RenameStatus.SourceMissing;
            else if (string.Equals(newName, origin, StringComparison.Ordinal))
                e.Status = RenameStatus.NoChange;
            else if (File.Exists(e.NewPath) && !string.Equals(e.SourcePath, e.NewPath, StringComparison.OrdinalIgnoreCase))
                e.Status = RenameStatus.TargetExists;
            else if (!targets.Add(e.NewPath))
                e.Status = RenameStatus.DuplicateTarget;
            else
                e.Status = RenameStatus.Ready;
        }
    }

    private void OnCellTextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_ready) return;
        // 手动改名输入
        if (sender is FrameworkElement fe && fe.DataContext is RenameEntry entry)
        {
            // An empty manual name gives an empty NewPath, which RevalidateAll marks InvalidName.
            entry.NewPath = string.IsNullOrEmpty(entry.ManualName)
                ? ""
                : Path.Combine(Path.GetDirectoryName(entry.SourcePath) ?? "", entry.ManualName);
            // Every entry is checked again, because one edit can create a duplicate target
            // elsewhere in the list or remove one.
            RevalidateAll(_entries.ToList());
            RefreshCount();
        }
    }

    private void OnResetRulesClick(object sender, RoutedEventArgs e)
    {
        foreach (var entry in _entries)
        {
            // Overrides are cleared before the rebuild, so RebuildPreview finds no manual names to
            // keep.
            entry.ManualOverride = false;
            entry.ManualName = entry.RuleName;
        }
        RebuildPreview();
        StatusText.Text = "已恢复为规则名称";
    }

    // ================= 收集规则选项 =================

    private RenameOptions CollectOptions()
    {
        // A failed parse leaves 0, which the initializer below turns into 1 for both the start
        // number and the digit count.
        int.TryParse(NumberStartBox.Text, out var numberStart);
        int.TryParse(NumberDigitsBox.Text, out var numberDigits);
        return new RenameOptions
        {
            Prefix = PrefixBox.Text ?? "",
            Suffix = SuffixBox.Text ?? "",

            Find = FindBox.Text ?? "",
            Replace = ReplaceBox.Text ?? "",
            CaseSensitive = CaseSensitiveBox.IsChecked == true,

            CaseMode = (CaseModeCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() switch
            {
                "Upper" => CaseMode.Upper,
                "Lower" => CaseMode.Lower,
                "Title" => CaseMode.Title,
                _ => CaseMode.None,
            },

            RemoveChars = RemoveCharsBox.Text ?? "",
            TrimStart = int.TryParse(TrimStartBox.Text, out var ts) && ts > 0 ? ts : 0,
            TrimEnd = int.TryParse(TrimEndBox.Text, out var te) && te > 0 ? te : 0,

            RegexFind = RegexFindBox.Text ?? "",
            RegexReplace = RegexReplaceBox.Text ?? "",

            AddDate = AddDateBox.IsChecked == true,
            DateFormat = (DateFormatCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "yyyy-MM-dd",
            DateAtEnd = (DatePositionCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() == "End",

            AddNumber = AddNumberBox.IsChecked == true,
            NumberStart = numberStart > 0 ? numberStart : 1,
            NumberDigits = numberDigits > 0 ? numberDigits : 1,
            NumberAtEnd = (NumberPositionCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() == "End",

            Separator = SeparatorBox.Text ?? "_"
        };
    }

    private void RefreshCount() => ListCountText.Text = $"共 {_entries.Count} 项";

    // ================= 执行 + 报告单 =================

    private void OnApplyClick(object sender, RoutedEventArgs e)
    {
        // 弹出报告单弹窗，确认后执行
        var dialog = new RenameReportDialog(_entries.ToList()) { Owner = Window.GetWindow(this) };
        // Running the batch needs both a true dialog result and Confirmed.
        if (dialog.ShowDialog() != true || !dialog.Confirmed) return;

        // Statuses come from the last check and are not checked again before the files are moved.
        var ready = _entries.Where(x => x.Status == RenameStatus.Ready).ToList();
        if (ready.Count == 0)
        {
            StatusText.Text = "没有可执行的重命名项";
            return;
        }

        var records = new List<RenameRecord>();
        var renamed = 0;
        var failed = 0;

        foreach (var entry in ready)
        {
            try
            {
                // File.Move throws when the target already exists. Any failure here is marked
                // TargetExists, whatever its cause, and the loop goes on.
                File.Move(entry.SourcePath, entry.NewPath);
                records.Add(new RenameRecord(entry.SourcePath, entry.NewPath));
                renamed++;
            }
            catch (Exception)
            {
                entry.Status = RenameStatus.TargetExists;
                failed++;
            }
        }

        // Only moves that succeeded are recorded. If none succeeded, no batch is saved.
        if (records.Count > 0)
        {
            _history.Add(new RenameBatch(DateTime.Now, records));
            // 把源列表同步为新路径名，便于二次调整
            foreach (var entry in ready)
                if (entry.Status == RenameStatus.Ready)
                    _sourcePaths.Remove(entry.SourcePath);
            // Entries that are still Ready are exactly the moved ones, because failures were
            // relabelled above. Their old paths were removed and their new paths are added, so the
            // next plan starts from the renamed files.
            foreach (var r in records)
                _sourcePaths.Add(r.Renamed);
        }

        // Manual names are keyed by old source paths, so renamed files lose their manual names in
        // this rebuild.
        RebuildPreview();
        StatusText.Text = failed == 0
            ? $"已重命名 {renamed} 个文件（可随时「撤销上一次」）"
            : $"成功 {renamed} 个，失败 {failed} 个";
    }

    private void OnUndoClick(object sender, RoutedEventArgs e)
    {
        var batch = _history.TakeLast();
        // A null result means no batch is available to undo.
        if (batch is null)
        {
            StatusText.Text = "没有可撤销的重命名记录";
            return;
        }

        var undone = 0;
        var skipped = 0;
        foreach (var r in batch.Entries)
        {
            try
            {
                // A file is restored only when the renamed file still exists and the original name
                // is free, so undo never overwrites a file. A case-only rename finds its own file
                // under the original name, which counts as free, as it does when applying.
                if (File.Exists(r.Renamed) && (!File.Exists(r.Original)
                        || string.Equals(r.Original, r.Renamed, StringComparison.OrdinalIgnoreCase)))
                {
                    File.Move(r.Renamed, r.Original);
                    // The source set follows the restored path, so the preview lists the file
                    // under its original name again.
                    _sourcePaths.Remove(r.Renamed);
                    _sourcePaths.Add(r.Original);
                    undone++;
                }
                else
                {
                    skipped++;
                }
            }
            catch
            {
                // Any error while moving counts as skipped, so one failure does not stop the
                // remaining records.
                skipped++;
            }
        }

        RebuildPreview();
        StatusText.Text = skipped == 0
            ? $"已撤销，恢复 {undone} 个文件的原名称"
            : $"已恢复 {undone} 个，跳过 {skipped} 个（文件已变动）";
    }
}
