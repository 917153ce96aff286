/*
 * LauncherAlias is the user-defined entry edited in the manager window; its Display text is
 * excluded from JSON serialization. LauncherItem is a result row: Score ranks how well a keyword
 * matches it, IconSource decodes its PNG once on first use, and Open launches its target.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json.Serialization;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BriraTec.Modules.Launcher;

/// <summary>一条自定义启动条目：别名 → 目标路径 / 网址 / 命令。目标可以是文件夹。</summary>
public sealed record LauncherAlias(string Name, string Keys, string Target, string Comment = "")
{
    /// <summary>
    /// If Name is "Notepad", Keys "np" and Comment empty, this gives "Notepad  ·  np"; if Keys is
    /// "notepad", case is ignored and only "Notepad" is shown.
    /// </summary>
    [JsonIgnore]
    public string Display => (Keys.Length > 0 && !string.Equals(Keys, Name, StringComparison.OrdinalIgnoreCase)
        ? Name + "  ·  " + Keys
        : Name) + (Comment.Length > 0 ? "  ·  " + Comment : "");
}

public sealed class LauncherItem
{
    private ImageSource? _iconSource;
    /// <summary>
    /// A separate flag lets a null result (no PNG or a failed decode) be cached too, so it is not
    /// retried.
    /// </summary>
    private bool _iconDecoded;
    public string Name { get; init; } = "";
    public string Detail { get; init; } = "";
    public string Target { get; init; } = "";
    public string Keywords { get; init; } = "";
    public LauncherKind Kind { get; init; }
    internal string IconPath { get; set; } = "";
    internal byte[]? IconPng { get; set; }

    /// <summary>
    /// A one-character fallback shown when there is no icon; an empty name gives "•".
    /// </summary>
    public string IconGlyph => Name.Length > 0 ? Name[..1] : "•";

    /// <summary>
    /// 把图标 PNG 解码成小图给结果行。
    /// 第一次用到才解码，之后直接用缓存。
    /// </summary>
    public ImageSource? IconSource
    {
        get
        {
            if (_iconDecoded)
            {
                return _iconSource;
            }
            // Set before decoding so that an exception is not retried on the next read.
            _iconDecoded = true;
            var png = IconPng;
            if (png is null || png.Length == 0)
            {
                return _iconSource = null;
            }
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;          // 加载时一次读完，不留着流
                image.StreamSource = new MemoryStream(png);
                image.DecodePixelWidth = 32;                            // 只解码到 32px 宽，别把大图整张拉进内存
                image.EndInit();
                image.Freeze();                                         // 冻结后跨线程也能用
                _iconSource = image;
            }
            catch
            {
                _iconSource = null;
            }
            return _iconSource;
        }
    }

    /// <summary>
    /// Lower is better and -1 means no match. For Name "Notepad": "no" gives 0, "pad" gives 1, and
    /// a hit only in Keywords or Detail gives 2. An empty keyword gives 0 for every item.
    /// </summary>
    public int Score(string keyword)
    {
        if (Name.StartsWith(keyword, StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }
        if (Name.Contains(keyword, StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }
        if (Keywords.Contains(keyword, StringComparison.OrdinalIgnoreCase)
            || Detail.Contains(keyword, StringComparison.OrdinalIgnoreCase))
        {
            return 2;
        }
        return -1;
    }

    public void Open()
    {
        try
        {
            // Command 条目交给 cmd.exe 的 start 去跑；
            // 其余条目（本地路径或网址）交给 ShellExecute 按默认方式打开。
            var startInfo = Kind == LauncherKind.Command
                ? new ProcessStartInfo("cmd.exe", "/c start \"\" " + Target)
                : new ProcessStartInfo(Target);
            // Shell execution lets documents, folders and URLs open with their default handler,
            // not only executables.
            startInfo.UseShellExecute = true;
            Process.Start(startInfo);
        }
        catch
        {
            // 打不开也不能让面板崩掉；吞掉
        }
    }
}
