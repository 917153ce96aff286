/*
 * Defines the feature code strings, the free and member feature sets, a Chinese display name per
 * code, and a check for codes that need membership. Member repeats every Free code, so the member
 * set is a superset of the free one.
 */
namespace BriraTec.Core.Modules;

/// <summary>
/// 会员功能码（服务器 FeatureCatalog 为权威；此处为客户端常用常量与免费列表兜底）。
/// </summary>
public static class AccountFeatures
{
    public const string Screenshot = "screenshot";
    public const string Pin = "pin";
    public const string Ocr = "ocr";
    public const string TextTool = "texttool";
    public const string Search = "search";
    public const string Theme = "theme";
    public const string Manual = "manual";
    public const string Notice = "notice";
    public const string Bookmarks = "bookmarks";
    public const string Rename = "rename";
    public const string QuickActions = "quickactions";

    public const string BackgroundMotion = "backgroundmotion";

    /// <summary>免费功能（无会员可用）。</summary>
    public static readonly string[] Free =
    [
        Screenshot, Pin, Ocr, TextTool, Search, Theme, Manual, Notice
    ];

    /// <summary>付费会员功能。</summary>
    public static readonly string[] Member =
    [
        Screenshot, Pin, Ocr, TextTool, Search, Theme, Manual, Notice,
        Bookmarks, Rename, QuickActions, BackgroundMotion
    ];

    /// <summary>
    /// An unknown code falls back to the code itself, so any non-null input gives a non-null name.
    /// </summary>
    public static string DisplayName(string feature) => feature switch
    {
        Screenshot => "截图标注",
        Pin => "贴图",
        Ocr => "文字识别",
        TextTool => "文字加工",
        Search => "文件搜索",
        Theme => "主题背景",
        Manual => "使用手册",
        Notice => "公告",
        Bookmarks => "书签（含云同步）",
        Rename => "批量重命名",
        QuickActions => "我的动作",
        BackgroundMotion => "背景动画",
        _ => feature
    };

    /// <summary>
    /// True only for codes in Member and not in Free. For example, "rename" gives true, "ocr" gives
    /// false, and an unknown code gives false since it is in neither array.
    /// </summary>
    public static bool IsMemberOnly(string feature) =>
        Member.Contains(feature) && !Free.Contains(feature);
}
