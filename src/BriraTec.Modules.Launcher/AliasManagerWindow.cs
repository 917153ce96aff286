/*
 * Edits a working list of LauncherAlias entries and pushes the whole list to the caller's callback
 * after every save or delete. The constructor copies the given aliases into an observable
 * collection bound to the list box. Selecting a row loads it into the form and records its
 * position in _editingIndex; -1 means the form describes a new entry. Save reads and validates the
 * form, then replaces the entry at _editingIndex or appends one, and calls Apply. Delete asks for
 * confirmation, removes the row, clears the form and calls Apply.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace BriraTec.Modules.Launcher;

/// <summary>
/// 自定义条目管理器：
/// 左边是条目列表，右边是编辑表单，并排显示；编辑完点「应用」马上生效。
/// </summary>
public partial class AliasManagerWindow : Window
{
    /// <summary>
    /// Working copy that the list box is bound to; the callback only ever receives snapshots of it.
    /// </summary>
    private readonly ObservableCollection<LauncherAlias> _list;
    private readonly Action<IReadOnlyList<LauncherAlias>> _onApply;
    /// <summary>
    /// -1 means Save appends; otherwise it is the position in _list that Save overwrites.
    /// </summary>
    private int _editingIndex = -1;

    public AliasManagerWindow(IEnumerable<LauncherAlias> aliases, Action<IReadOnlyList<LauncherAlias>> onApply)
    {
        InitializeComponent();
        _onApply = onApply;

        // The entries are copied into a new collection, so adding or removing rows here does not
        // change the caller's sequence.
        _list = new ObservableCollection<LauncherAlias>(aliases);
        AliasList.ItemsSource = _list;
        AliasList.DisplayMemberPath = "Display";
        HintText.Text = _list.Count == 0 ? "还没有自定义条目：点「新建」加一条。" : $"共 {_list.Count} 条";

        ResetForm();
    }

    /// <summary>表单清成「新建」状态。</summary>
    private void ResetForm()
    {
        _editingIndex = -1;
        // Clearing the selection raises OnAliasSelectionChanged with -1, which returns early, so
        // the form stays blank.
        AliasList.SelectedIndex = -1;
        NameBox.Text = "";
        KeysBox.Text = "";
        TargetBox.Text = "";
        CommentBox.Text = "";
        NameBox.Focus();
    }

    /// <summary>把表单读成一条 LauncherAlias；不合法就提示并返回 null。</summary>
    private LauncherAlias? ReadForm()
    {
        var name = NameBox.Text.Trim();
        var keys = KeysBox.Text.Trim();
        // Surrounding quotes are dropped, so a pasted "C:\Tools\app.exe" is stored as
        // C:\Tools\app.exe.
        var target = TargetBox.Text.Trim().Trim('"');
        var comment = CommentBox.Text.Trim();

        if (target.Length == 0)
        {
            MessageBox.Show(this, "「目标」不能为空。", "自定义条目", MessageBoxButton.OK, MessageBoxImage.Information);
            TargetBox.Focus();
            return null;
        }
        if (name.Length == 0 && keys.Length == 0)
        {
            MessageBox.Show(this, "「名称」和「关键词」至少要填一个。", "自定义条目", MessageBoxButton.OK, MessageBoxImage.Information);
            NameBox.Focus();
            return null;
        }

        // 名称空着就拿目标的文件名当名称，关键词空着就退回名称
        if (name.Length == 0) name = Path.GetFileName(target.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        // keys is non-empty here because the check above rejects a form with both fields empty.
        if (name.Length == 0) name = keys;
        if (keys.Length == 0) keys = name;

        return new LauncherAlias(name, keys, target, comment);
    }

    /// <summary>把整张表交给回调，让启动器面板那一侧即时生效。</summary>
    private void Apply()
    {
        HintText.Text = _list.Count == 0 ? "还没有自定义条目：点「新建」加一条。" : $"共 {_list.Count} 条";
        // ToList passes a snapshot, so later edits to _list do not change what the callback
        // already holds.
        _onApply(_list.ToList());
    }

    // ---- 事件 ------------------------------------------------------------

    private void OnAliasSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // -1 arrives when ResetForm clears the selection; returning keeps the blank form.
        if (AliasList.SelectedIndex < 0) return;
        _editingIndex = AliasList.SelectedIndex;
        var alias = _list[_editingIndex];
        NameBox.Text = alias.Name;
        KeysBox.Text = alias.Keys;
        TargetBox.Text = alias.Target;
        CommentBox.Text = alias.Comment;
    }

    private void OnNewClick(object sender, RoutedEventArgs e) => ResetForm();

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        var alias = ReadForm();
        if (alias is null) return;

        // An index outside the list falls through to appending instead of throwing.
        if (_editingIndex >= 0 && _editingIndex < _list.Count)
        {
            _list[_editingIndex] = alias;
        }
        else
        {
            _list.Add(alias);
            _editingIndex = _list.Count - 1;
        }
        // Reselecting the row raises the selection event again, which refills the form with the
        // saved values, including a defaulted name or keys.
        AliasList.SelectedIndex = _editingIndex;
        AliasList.ScrollIntoView(_list[_editingIndex]);
        Apply();
    }

    private void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        if (AliasList.SelectedIndex < 0)
        {
            MessageBox.Show(this, "先在左边选中要删除的条目。", "自定义条目", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var target = _list[AliasList.SelectedIndex];
        if (MessageBox.Show(this, $"确定删除「{target.Name}」吗？", "自定义条目", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        _list.RemoveAt(AliasList.SelectedIndex);
        // Removing a row shifts later indices, so the form is reset rather than left pointing at a
        // different entry.
        ResetForm();
        Apply();
    }

    private void OnBrowseFileClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择程序或文件",
            Filter = "程序|*.exe;*.com;*.bat;*.cmd;*.msc;*.cpl;*.lnk|所有文件|*.*",
            CheckFileExists = true,
        };
        if (dialog.ShowDialog(this) == true)
        {
            // Only the text box is filled; nothing is stored until Save is clicked.
            TargetBox.Text = dialog.FileName;
        }
    }

    private void OnBrowseFolderClick(object sender, RoutedEventArgs e)
    {
        // .NET 8 自带的系统 IFileDialog 封装，跟文件对话框同一个界面
        var dialog = new OpenFolderDialog { Title = "选择文件夹" };
        if (dialog.ShowDialog(this) == true)
        {
            TargetBox.Text = dialog.FolderName;
        }
    }

    /// <summary>
    /// Closing applies nothing extra, because every save or delete was already sent to the
    /// callback.
    /// </summary>
    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
