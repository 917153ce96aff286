/*
 * Hosts the OCR workflow inside a user control. An image comes from a screen capture or an
 * open-file dialog, goes through the module's RecognizeAsync into an editable result box, and can
 * then be reworked with the OcrTextTools helpers. Every action reports in one status line. The
 * module passed to the constructor is the only source of language, quota, model and capture state.
 * The Loaded handler pulls that state into the controls, and the download handler re-applies the
 * chosen language and model status once the files have arrived.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using BriraTec.Core.Modules;

namespace BriraTec.Modules.Ocr;

/// <summary>
/// OCR 工具集主面板：截图或选图→识别→结果文本处理。
/// 需要模型服务(<see cref="OcrModule"/>)。
/// </summary>
public partial class OcrPanel : UserControl
{
    private readonly OcrModule _module;

    public OcrPanel(OcrModule module)
    {
        InitializeComponent();
        _module = module;
        // Runs on every Loaded event, not just the first, so quota, language and model status are
        // read fresh whenever the panel is shown again.
        Loaded += (_, _) =>
        {
            QuotaText.Text = _module.GetQuotaText();
            SelectLanguageInUse();
            UpdateLanguageHint();
            RefreshModelStatus();
        };
    }

    /// <summary>
    /// Combo order is 0 Chinese, 1 English, 2 Mixed; any value other than English or Mixed selects
    /// index 0.
    /// </summary>
    private void SelectLanguageInUse() => LanguageCombo.SelectedIndex = _module.Language switch
    {
        OcrLanguage.English => 1,
        OcrLanguage.Mixed => 2,
        _ => 0,
    };

    /// <summary>
    /// Turns the combo index into a language and asks the module to switch. On a refusal the combo
    /// keeps showing the refused choice and the hint is not updated, until a successful download
    /// runs this method again.
    /// </summary>
    private void OnLanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        // Same index mapping as in SelectLanguageInUse, read in reverse; an index of -1 (no
        // selection) also maps to Chinese.
        var language = LanguageCombo.SelectedIndex switch
        {
            1 => OcrLanguage.English,
            2 => OcrLanguage.Mixed,
            _ => OcrLanguage.Chinese,
        };

        // 切到未下载模型的语言时切换失败并给出提示
        if (!_module.SetLanguage(language))
        {
            StatusText.Text = "语言模型不可用，请先下载模型";
            return;
        }
        UpdateLanguageHint();
        StatusText.Text = "识别语言已切换";
    }

    private void UpdateLanguageHint()
    {
        LanguageHint.Text = _module.Language switch
        {
            OcrLanguage.English => "使用英文识别模型",
            OcrLanguage.Mixed => "中文模型（含英文识别）",
            _ => "使用中文识别模型",
        };
    }

    /// <summary>
    /// Three outcomes are possible. Without a model manager local OCR is off and the download
    /// button is hidden. A ready manager also hides the button. Otherwise the button shows and the
    /// missing files are listed.
    /// </summary>
    private void RefreshModelStatus()
    {
        var manager = _module.ModelManager;
        if (manager == null)
        {
            DownloadModelsButton.Visibility = Visibility.Collapsed;
            StatusText.Text = "本地 OCR 不可用";
            return;
        }

        if (manager.IsReady)
        {
            DownloadModelsButton.Visibility = Visibility.Collapsed;
            StatusText.Text = "本地模型已就绪，识别不限次数";
        }
        else
        {
            DownloadModelsButton.Visibility = Visibility.Visible;
            // Each missing file name is cut at its first dot, so "rec.model.onnx" would be listed
            // as "rec"; the names are joined with the Chinese enumeration comma.
            var missing = string.Join("、", manager.MissingFiles.Select(f => f.Split('.')[0]));
            StatusText.Text = $"本地模型未就绪（缺少：{missing}），点击「下载模型」（约 17MB）";
        }
    }

    private async void OnDownloadModelsClick(object sender, RoutedEventArgs e)
    {
        // Stays disabled for the whole download so a second click cannot start another one;
        // finally turns it back on.
        DownloadModelsButton.IsEnabled = false;
        StatusText.Text = "正在下载 OCR 模型，请稍候…";

        // 进度回调切到 UI 线程更新提示（文件名 + 百分比）
        var currentFile = "";
        // Progress<T> is created here on the UI thread, so its callback runs there. Reports that
        // arrive before the first file name is known are dropped, because currentFile is still
        // empty.
        var progress = new System.Progress<double>(percent =>
        {
            if (!string.IsNullOrEmpty(currentFile))
            {
                // The percent is rounded to a whole number, so 42.6 shows as 43.
                StatusText.Text = $"正在下载 {currentFile}（{percent:0}%）…";
            }
        });

        var ok = false;
        try
        {
            // The per-file callback uses Dispatcher.Invoke, which blocks the downloading thread
            // until currentFile and the 0% line have been set on the UI thread.
            ok = await _module.DownloadModelsAsync(
                file => Dispatcher.Invoke(() =>
                {
                    currentFile = file;
                    StatusText.Text = $"正在下载 {file}（0%）…";
                }),
                progress);

            // A false result without an exception gives only a status message; only an exception
            // also opens the message box.
            StatusText.Text = ok
                ? "模型下载完成，可以开始识别了"
                : "模型下载失败，请检查网络后重试";
        }
        catch (System.Exception ex)
        {
            StatusText.Text = "模型下载失败，已尝试的下载源都不通，详情见弹窗";
            MessageBox.Show(Window.GetWindow(this), ex.Message, "OCR 模型下载失败",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            DownloadModelsButton.IsEnabled = true;
            // Only on success: the language picked while its models were missing is applied, or the
            // combo goes back to the one in use if it is still refused, and the model status is
            // refreshed. After a failure the failure message stays visible.
            if (ok)
            {
                OnLanguageChanged(LanguageCombo, null!);
                SelectLanguageInUse();
                RefreshModelStatus();
            }
        }
    }

    private async void OnCaptureRecognizeClick(object sender, RoutedEventArgs e)
    {
        // The host may be null, and so may its screenshot service; both cases end in the same
        // message.
        var screenshot = _module.Host?.Screenshot;
        if (screenshot == null)
        {
            StatusText.Text = "截图服务不可用";
            return;
        }

        var captured = await screenshot.CaptureAsync();
        if (captured == null) return; // 用户取消

        await RunRecognizeAsync(captured.Image);
    }

    private async void OnPickFileClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp|所有文件|*.*",
            Title = "选择要识别的图片",
        };
        if (dialog.ShowDialog() != true) return;

        var bitmap = new BitmapImage();
        try
        {
            bitmap.BeginInit();
            // OnLoad decodes the whole file during EndInit, so an unreadable file throws inside
            // this try and the file is not held open afterwards.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new System.Uri(dialog.FileName);
            bitmap.EndInit();
        }
        catch (System.Exception ex)
        {
            // A file that is not an image, or that cannot be read, is reported instead of crashing.
            StatusText.Text = "无法读取图片：" + ex.Message;
            return;
        }

        await RunRecognizeAsync(bitmap);
    }

    private async System.Threading.Tasks.Task RunRecognizeAsync(BitmapSource image)
    {
        StatusText.Text = "正在识别…";
        var result = await _module.RecognizeAsync(image);
        if (result.Success)
        {
            ResultBox.Text = result.Text;
            StatusText.Text = $"识别完成，耗时 {result.ElapsedMs} ms";
        }
        else
        {
            // On failure the previous result is cleared, so it cannot be taken for this image's
            // text.
            ResultBox.Text = "";
            StatusText.Text = "识别失败：" + result.Error;
        }
        // The quota is re-read after both success and failure.
        QuotaText.Text = _module.GetQuotaText(); // 限额更新
    }

    private void OnCopyResultClick(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(ResultBox.Text)) return;
        Clipboard.SetText(ResultBox.Text);
        StatusText.Text = "识别结果已复制";
    }

    private void OnClearClick(object sender, RoutedEventArgs e)
    {
        ResultBox.Text = "";
        StatusText.Text = "";
    }

    private void OnSmartFormatClick(object sender, RoutedEventArgs e)
    {
        ResultBox.Text = OcrTextTools.SmartFormat(ResultBox.Text);
        StatusText.Text = "已智能排版";
    }

    private void OnAffixClick(object sender, RoutedEventArgs e)
    {
        var dialog = new AffixDialog(Window.GetWindow(this));
        if (dialog.ShowDialog() == true)
        {
            ResultBox.Text = OcrTextTools.AddAffixes(ResultBox.Text, dialog.Prefix, dialog.Suffix, dialog.PerLine);
            StatusText.Text = "已添加前后缀";
        }
    }

    private void OnFindReplaceClick(object sender, RoutedEventArgs e)
    {
        var dialog = new FindReplaceDialog(Window.GetWindow(this));
        // Can fire many times while the modal dialog is open. Each run works on the current box
        // text, so a repeated request acts on text that has already been replaced. The replacement
        // and the case option are read again on each run.
        dialog.ReplaceRequested += find =>
        {
            var replaced = OcrTextTools.ReplaceAll(ResultBox.Text, find, dialog.Replace,
                dialog.CaseSensitive, out var count);
            ResultBox.Text = replaced;
            dialog.ReportResult(replaced, find, dialog.Replace, count);
        };
        dialog.ShowDialog();
    }

    private void OnRemoveBlankLinesClick(object sender, RoutedEventArgs e)
    {
        ResultBox.Text = OcrTextTools.RemoveBlankLines(ResultBox.Text);
        StatusText.Text = "已删除空行";
    }

    private void OnTrimLinesClick(object sender, RoutedEventArgs e)
    {
        ResultBox.Text = OcrTextTools.TrimLines(ResultBox.Text);
        StatusText.Text = "已按行清理";
    }

    private void OnRegexReplaceClick(object sender, RoutedEventArgs e)
    {
        var dialog = new RegexReplaceDialog(ResultBox.Text) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true) return;

        // The error output is discarded; only the count decides which message is shown.
        ResultBox.Text = OcrTextTools.RegexReplaceAll(ResultBox.Text, dialog.Pattern, dialog.Replacement,
            out _, out var count);
        StatusText.Text = count > 0 ? $"已正则替换 {count} 处" : "正则替换完成（无匹配）";
    }
}
