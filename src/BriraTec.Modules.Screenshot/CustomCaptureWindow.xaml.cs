/*
 * Runs a dialog that collects a custom capture width, height and delay, and keeps a list of
 * reusable size templates stored as JSON in the "screenshot" settings group. The constructor fills
 * the boxes from saved settings, or from 800, 600 and 0 when there is no host, then loads the
 * templates and binds them to the combo box. Saving or deleting a template edits the in-memory
 * list, writes it back with SaveTemplates and rebinds it with RefreshCombo. Start checks the size
 * with TryReadSize, clamps the delay, stores all three values and sets Request before closing with
 * a true result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using BriraTec.Core.Modules;

namespace BriraTec.Modules.Screenshot;

/// <summary>
/// 自定义截图尺寸窗口：填宽高 + 可选延迟，外加几个常用模板一键套用。
/// </summary>
public partial class CustomCaptureWindow : Window
{
    private const string Group = "screenshot";
    /// <summary>
    /// Checked only when a new size is added; overwriting an existing size or loading a longer
    /// saved list does not hit this limit.
    /// </summary>
    private const int MaxTemplates = 12;
    private readonly IModuleHost? _host;
    /// <summary>
    /// One list serves as the combo's ItemsSource and as the object that SaveTemplates serializes.
    /// </summary>
    private readonly List<CaptureTemplate> _templates = new();

    /// <summary>用户确认后产生的截图目标；窗口取消时为 null。</summary>
    public CaptureRequest? Request { get; private set; }

    public CustomCaptureWindow(IModuleHost? host = null)
    {
        InitializeComponent();
        _host = host;
        WidthBox.Text = (host?.Settings.Get(Group, "customWidth", 800) ?? 800).ToString(CultureInfo.InvariantCulture);
        HeightBox.Text = (host?.Settings.Get(Group, "customHeight", 600) ?? 600).ToString(CultureInfo.InvariantCulture);
        DelayBox.Text = (host?.Settings.Get(Group, "customDelay", 0) ?? 0).ToString(CultureInfo.InvariantCulture);
        LoadTemplates();
        RefreshCombo();
    }

    private void LoadTemplates()
    {
        _templates.Clear();
        var raw = _host?.Settings.Get(Group, "customTemplates", "") ?? "";
        // With no host or an empty setting, the four default templates are used.
        if (raw.Length == 0) { Defaults(); return; }
        try
        {
            // A stored "null" deserializes to null, and the pattern below skips both null and an
            // empty list.
            var loaded = JsonSerializer.Deserialize<List<CaptureTemplate>>(raw);
            if (loaded is { Count: > 0 }) _templates.AddRange(loaded);
        }
        catch { /* 损坏就回退到默认模板 */ }
        // Also catches a saved "[]". For example, if every template is deleted, "[]" is persisted,
        // and the next open loads the four defaults again.
        if (_templates.Count == 0) Defaults();
    }

    private void Defaults()
    {
        _templates.Add(new CaptureTemplate { Name = "1920 × 1080（全高清）", Width = 1920, Height = 1080 });
        _templates.Add(new CaptureTemplate { Name = "1366 × 768（笔记本）", Width = 1366, Height = 768 });
        _templates.Add(new CaptureTemplate { Name = "1280 × 720", Width = 1280, Height = 720 });
        _templates.Add(new CaptureTemplate { Name = "800 × 600", Width = 800, Height = 600 });
    }

    private void RefreshCombo()
    {
        // Clearing the source first makes the combo re-read the list, because assigning the same
        // List instance again would not refresh it.
        TemplateCombo.ItemsSource = null;
        TemplateCombo.ItemsSource = _templates;
        // The resulting null selection is ignored by OnTemplateSelected, so the size boxes keep
        // their values.
        TemplateCombo.SelectedIndex = -1;
        TemplateHint.Text = _templates.Count == 0
            ? "还没有模板：填好宽高后点「存为模板」。"
            : "选中模板即填入宽高；「存为模板」按当前宽高存一份（同名会覆盖）。";
    }

    private void SaveTemplates()
    {
        // Failures are swallowed, and without a host nothing is persisted.
        try { _host?.Settings.Set(Group, "customTemplates", JsonSerializer.Serialize(_templates)); }
        catch { /* 存不下就算了 */ }
    }

    private void OnTemplateSelected(object sender, SelectionChangedEventArgs e)
    {
        if (TemplateCombo.SelectedItem is not CaptureTemplate t) return;
        WidthBox.Text = t.Width.ToString(CultureInfo.InvariantCulture);
        HeightBox.Text = t.Height.ToString(CultureInfo.InvariantCulture);
    }

    private void OnSaveTemplateClick(object sender, RoutedEventArgs e)
    {
        if (!TryReadSize(out var w, out var h)) return;
        var name = $"{w} × {h}";
        // Templates are matched by size, not by name. Saving 1920 × 1080 renames the default "1920
        // × 1080（全高清）" to the plain "1920 × 1080" instead of adding a duplicate.
        var existing = _templates.FirstOrDefault(t => t.Width == w && t.Height == h);
        if (existing is not null) existing.Name = name;
        else
        {
            if (_templates.Count >= MaxTemplates) { Status("模板最多 12 个，先删掉不用的再加。"); return; }
            _templates.Add(new CaptureTemplate { Name = name, Width = w, Height = h });
        }
        SaveTemplates();
        RefreshCombo();
        // Reselecting fires OnTemplateSelected, which writes the same width and height back into
        // the boxes.
        TemplateCombo.SelectedItem = _templates.FirstOrDefault(t => t.Width == w && t.Height == h);
        Status("已存为模板 " + name);
    }

    private void OnDeleteTemplateClick(object sender, RoutedEventArgs e)
    {
        if (TemplateCombo.SelectedItem is not CaptureTemplate t) { Status("先在模板下拉框里选一个要删除的。"); return; }
        _templates.Remove(t);
        SaveTemplates();
        RefreshCombo();
        Status("已删除模板 " + t.Name);
    }

    private void OnStartClick(object sender, RoutedEventArgs e)
    {
        if (!TryReadSize(out var w, out var h)) return;

        var delay = 0;
        // Text that cannot be parsed leaves the delay at 0. Parsed values are clamped: "90"
        // becomes 60 and "-5" becomes 0.
        if (int.TryParse(DelayBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var d))
            delay = Math.Clamp(d, 0, 60);

        // Settings are written only here, so cancelling keeps the previous values.
        _host?.Settings.Set(Group, "customWidth", w);
        _host?.Settings.Set(Group, "customHeight", h);
        _host?.Settings.Set(Group, "customDelay", delay);

        Request = new CaptureRequest(w, h, delay);
        // Setting DialogResult closes a window that was shown modally.
        DialogResult = true;
    }

    private void OnCancelClick(object sender, RoutedEventArgs e) => DialogResult = false;

    private bool TryReadSize(out int width, out int height)
    {
        // Needed because the short-circuit below can skip the TryParse that assigns height.
        width = 0; height = 0;
        // Bounds are inclusive: 16 and 20000 pass, 15 fails. When height fails, width can still
        // hold its parsed value, but false is returned.
        if (!int.TryParse(WidthBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out width)
            || !int.TryParse(HeightBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out height)
            || width < 16 || height < 16 || width > 20000 || height > 20000)
        {
            Status("宽高要填 16 ~ 20000 之间的整数。");
            return false;
        }
        return true;
    }

    /// <summary>
    /// The message shares the hint line and is replaced by the default hint on the next
    /// RefreshCombo.
    /// </summary>
    private void Status(string message) => TemplateHint.Text = message;
}
