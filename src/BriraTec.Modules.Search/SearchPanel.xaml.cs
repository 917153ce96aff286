using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BriraTec.Core.Search;
using Microsoft.Win32;

namespace BriraTec.Modules.Search;

/// <summary>
/// 文件搜索面板：关键词边输边搜、条件筛选、结果与预览、历史与收藏、建立索引与索引设置。
/// </summary>
public partial class SearchPanel : UserControl
{
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff", ".ico" };
    private static readonly HashSet<string> TextExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".txt", ".md", ".csv", ".log", ".json", ".xml", ".ini", ".yaml", ".yml", ".cs", ".py", ".js", ".html", ".css", ".bat", ".ps1" };

    private readonly SearchModule _module;
    // 后台建立索引时定时刷新引擎状态
    private readonly DispatcherTimer _engineTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private CancellationTokenSource? _searchCts;
    // 构造期间控件触发的事件不应开始搜索或改写设置
    private bool _ready;

    public SearchPanel(SearchModule module)
    {
        InitializeComponent();
        _module = module;
        DriveCombo.Items.Add("全部");
        // The drive name is cut to its first character, so "C:\" becomes "C". ReadFilters passes
        // this bare letter as the drive filter, and index 0 ("全部") means no drive filter at all.
        foreach (var drive in DriveInfo.GetDrives()) DriveCombo.Items.Add(drive.Name[..1]);
        DriveCombo.SelectedIndex = 0;
        PreviewCheck.IsChecked = module.PreviewEnabled;
        ShowPreviewArea(module.PreviewEnabled);
        RootsBox.Text = module.IndexRootsText;
        IndexExtensionsBox.Text = module.IndexExtensionsText;
        NetworkCheck.IsChecked = module.IncludeNetworkDrives;
        NetworkHintText.Text = SearchModule.NetworkHint;
        RefreshLists();
        _engineTimer.Tick += (_, _) => RefreshEngine();
        Loaded += (_, _) =>
        {
            RefreshEngine();
            _engineTimer.Start();
            KeywordBox.Focus();
        };
        Unloaded += (_, _) => _engineTimer.Stop();
        _ready = true;
    }

    // ================= 搜索 =================

    private void OnKeywordChanged(object sender, RoutedEventArgs e)
    {
        FavoriteButton.Content = _module.IsFavorite(KeywordBox.Text) ? "★ 已收藏" : "☆ 收藏";
        RunSearch();
    }

    private void OnFilterChanged(object sender, RoutedEventArgs e) => RunSearch();

    /// <summary>
    /// Each call replaces _searchCts but keeps its own token in cts. A later call cancels this one,
    /// and the check after the search drops its results, so only the newest keyword reaches the
    /// list.
    /// </summary>
    private async void RunSearch()
    {
        if (!_ready) return;
        // 新的输入取消上一次还没完成的搜索
        _searchCts?.Cancel();
        var cts = _searchCts = new CancellationTokenSource();
        var keyword = KeywordBox.Text.Trim();
        // An empty or blank keyword clears the list without searching. The previous search has
        // already been cancelled above, so it cannot refill the list later.
        if (keyword.Length == 0)
        {
            ResultList.ItemsSource = null;
            StatusText.Text = "";
            return;
        }
        SearchFilters filters;
        try
        {
            // ReadFilters throws FormatException when a size box holds something double.Parse
            // rejects. The search is skipped and the old results stay in the list.
            filters = ReadFilters();
        }
        catch (FormatException)
        {
            StatusText.Text = "大小请填写数字（KB）";
            return;
        }
        try
        {
            // 稍等片刻再搜，连续输入时只有最后一次真正执行
            await Task.Delay(200, cts.Token);
            var response = await Task.Run(() => _module.Search(keyword, filters, cts.Token), cts.Token);
            // The search can finish after a newer keyword cancelled it. Checking the token here
            // keeps a stale response from replacing newer results.
            if (!cts.IsCancellationRequested) ShowResponse(response);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            StatusText.Text = "搜索失败：" + ex.Message;
        }
        // This runs on success, failure and cancellation alike, so the engine status shown tracks
        // whatever the search triggered.
        RefreshEngine();
    }

    /// <summary>SearchFilters.Match expects extensions in lower case without dots and a bare drive letter.</summary>
    private SearchFilters ReadFilters() => new()
    {
        Extensions = SearchIndexDefaults.ParseExtensions(ExtensionFilterBox.Text) is { Count: > 0 } set ? set.ToList() : null,
        MinSize = ReadKilobytes(MinSizeBox.Text),
        MaxSize = ReadKilobytes(MaxSizeBox.Text),
        FromDate = FromDatePicker.SelectedDate,
        ToDate = ToDatePicker.SelectedDate,
        Drive = DriveCombo.SelectedIndex > 0 ? (string)DriveCombo.SelectedItem : null,
        Scope = ScopeCombo.SelectedIndex == 1 ? SearchMatchScope.FileName : SearchMatchScope.All
    };

    /// <summary>
    /// The text is read as kilobytes and turned into bytes, truncating any fraction: "1.5" gives
    /// 1536 and "0.001" gives 1. Blank text means no limit.
    /// </summary>
    private static long? ReadKilobytes(string text) =>
        string.IsNullOrWhiteSpace(text) ? null : (long)(double.Parse(text.Trim()) * 1024);

    private void ShowResponse(SearchResponse response)
    {
        ResultList.ItemsSource = response.Results;
        // When the response carries an error, it replaces the count message rather than being
        // added to it.
        var parts = new List<string> { response.Error ?? $"找到 {response.Results.Count:N0} 项，用时 {response.ElapsedMs} 毫秒" };
        if (response.TimedOut) parts.Add("搜索超时，结果可能不完整");
        if (response.Note is not null) parts.Add(response.Note);
        StatusText.Text = string.Join("；", parts);
    }

    private void RefreshEngine()
    {
        EngineText.Text = _module.EngineStatus;
        // Once cancellation is requested, the cancel button stays disabled while the build winds
        // down.
        CancelBuildButton.IsEnabled = _module.IsBuildingIndex && !_module.IsBuildCancellationRequested;
        BuildProgress.Visibility = _module.IsBuildingIndex ? Visibility.Visible : Visibility.Collapsed;
    }

    // ================= 结果：打开与预览 =================

    private void OnOpenClick(object sender, RoutedEventArgs e)
    {
        if (ResultList.SelectedItem is not SearchResult result) return;
        RememberKeyword();
        // UseShellExecute lets the shell open the file with the app associated with it, rather
        // than running it as an executable.
        Launch(new ProcessStartInfo(result.FullPath) { UseShellExecute = true });
    }

    private void OnOpenFolderClick(object sender, RoutedEventArgs e)
    {
        if (ResultList.SelectedItem is not SearchResult result) return;
        RememberKeyword();
        // 打开所在文件夹并选中该项
        Launch(new ProcessStartInfo("explorer.exe", $"/select,\"{result.FullPath}\""));
    }

    private void Launch(ProcessStartInfo info)
    {
        try
        {
            Process.Start(info);
        }
        catch (Exception ex)
        {
            StatusText.Text = "打开失败：" + ex.Message;
        }
    }

    private void OnResultSelected(object sender, SelectionChangedEventArgs e) => ShowPreview();

    private void ShowPreview()
    {
        PreviewImage.Source = null;
        PreviewTextBox.Text = "";
        // The old preview is cleared first, so an unsupported, failed or directory item never
        // shows the previous file's content.
        if (!_module.PreviewEnabled || ResultList.SelectedItem is not SearchResult { IsDirectory: false } result) return;
        var extension = Path.GetExtension(result.FullPath);
        try
        {
            if (ImageExtensions.Contains(extension))
            {
                var image = new BitmapImage();
                image.BeginInit();
                // 读完即释放文件，缩小解码省内存
                image.CacheOption = BitmapCacheOption.OnLoad;
                // Only the width is set, so the decoder keeps the aspect ratio.
                image.DecodePixelWidth = 600;
                image.UriSource = new Uri(result.FullPath);
                image.EndInit();
                PreviewImage.Source = image;
            }
            else if (TextExtensions.Contains(extension))
                PreviewTextBox.Text = string.Join("\n", File.ReadLines(result.FullPath).Take(100));
            else
                PreviewTextBox.Text = "此类文件暂不支持预览";
        }
        catch (Exception ex)
        {
            PreviewTextBox.Text = "无法预览：" + ex.Message;
        }
    }

    private void OnPreviewToggled(object sender, RoutedEventArgs e)
    {
        // Setting IsChecked in the constructor can raise this event, and it must not write the
        // setting back.
        if (!_ready) return;
        var enabled = PreviewCheck.IsChecked == true;
        _module.SetPreviewEnabled(enabled);
        ShowPreviewArea(enabled);
        ShowPreview();
    }

    private void ShowPreviewArea(bool enabled)
    {
        PreviewArea.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        // A zero width collapses the preview column so the results take the whole row.
        PreviewColumn.Width = new GridLength(enabled ? 300 : 0);
    }

    // ================= 历史与收藏 =================

    private void OnKeywordKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) RememberKeyword();
    }

    private void RememberKeyword()
    {
        // The raw box text is stored, not the trimmed keyword the search used.
        _module.AddHistory(KeywordBox.Text);
        RefreshLists();
    }

    private void RefreshLists()
    {
        HistoryList.ItemsSource = _module.History;
        FavoriteList.ItemsSource = _module.Favorites;
        FavoriteButton.Content = _module.IsFavorite(KeywordBox.Text) ? "★ 已收藏" : "☆ 收藏";
    }

    private void OnFavoriteClick(object sender, RoutedEventArgs e)
    {
        _module.ToggleFavorite(KeywordBox.Text);
        RefreshLists();
    }

    private void OnKeywordListDoubleClick(object sender, RoutedEventArgs e)
    {
        if (((ListBox)sender).SelectedItem is string keyword) KeywordBox.Text = keyword;
    }

    private void OnRemoveHistoryClick(object sender, RoutedEventArgs e)
    {
        if (HistoryList.SelectedItem is not string keyword) return;
        _module.RemoveHistory(keyword);
        RefreshLists();
    }

    private void OnClearHistoryClick(object sender, RoutedEventArgs e)
    {
        _module.ClearHistory();
        RefreshLists();
    }

    private void OnRemoveFavoriteClick(object sender, RoutedEventArgs e)
    {
        if (FavoriteList.SelectedItem is not string keyword) return;
        _module.RemoveFavorite(keyword);
        RefreshLists();
    }

    // ================= 建立索引与索引设置 =================

    private async void OnBuildClick(object sender, RoutedEventArgs e)
    {
        BuildButton.IsEnabled = false;
        // 进度来自后台线程，切回界面线程再显示
        var build = _module.BuildIndexAsync(progress => Dispatcher.BeginInvoke(() => BuildText.Text = progress.Message));
        RefreshEngine();
        // The string BuildIndexAsync returns replaces the last progress message.
        BuildText.Text = await build;
        BuildButton.IsEnabled = true;
        RefreshEngine();
    }

    private void OnCancelBuildClick(object sender, RoutedEventArgs e)
    {
        _module.CancelBuildIndex();
        RefreshEngine();
    }

    private void OnSaveSettingsClick(object sender, RoutedEventArgs e)
    {
        // The module may normalize the input, so both boxes are reread to show what was actually
        // saved.
        var changed = _module.SaveIndexSettings(RootsBox.Text, IndexExtensionsBox.Text, NetworkCheck.IsChecked == true);
        RootsBox.Text = _module.IndexRootsText;
        IndexExtensionsBox.Text = _module.IndexExtensionsText;
        StatusText.Text = changed ? "索引范围已更改，稍后会在后台重建索引" : "索引设置没有变化";
    }

    private void OnBrowseLocationClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "选择要索引的位置" };
        // InitialDirectory is set only when the typed path exists.
        if (Directory.Exists(LocationBox.Text.Trim())) dialog.InitialDirectory = LocationBox.Text.Trim();
        if (dialog.ShowDialog(Window.GetWindow(this)) == true) LocationBox.Text = dialog.FolderName;
    }

    private void OnAddLocationClick(object sender, RoutedEventArgs e)
    {
        var location = LocationBox.Text.Trim();
        if (location.Length == 0) return;
        // A trailing ';' is dropped before appending so the list never gets an empty entry. For
        // example, "C:\a;" plus "D:\b" gives "C:\a;D:\b".
        var roots = RootsBox.Text.Trim().TrimEnd(';');
        RootsBox.Text = roots.Length == 0 ? location : roots + ";" + location;
        LocationBox.Text = "";
    }
}
