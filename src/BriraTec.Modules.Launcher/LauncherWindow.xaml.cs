/*
 * Popup search window that loads the catalog off the UI thread and then filters it on every
 * keystroke into ResultList, at most 80 hits. _catalogReady gates RefreshResults, so typing before
 * a load finishes shows nothing, and _loading stops loads from overlapping. Keys in the keyword
 * box move the selection, launch the item or close the window. A right-click menu adds the item to
 * the host's quick actions or copies its target. BuildQuickActionDraft turns a target into a url,
 * folder, command, program or file draft.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using BriraTec.Core.Modules;

namespace BriraTec.Modules.Launcher;

/// <summary>LauncherWindow：弹出的检索小窗口</summary>
public partial class LauncherWindow : Window
{
    /// <summary>
    /// Becomes true only after a catalog load succeeds; Refresh and alias edits set it back to
    /// false.
    /// </summary>
    private bool _catalogReady;
    private bool _loading;
    private readonly Action? _onBack;
    private readonly Action<Window>? _onManageAliases;
    private readonly IModuleHost? _host;
    /// <summary>
    /// Built once and reused: index 0 is the quick-actions entry and index 1 is copy-target, and
    /// UpdateMenuState and the constructor rely on those positions.
    /// </summary>
    private readonly ContextMenu _itemMenu = new();

    public LauncherWindow(
        Action? onBack = null,
        Action<Window>? onManageAliases = null,
        IModuleHost? host = null)
    {
        InitializeComponent();
        _onBack = onBack;
        _onManageAliases = onManageAliases;
        _host = host;
        // Starts empty rather than null, so the list shows no rows until the catalog is ready.
        ResultList.ItemsSource = Array.Empty<LauncherItem>();

        // 一条带图标列的行模板
        ResultList.ItemTemplate = BuildTemplate();
        _itemMenu.Items.Add(new MenuItem { Header = "添加到快捷功能" });
        ((MenuItem)_itemMenu.Items[0]).Click += OnAddToQuickActionsClick;
        _itemMenu.Items.Add(new MenuItem { Header = "复制目标" });
        ((MenuItem)_itemMenu.Items[1]).Click += OnCopyTargetClick;
        ResultList.PreviewMouseRightButtonDown += OnResultRightClick;

        StatusText.Text = "正在整理清单…";
        KeywordBox.Focus();
        // Loading starts once the window has loaded; until then RefreshResults ignores keyword
        // edits.
        Loaded += async (_, _) => await LoadCatalogAsync();
    }

    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        _onBack?.Invoke();
        Close();
    }

    // ==================== 清单 ====================

    /// <summary>整理清单（在后台线程里做）</summary>
    private async Task LoadCatalogAsync()
    {
        // A load requested while another runs is dropped, not queued; the running load will still
        // set _catalogReady when it finishes.
        if (_loading)
        {
            return;
        }
        _loading = true;
        StatusText.Text = "正在整理清单…";
        try
        {
            // LauncherCatalog.All() runs on a thread-pool thread and only its count comes back;
            // the await resumes on the UI thread, so the control updates below are allowed.
            var count = await Task.Run(() => LauncherCatalog.All().Count);
            _catalogReady = true;
            // RefreshResults writes its own match status first; the next line replaces it with the
            // catalog total, which stays until the next keystroke.
            RefreshResults();
            StatusText.Text = $"共 {count} 项可搜索（{DateTime.Now:HH:mm} 整理）";
        }
        catch (Exception ex)
        {
            // On failure _catalogReady is left unchanged, so after a refresh it stays false and
            // typing shows no results.
            StatusText.Text = "整理清单失败：" + ex.Message;
        }
        finally
        {
            _loading = false;
        }
    }

    private void RefreshResults()
    {
        if (!_catalogReady)
        {
            return;
        }
        // Asks for at most 80 matches for the current text; preselecting the first hit lets Enter
        // launch it without any arrow keys.
        var items = LauncherCatalog.Search(KeywordBox.Text, 80);
        ResultList.ItemsSource = items;
        if (items.Count > 0)
        {
            ResultList.SelectedIndex = 0;
        }
        StatusText.Text = items.Count == 0
            ? "没有匹配项：换个更短的关键词，或去「设置」里找"
            : $"匹配 {items.Count} 项";
    }

    /// <summary>一条带图标列的行：圆角底上放 Segoe 字形</summary>
    private static DataTemplate BuildTemplate()
    {
        var template = new DataTemplate();
        // Row layout: a 24×24 icon cell docked left, with the name and detail stack filling the
        // rest.
        var root = new FrameworkElementFactory(typeof(DockPanel));
        root.SetValue(MarginProperty, new Thickness(4, 3, 4, 3));

        var icon = new FrameworkElementFactory(typeof(Grid));
        icon.SetValue(WidthProperty, 24.0);
        icon.SetValue(HeightProperty, 24.0);
        icon.SetValue(MarginProperty, new Thickness(0, 0, 8, 0));
        icon.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        icon.SetValue(DockPanel.DockProperty, Dock.Left);

        var iconBack = new FrameworkElementFactory(typeof(Border));
        iconBack.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        iconBack.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(34, 0x80, 0x80, 0x80)));

        // 字形垫底，有真实文件图标时盖在上面
        var glyph = new FrameworkElementFactory(typeof(TextBlock));
        glyph.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(LauncherItem.IconGlyph)));
        glyph.SetValue(TextBlock.FontSizeProperty, 12.0);
        glyph.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        glyph.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        iconBack.AppendChild(glyph);
        icon.AppendChild(iconBack);

        // Later Grid children draw on top, so the image covers the glyph; when IconSource is null,
        // only the glyph shows.
        var iconImage = new FrameworkElementFactory(typeof(System.Windows.Controls.Image));
        iconImage.SetBinding(System.Windows.Controls.Image.SourceProperty,
            new System.Windows.Data.Binding(nameof(LauncherItem.IconSource)));
        iconImage.SetValue(WidthProperty, 24.0);
        iconImage.SetValue(HeightProperty, 24.0);
        iconImage.SetValue(System.Windows.Controls.Image.StretchProperty, Stretch.Uniform);
        icon.AppendChild(iconImage);
        root.AppendChild(icon);

        var stack = new FrameworkElementFactory(typeof(StackPanel));
        stack.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        var name = new FrameworkElementFactory(typeof(TextBlock));
        name.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(LauncherItem.Name)));
        name.SetValue(TextBlock.FontSizeProperty, 13.0);
        var detail = new FrameworkElementFactory(typeof(TextBlock));
        detail.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(LauncherItem.Detail)));
        detail.SetValue(TextBlock.FontSizeProperty, 11.0);
        detail.SetValue(MarginProperty, new Thickness(0, 2, 0, 0));
        detail.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88)));
        stack.AppendChild(name);
        stack.AppendChild(detail);
        root.AppendChild(stack);

        template.VisualTree = root;
        return template;
    }

    private void OnKeywordChanged(object sender, TextChangedEventArgs e) => RefreshResults();

    private void OnKeywordKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                Launch(ResultList.SelectedItem as LauncherItem);
                e.Handled = true;
                break;
            case Key.Down when ResultList.Items.Count > 0:
                // Clamped at the last row, so with 3 items and index 2 it stays at 2; from no
                // selection (-1) it moves to 0. Handling the key keeps the TextBox from acting on
                // it.
                ResultList.SelectedIndex = Math.Min(ResultList.Items.Count - 1, ResultList.SelectedIndex + 1);
                ResultList.ScrollIntoView(ResultList.SelectedItem);
                e.Handled = true;
                break;
            case Key.Up when ResultList.Items.Count > 0:
                // Clamped at 0: from index 0, or from no selection (-1), Math.Max gives 0.
                ResultList.SelectedIndex = Math.Max(0, ResultList.SelectedIndex - 1);
                ResultList.ScrollIntoView(ResultList.SelectedItem);
                e.Handled = true;
                break;
            case Key.Escape:
                Close();
                e.Handled = true;
                break;
        }
    }

    private void OnResultDoubleClick(object sender, MouseButtonEventArgs e) =>
        Launch(ResultList.SelectedItem as LauncherItem);

    private void OnRefreshClick(object sender, RoutedEventArgs e)
    {
        // Clears the catalog cache, turns searching off until the background load ends, and
        // discards the task; load errors end up in StatusText through LoadCatalogAsync.
        LauncherCatalog.Refresh();
        _catalogReady = false;
        _ = LoadCatalogAsync();
    }

    private void OnManageAliasesClick(object sender, RoutedEventArgs e)
    {
        if (_onManageAliases is null)
        {
            return;
        }
        // With the module's callback this blocks until the alias dialog closes, so the reload
        // below picks up the saved aliases.
        _onManageAliases(this);
        LauncherCatalog.Refresh();
        _catalogReady = false;
        _ = LoadCatalogAsync();
        KeywordBox.Focus();
    }

    private void Launch(LauncherItem? item)
    {
        if (item is null)
        {
            return;
        }
        item.Open();
        // The status shows the name after Open returns.
        StatusText.Text = "已打开：" + item.Name;
    }

    // ==================== 快捷功能 ====================

    /// <summary>右键结果项：弹出快捷功能与复制目标菜单</summary>
    private void OnResultRightClick(object sender, MouseButtonEventArgs e)
    {
        // Maps the clicked element back to its ListBoxItem; a click on empty space or on a
        // non-item row returns without a menu and leaves the event unhandled.
        if (ItemsControl.ContainerFromElement(ResultList, e.OriginalSource as DependencyObject) is not ListBoxItem container
            || container.DataContext is not LauncherItem item)
        {
            return;
        }
        // Selecting the item first is required: both menu handlers read ResultList.SelectedItem,
        // not the clicked element.
        ResultList.SelectedItem = item;
        UpdateMenuState(item);
        _itemMenu.PlacementTarget = container;
        _itemMenu.Placement = PlacementMode.MousePoint;
        _itemMenu.IsOpen = true;
        e.Handled = true;
    }

    /// <summary>动态更新菜单：已是快捷功能时改灰、改文字；未接入宿主时整体灰掉</summary>
    private void UpdateMenuState(LauncherItem item)
    {
        if (_itemMenu.Items[0] is not MenuItem quickMenu)
        {
            return;
        }
        // Membership is checked on the draft's target, which is the same form Add receives, so a
        // shell: item is looked up in its start-command form.
        var draft = BuildQuickActionDraft(item);
        var bridge = _host?.QuickActions;
        if (bridge is null)
        {
            quickMenu.Header = "添加到快捷功能（不可用）";
            quickMenu.IsEnabled = false;
            return;
        }
        var exists = bridge.ContainsTarget(draft.Target);
        quickMenu.Header = exists ? "已在快捷功能中" : "添加到快捷功能";
        quickMenu.IsEnabled = !exists;
    }

    private void OnAddToQuickActionsClick(object sender, RoutedEventArgs e)
    {
        if (ResultList.SelectedItem is not LauncherItem item)
        {
            return;
        }

        var bridge = _host?.QuickActions;
        if (bridge is null)
        {
            StatusText.Text = "当前环境下不能添加快捷功能。";
            return;
        }

        var draft = BuildQuickActionDraft(item);
        // The menu is refreshed only on success, which turns the entry grey as already added; the
        // message is shown either way.
        var (added, message) = bridge.Add(draft);
        StatusText.Text = message;
        if (added)
        {
            UpdateMenuState(item);
        }
    }

    private void OnCopyTargetClick(object sender, RoutedEventArgs e)
    {
        if (ResultList.SelectedItem is not LauncherItem item)
        {
            return;
        }
        // Up to three tries, each failure followed by a 40 ms sleep on the UI thread, so at most
        // 120 ms before reporting failure.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                Clipboard.SetText(item.Target);
                StatusText.Text = "已复制：" + item.Target;
                return;
            }
            catch
            {
                System.Threading.Thread.Sleep(40);
            }
        }
        StatusText.Text = "复制失败：剪贴板被别的程序占着。";
    }

    /// <summary>依结果项推「运行命令」卡片草稿：看目标是目录/文件/特殊类型</summary>
    private static QuickActionDraft BuildQuickActionDraft(LauncherItem item)
    {
        // A null target becomes empty, and the order of the checks decides the kind: URL, then
        // existing folder, then shell: or ms-settings: wrapped as a start command, then existing
        // file, and finally a raw command.
        var target = (item.Target ?? "").Trim();
        var lower = target.ToLowerInvariant();
        if (lower.StartsWith("http://") || lower.StartsWith("https://"))
        {
            return new QuickActionDraft(item.Name, "url", target, item.IconGlyph, item.IconPath);
        }
        if (Directory.Exists(target))
        {
            return new QuickActionDraft(item.Name, "folder", target, item.IconGlyph);
        }
        if (lower.StartsWith("shell:") || lower.StartsWith("ms-settings:"))
        {
            return new QuickActionDraft(item.Name, "command", "start \"\" " + target, item.IconGlyph);
        }
        if (File.Exists(target))
        {
            // For example, run.BAT gives .bat, a program with its own path as icon path, while
            // notes.txt gives a file with an empty icon path.
            var ext = Path.GetExtension(target).ToLowerInvariant();
            var isProgram = ext == ".exe" || ext == ".com" || ext == ".bat" || ext == ".cmd";
            return new QuickActionDraft(item.Name, isProgram ? "program" : "file", target, item.IconGlyph, isProgram ? target : "");
        }
        // Anything unmatched, including an empty target, becomes a command that uses the trimmed
        // target text as it is.
        return new QuickActionDraft(item.Name, "command", target, item.IconGlyph);
    }
}
