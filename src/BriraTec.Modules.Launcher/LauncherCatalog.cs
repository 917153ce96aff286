/*
 * Builds, caches and searches a list of launchable Windows entries. The sources are user aliases,
 * a fixed table of system commands, settings-page URIs, System32 .cpl and .msc files, apps
 * reported by PowerShell's Get-StartApps, Start-menu shortcuts and uninstall registry entries.
 * All() builds the list lazily under one lock and keeps it until SetUserAliases or Refresh clears
 * it, so the next All() or Search pays for a rebuild. Build joins the sources in priority order
 * and drops repeated entries by target and by name-plus-detail. It then turns each kept entry's
 * icon path into PNG bytes through SHGetFileInfo. Search ranks entries with LauncherItem.Score.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace BriraTec.Modules.Launcher;

public static class LauncherCatalog
{
    /// <summary>
    /// Asks SHGetFileInfo to return an icon handle in hIcon. The caller owns that handle and must
    /// release it with DestroyIcon, which ExtractIconPng does in its finally block.
    /// </summary>
    private const uint SHGFI_ICON = 256u;
    private const uint SHGFI_LARGEICON = 0u;

    /// <summary>
    /// Guards both _items and _aliases. Every public member that reads or writes them takes this
    /// lock. Because Build runs inside All's lock, AliasItems can read _aliases without locking
    /// again.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Null means "not built yet". All fills it on demand, and setting it back to null is the only
    /// way to force a rebuild.
    /// </summary>
    private static List<LauncherItem>? _items;
    /// <summary>
    /// Never null: SetUserAliases always replaces it with either a filtered list or an empty one.
    /// </summary>
    private static List<LauncherAlias> _aliases = new();

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(IntPtr hIcon);

    /// <summary>
    /// Sequential Unicode layout so the marshalled struct matches the wide SHGetFileInfo signature.
    /// The inline fixed-size string buffers make Marshal.SizeOf report the full size passed as
    /// cbFileInfo.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    /// <summary>设置用户自定义别名。</summary>
    public static void SetUserAliases(IEnumerable<LauncherAlias>? aliases)
    {
        lock (Sync)
        {
            // Aliases with an empty Target or empty Keys are dropped, and a null argument yields
            // an empty list. ToList runs the filter now, so the stored list does not re-read the
            // caller's sequence later.
            _aliases = aliases?.Where(a => a.Target.Length > 0 && a.Keys.Length > 0).ToList() ?? new List<LauncherAlias>();
            // Alias entries are copied into the built list by AliasItems, so the cached list must
            // be discarded for new aliases to appear.
            _items = null; // 别名变了,下次重新构建
        }
    }

    public static IReadOnlyList<LauncherAlias> UserAliases
    {
        // Returns a new list on each call, so callers cannot add to or remove from the stored one.
        get { lock (Sync) return _aliases.ToList(); }
    }

    public static IReadOnlyList<LauncherItem> All()
    {
        lock (Sync)
        {
            // The first call runs Build while holding the lock; later calls return the same cached
            // list instance until it is cleared.
            return _items ??= Build();
        }
    }

    public static void Refresh()
    {
        lock (Sync)
        {
            // Only drops the cache. The cost of rebuilding (a PowerShell process, directory scans,
            // registry reads, icon extraction) falls on the next All() or Search caller.
            _items = null;
        }
    }

    public static IReadOnlyList<LauncherItem> Search(string keyword, int max = 80)
    {
        // A null or whitespace-only keyword becomes empty. That returns the first max entries in
        // build order without scoring them.
        var key = keyword?.Trim() ?? "";
        var items = All();
        if (key.Length == 0)
            return items.Take(max).ToList();

        // A negative score means no match. Lower scores rank first, and ties go to the shorter
        // name: two entries scoring 0 with names of 3 and 8 characters come out 3 first. OrderBy
        // is stable, so entries equal on both keys keep build order, which follows source
        // priority.
        return items
            .Select(item => new { item, score = item.Score(key) })
            .Where(x => x.score >= 0)
            .OrderBy(x => x.score)
            .ThenBy(x => x.item.Name.Length)
            .Take(max)
            .Select(x => x.item)
            .ToList();
    }

    private static string NormalizeDisplayIcon(string displayIcon)
    {
        // Surrounding whitespace is trimmed first, then quotes at either end.
        var icon = (displayIcon ?? "").Trim().Trim('"');
        if (icon.Length == 0)
            return "";
        // 注册表 DisplayIcon 常见格式 "path,index",只取路径部分
        var comma = icon.LastIndexOf(',');
        // A comma at index 0 leaves the value unchanged. Trace for "C:\App\app.exe",0: the first
        // quote trim removes only the leading quote, because the string ends in '0'. Cutting at
        // the last comma gives C:\App\app.exe followed by a quote, and the second trim removes
        // that quote.
        if (comma > 0)
            icon = icon[..comma].Trim().Trim('"');
        return icon;
    }

    private static string ResolveSystemIconPath(string target)
    {
        var t = (target ?? "").Trim();
        // Rejects anything with a space, such as "control.exe /name ...". It also rejects anything
        // with a colon, which covers URIs like ms-settings: and absolute paths, so only bare file
        // names are looked up.
        if (t.Length == 0 || t.Contains(' ') || t.Contains(':'))
            return "";
        // Only .exe and .cpl names qualify. For example, "taskmgr.exe" becomes the System32 path
        // when that file exists, while "devmgmt.msc" yields "".
        if (!t.EndsWith(".exe", System.StringComparison.OrdinalIgnoreCase)
            && !t.EndsWith(".cpl", System.StringComparison.OrdinalIgnoreCase))
            return "";
        // Any exception from combining or probing the path gives "", which simply means no icon.
        try
        {
            var path = Path.Combine(Environment.SystemDirectory, t);
            return File.Exists(path) ? path : "";
        }
        catch
        {
            return "";
        }
    }

    private static List<LauncherItem> Build()
    {
        var items = new List<LauncherItem>();
        // The order of these AddRange calls is the deduplication priority, because the first entry
        // with a given target or name-plus-detail wins.
        items.AddRange(AliasItems());
        items.AddRange(SystemItems());
        items.AddRange(SettingsPages());
        items.AddRange(SystemTools());
        items.AddRange(ShellApps());
        items.AddRange(StartMenuShortcuts());
        items.AddRange(RegistryPrograms());

        // 去重:规范化后的 target 只保留最先出现的一条(优先级自上而下:别名 > 系统 > 设置页 > 系统工具 > 内置应用 > 开始菜单 > 注册表);
        // 别名视为用户显式配置,始终保留;非别名条目若 target 已存在则跳过
        var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        // One loop applies two filters. seen holds targets, compared case-insensitively.
        // displayDedup holds Name + NUL + Detail keys, and the NUL separator keeps "A"+"BC" apart
        // from "AB"+"C". An entry skipped by the target check never reaches the display check.
        var displayDedup = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        var deduped = new List<LauncherItem>(items.Count);
        foreach (var item in items)
        {
            // Alias entries are recognised only by the Detail prefix that AliasItems writes.
            // Changing that text there removes this exemption.
            var protect = item.Detail.StartsWith("自定义别名", System.StringComparison.Ordinal);
            // Entries with an empty Target are never filtered by target. For example, SystemItems
            // adds "ms-settings:display" before SettingsPages does, so the settings-page copy is
            // dropped here.
            if (!protect && item.Target.Length > 0 && !seen.Add(item.Target))
                continue;
            // 显示层去重:开始菜单/注册表里常有同名条目,搜索结果前几页只放第一条(target 去重之外再按 名称+说明 去一次)
            if (displayDedup.Add(item.Name + "\0" + item.Detail))
                deduped.Add(item);
        }
        // Only the kept entries go on to icon extraction below, so dropped duplicates cost no
        // shell calls.
        items = deduped;

        // 第二遍：给有 IconPath 的条目提取 PNG 字节
        foreach (var item in items)
        {
            // Runs under the Sync lock, with one shell call per entry. A failed extraction leaves
            // IconPng null.
            if (item.IconPath.Length != 0)
                item.IconPng = ExtractIconPng(item.IconPath);
        }

        return items;
    }

    // 设置页入口 URI:(显示名, 模糊搜索关键字, URI)。
    private static IEnumerable<LauncherItem> SettingsPages()
    {
        // Each tuple is (display name, search keywords, settings URI), and the URI becomes the
        // Target.
        var pages = new[]
        {
            // 系统
            ("系统设置（总入口）", "settings 设置 系统 shezhi", "ms-settings:"),
            ("显示设置", "display 显示 分辨率 缩放 亮度 xianshi", "ms-settings:display"),
            ("夜间模式（护眼）", "night light 夜间模式 护眼 色温 yejian", "ms-settings:nightlight"),
            ("声音设置", "sound 声音 音量 扬声器 shengyin", "ms-settings:sound"),
            ("通知和操作", "notifications 通知 操作 tongzhi", "ms-settings:notifications"),
            ("专注助手（免打扰）", "focus assist 专注助手 免打扰 勿扰 zhuanzhu", "ms-settings:quiethours"),
            ("电源和睡眠", "power sleep 电源和睡眠 睡眠 休眠 定时开关机 定时关机 自动关机 dianyuan shuimian", "ms-settings:powersleep"),
            ("电池（节电模式）", "battery 电池 省电 节电 dianchi", "ms-settings:batterysaver"),
            ("存储（存储感知）", "storage 存储 空间 清理 cunchu", "ms-settings:storagesense"),
            ("多任务（分屏 / 虚拟桌面）", "multitasking 多任务 分屏 虚拟桌面 duorenwu", "ms-settings:multitasking"),
            ("投影到此电脑", "project 投影 投屏 无线显示 touying", "ms-settings:projecting"),
            ("平板电脑模式", "tablet 平板 触控 pingban", "ms-settings:tabletmode"),
            ("剪贴板设置", "clipboard 剪贴板 jianteiban", "ms-settings:clipboard"),
            ("远程桌面", "remote desktop 远程桌面 远程连接 yuancheng", "ms-settings:remotedesktop"),
            ("就近共享", "nearby sharing 就近共享 附近共享 jianjin", "ms-settings:nearby-sharing"),
            ("关于本机（设备规格）", "about 关于 版本 设备 规格 guanyu", "ms-settings:about"),
            ("Windows 激活状态", "activation 激活 jihuo", "ms-settings:activation"),
            // 更新和安全
            ("Windows 更新", "windows update 更新 补丁 gengxin buding", "ms-settings:windowsupdate"),
            ("更新历史记录", "update history 更新历史 gengxin lishi", "ms-settings:windowsupdate-history"),
            ("更新高级选项", "update advanced 更新 高级 gengxin gaoji", "ms-settings:windowsupdate-options"),
            ("传递优化（更新下载）", "delivery optimization 传递优化 chuandi", "ms-settings:delivery-optimization"),
            ("备份（Windows 备份）", "backup 备份 还原 beifen", "ms-settings:backup"),
            ("恢复（重置此电脑）", "recovery 恢复 重置 重装 huifu chongzhi", "ms-settings:recovery"),
            ("疑难解答（自动修复）", "troubleshoot 疑难解答 修复 yinan", "ms-settings:troubleshoot"),
            ("查找我的设备", "find my device 查找设备 定位 chazhao", "ms-settings:findmydevice"),
            ("开发者选项", "developer 开发者 开发人员 kaifa", "ms-settings:developers"),
            ("Windows 预览体验计划", "insider 预览体验 内测 yulan", "ms-settings:windowsinsider"),
            ("Windows 安全中心", "defender security 安全 病毒 防火墙 anquan bingdu", "ms-settings:windowsdefender"),
            // 设备
            ("蓝牙和其他设备", "bluetooth 蓝牙 设备 lanya shebei", "ms-settings:bluetooth"),
            ("打印机和扫描仪", "printer 打印机 扫描 dayinji saomiao", "ms-settings:printers"),
            ("鼠标设置", "mouse 鼠标 指针 shubiao zhizhen", "ms-settings:mousetouchpad"),
            ("触摸板", "touchpad 触摸板 chumoban", "ms-settings:devices-touchpad"),
            ("笔和 Windows Ink", "pen ink 笔 手写 bi shouxie", "ms-settings:pen"),
            ("自动播放", "autoplay 自动播放 zidong bofang", "ms-settings:autoplay"),
            ("USB 设备", "usb 外接设备 waijie", "ms-settings:usb"),
            ("手机连接（移动设备）", "phone 手机 移动设备 shouji yidong", "ms-settings:mobile-devices"),
            ("网络和 Internet（网络状态）", "network 网络 状态 联网 wangluo zhuangtai", "ms-settings:network"),
            ("WLAN（Wi-Fi）", "wifi wlan 无线 网络 wuxian", "ms-settings:network-wifi"),
            ("以太网", "ethernet 有线 以太网 yitaiwang", "ms-settings:network-ethernet"),
            ("拨号", "dialup 拨号 bohao", "ms-settings:network-dialup"),
            ("VPN", "vpn 虚拟专用网络", "ms-settings:network-vpn"),
            ("移动热点", "hotspot 移动热点 共享 redian", "ms-settings:network-mobilehotspot"),
            ("飞行模式", "airplane 飞行模式 feixing", "ms-settings:network-airplanemode"),
            ("代理设置", "proxy 代理 daili", "ms-settings:network-proxy"),
            ("数据使用量", "data usage 流量 数据 shuju liuliang", "ms-settings:datausage"),
            ("蜂窝网络", "cellular 蜂窝 fengwo", "ms-settings:network-cellular"),
            ("高级网络设置（网络重置）", "network advanced 网络重置 适配器 wangluo chongzhi", "ms-settings:network-advancedsettings"),
            // 个性化
            ("个性化（外观总入口）", "personalization 个性化 外观 gexinghua waiguan", "ms-settings:personalization"),
            ("背景（壁纸）", "background 背景 壁纸 beijing bizhi", "ms-settings:personalization-background"),
            ("颜色（主题色）", "color 颜色 主题色 yanse zhutise", "ms-settings:personalization-colors"),
            ("主题", "theme 主题 zhuti", "ms-settings:themes"),
            ("锁屏界面", "lock screen 锁屏 suoping", "ms-settings:lockscreen"),
            ("开始菜单", "start 开始菜单 kaishi", "ms-settings:personalization-start"),
            ("任务栏", "taskbar 任务栏 renwulan", "ms-settings:taskbar"),
            ("字体设置", "fonts 字体 ziti", "ms-settings:fonts"),
            // 应用
            ("应用和功能（卸载应用）", "apps features 应用 卸载 yingyong xiezai", "ms-settings:appsfeatures"),
            ("默认应用", "default apps 默认应用 moren", "ms-settings:defaultapps"),
            ("启动（开机启动项）", "startup 启动 开机启动 自启 kaiji ziai", "ms-settings:startupapps"),
            ("可选功能（组件）", "optional features 可选功能 组件 kexuan", "ms-settings:optionalfeatures"),
            ("离线地图", "maps 地图 ditu", "ms-settings:maps"),
            ("网站应用", "apps for websites 网站应用 wangzhan", "ms-settings:appsforwebsites"),
            // 账户
            ("你的信息（账户）", "your info 账户 信息 zhanghu xinxi", "ms-settings:yourinfo"),
            ("电子邮件和账户", "email accounts 邮箱 账户 youxiang", "ms-settings:emailandaccounts"),
            ("登录选项（密码 / PIN / 指纹）", "sign in 登录 密码 pin 指纹 人脸 denglu mima", "ms-settings:signinoptions"),
            ("访问工作单位或学校", "work school 工作 学校 gongzuo xuexiao", "ms-settings:workplace"),
            ("家庭和其他用户", "family other users 家庭 其他用户 jiating yonghu", "ms-settings:otherusers"),
            ("同步你的设置", "sync 同步 tongbu", "ms-settings:sync"),
            // 时间和语言
            ("日期和时间", "date time 日期 时间 shijian", "ms-settings:dateandtime"),
            ("语言和区域", "language region 语言 区域 yuyan quyu", "ms-settings:regionlanguage"),
            ("区域格式", "region format 区域 格式 geshi", "ms-settings:regionformatting"),
            ("语音（识别与朗读）", "speech 语音 yuyin", "ms-settings:speech"),
            // 游戏
            ("游戏模式", "game mode 游戏模式 youxi", "ms-settings:gaming-gamemode"),
            ("Xbox Game Bar", "game bar xbox 游戏栏", "ms-settings:gaming-gamebar"),
            ("捕获（录屏设置）", "capture 捕获 录屏 luping", "ms-settings:gaming-gamedvr"),
            // 辅助功能
            ("辅助功能（总入口）", "accessibility 辅助功能 fuzhu", "ms-settings:easeofaccess"),
            ("讲述人", "narrator 讲述人 jiangshu", "ms-settings:easeofaccess-narrator"),
            ("放大镜", "magnifier 放大镜 fangda", "ms-settings:easeofaccess-magnifier"),
            ("颜色滤镜", "color filter 颜色滤镜 lvjing", "ms-settings:easeofaccess-colorfilter"),
            ("高对比度", "high contrast 高对比度 duibidu", "ms-settings:easeofaccess-highcontrast"),
            ("鼠标指针大小", "cursor pointer 指针 zhizhen", "ms-settings:easeofaccess-cursorandpointersize"),
            ("键盘（辅助功能）", "keyboard 键盘 jianpan", "ms-settings:easeofaccess-keyboard"),
            ("字幕", "captions 字幕 zim", "ms-settings:easeofaccess-closedcaptioning"),
            ("视觉效果（动画与透明）", "visual effects 动画 透明 donghua touming", "ms-settings:easeofaccess-visualeffects"),
            // 隐私和安全性
            ("隐私和安全性（总入口）", "privacy 隐私 yinsi", "ms-settings:privacy"),
            ("位置（定位）", "location 位置 定位 dingwei", "ms-settings:privacy-location"),
            ("摄像头（相机权限）", "camera 摄像头 相机 shexiangtou", "ms-settings:privacy-webcam"),
            ("麦克风", "microphone 麦克风 maikefeng", "ms-settings:privacy-microphone"),
            ("语音（隐私）", "speech 语音 yuyin", "ms-settings:privacy-speech"),
            ("后台应用", "background apps 后台应用 houtai", "ms-settings:privacy-backgroundapps"),
            ("诊断和反馈", "diagnostics feedback 诊断 反馈 zhenduan fankui", "ms-settings:privacy-feedback"),
            ("活动历史记录", "activity history 活动历史 huodong lishi", "ms-settings:privacy-activityhistory"),
        };

        // 以下设置页不收录(系统条目里已有对应入口)
        var skipTargets = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "ms-settings:printers",
            "ms-settings:mousetouchpad",
            "ms-settings:dateandtime",
            "ms-settings:fonts",
            "ms-settings:easeofaccess-magnifier",
        };

        // Keywords are prefixed with the group word from GroupKeyword, so a whole group can be
        // found by one word. For example, "ms-settings:privacy-webcam" gets the privacy group word
        // in front of "camera ...".
        return pages.Where(p => !skipTargets.Contains(p.Item3))
                    .Select(p => new LauncherItem
                    {
                        Name = p.Item1,
                        Detail = "系统设置页",
                        Target = p.Item3,
                        Kind = LauncherKind.Shell,
                        Keywords = GroupKeyword(p.Item3) + " " + p.Item2,
                    });
    }

    /// <summary>
    /// Called only from Build, which already holds Sync. Name falls back to Keys when empty. Kind
    /// is Command only when the target contains a space and is neither an existing file nor a
    /// folder: "notepad a.txt" is Command, while an existing "C:\Tools\app.exe" is File. IconPath
    /// is set only for an existing file.
    /// </summary>
    private static IEnumerable<LauncherItem> AliasItems()
    {
        // 自定义别名:名称/关键词/备注 都能搜到
        return _aliases.Select(a => new LauncherItem
        {
            Name = a.Name.Length > 0 ? a.Name : a.Keys,
            Detail = a.Comment.Length > 0 ? $"自定义别名：{a.Comment}" : "自定义别名",
            Target = a.Target,
            Kind = a.Target.Contains(' ') && !File.Exists(a.Target) && !Directory.Exists(a.Target)
                ? LauncherKind.Command : LauncherKind.File,
            Keywords = a.Keys,
            IconPath = File.Exists(a.Target) ? a.Target : "",
        });
    }

    /// <summary>排查用:最近一次 Shell 应用枚举的错误</summary>
    public static string ShellAppsError { get; private set; } = "";

    /// <summary>排查用:最近一次 Shell 应用枚举的过程信息(exit code / 输出长度 等)</summary>
    public static string ShellAppsDebug { get; private set; } = "";

    /// <summary>
    /// Runs Get-StartApps in a hidden PowerShell process and parses one tab-separated "name, AppID"
    /// line per app. ShellAppsError and ShellAppsDebug are overwritten on every build.
    /// </summary>
    private static List<LauncherItem> ShellApps()
    {
        var items = new List<LauncherItem>();
        // Cleared first so both values describe only the latest enumeration.
        ShellAppsError = "";
        ShellAppsDebug = "";
        try
        {
            // 优先绝对路径，不依赖调用方 PATH
            var ps = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                "WindowsPowerShell", "v1.0", "powershell.exe");
            // Falls back to resolving powershell.exe through PATH when the System32 copy is
            // missing.
            if (!File.Exists(ps))
                ps = "powershell.exe"; // 极端环境下退回 PATH
            // Shell execution is off so output can be redirected. UTF-8 is set on both sides: the
            // script sets its console output encoding and the reader decodes with UTF-8.
            var psi = new ProcessStartInfo(ps)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
                // 显式指定 UTF8 编码器,避免中文应用名在管道传输时乱码
                Arguments = "-NoProfile -NonInteractive -Command \"[Console]::OutputEncoding=[Text.Encoding]::UTF8; Get-StartApps | ForEach-Object { $_.Name + [char]9 + $_.AppID }\"",
            };
            // Process.Start can return null without throwing, which is reported through
            // ShellAppsError.
            using var process = Process.Start(psi);
            if (process == null) { ShellAppsError = "启动 powershell 失败"; return items; }
            // Standard output is read to the end before waiting, so the child cannot stall on a
            // full output pipe. ReadToEnd returns once the process closes its output.
            var output = process.StandardOutput.ReadToEnd();
            // Waits at most 15 000 ms for exit. On timeout nothing already parsed is kept, because
            // parsing has not started yet.
            if (!process.WaitForExit(15000))
            {
                // WaitForExit(超时) 不会自动 Kill:必须显式杀掉,否则会泄漏 powershell 进程
                try { process.Kill(entireProcessTree: true); } catch { /* 已自行退出则忽略 */ }
                ShellAppsError = "Get-StartApps 超时"; return items;
            }
            // Records the exit code and output length, so an empty list can be told apart from
            // empty output.
            ShellAppsDebug = $"exit={process.ExitCode} outLen={output.Length}";
            // Splits on '\n' and strips a trailing '\r', which handles both LF and CRLF line
            // endings.
            foreach (var raw in output.Split('\n'))
            {
                var line = raw.TrimEnd('\r');
                if (line.Length == 0) continue;
                var idx = line.IndexOf('\t');
                // No tab, or a tab at index 0 (an empty name), skips the line.
                if (idx <= 0) continue;
                var name = line[..idx].Trim();
                var appId = line[(idx + 1)..].Trim();
                // Lines with an empty name or AppID, or a name starting with "@", are skipped.
                if (name.Length == 0 || appId.Length == 0 || name.StartsWith("@", System.StringComparison.Ordinal))
                    continue;

                // 纯桌面程序的 AppID 表现为绝对路径,转成 File kind 直接运行
                bool isDesktopPath = appId.Length > 2 && (appId[1] == ':' || appId.Contains('\\'));
                // A drive letter at index 1 or any backslash marks a desktop path, used directly
                // as a File target, for example "C:\Program Files\x.exe". An ID like
                // "Publisher.App_abc!App" becomes the Command target
                // "shell:AppsFolder\Publisher.App_abc!App".
                items.Add(new LauncherItem
                {
                    Name = name,
                    Detail = "应用（商店 / 内置）",
                    Target = isDesktopPath ? appId : $"shell:AppsFolder\\{appId}",
                    Kind = isDesktopPath ? LauncherKind.File : LauncherKind.Command,
                    Keywords = name,
                    // IconPath 仅桌面路径且文件存在时设置
                    IconPath = (isDesktopPath && File.Exists(appId)) ? appId : "",
                });
            }
        }
        catch (System.Exception ex)
        {
            // Any exception is recorded as its type name and message. Items parsed before the
            // failure are still returned.
            ShellAppsError = ex.GetType().Name + ": " + ex.Message;
        }
        // Appended on every path, including after an error, so the debug text always ends with the
        // number of items added.
        ShellAppsDebug += $" added={items.Count}";
        return items;
    }

    /// <summary>按设置页 URI 的内容推断分组关键字,让模糊搜索能按『隐私/网络/游戏…』整组搜到</summary>
    private static string GroupKeyword(string uri)
    {
        // Lowercased once so every comparison below is case-insensitive. Checks run in order and
        // the first match wins.
        var u = uri.ToLowerInvariant();
        // Because this check comes first, "ms-settings:privacy-speech" is grouped as privacy,
        // while plain "ms-settings:speech" falls through to the time-and-language group below.
        if (u.StartsWith("ms-settings:privacy")) return "隐私";
        // The data-usage page has no "network" prefix, so it is listed by exact URI.
        if (u.StartsWith("ms-settings:network") || u == "ms-settings:datausage") return "网络";
        if (u.StartsWith("ms-settings:easeofaccess")) return "辅助功能";
        if (u.StartsWith("ms-settings:gaming")) return "游戏";
        if (u.StartsWith("ms-settings:personalization") || u == "ms-settings:themes"
            || u == "ms-settings:lockscreen" || u == "ms-settings:taskbar") return "个性化";
        if (u.StartsWith("ms-settings:apps") || u == "ms-settings:optionalfeatures"
            || u == "ms-settings:defaultapps" || u == "ms-settings:startupapps"
            || u == "ms-settings:maps" || u == "ms-settings:appsforwebsites") return "应用";
        if (u == "ms-settings:yourinfo" || u == "ms-settings:emailandaccounts"
            || u == "ms-settings:signinoptions" || u == "ms-settings:workplace"
            || u == "ms-settings:otherusers" || u == "ms-settings:sync") return "账户";
        if (u.StartsWith("ms-settings:region") || u == "ms-settings:dateandtime"
            || u == "ms-settings:speech") return "时间和语言";
        // Covers the update pages and the delivery-optimization page by prefix.
        if (u.StartsWith("ms-settings:windowsupdate") || u.StartsWith("ms-settings:delivery")) return "更新";
        if (u.StartsWith("ms-settings:devices") || u == "ms-settings:bluetooth"
            || u == "ms-settings:pen" || u == "ms-settings:usb"
            || u == "ms-settings:autoplay" || u == "ms-settings:mobile-devices") return "设备";
        // Anything unmatched, such as "ms-settings:display" or the bare "ms-settings:", gets the
        // system group.
        return "系统";
    }

    /// <summary>System32 下的 .cpl 控制面板项与 .msc 管理控制台</summary>
    private static IEnumerable<LauncherItem> SystemTools()
    {
        // Names and keywords keyed by file name, compared case-insensitively. Files missing from
        // this table are still listed, only with plainer text.
        var toolMeta = new Dictionary<string, (string Name, string Keywords)>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["appwiz.cpl"] = ("程序和功能（经典控制面板）", "appwiz 程序和功能 卸载 应用 xiezai yingyong"),
            ["desk.cpl"] = ("屏幕分辨率（经典显示设置）", "desk 分辨率 显示 屏幕 fenbianlv"),
            ["mmsys.cpl"] = ("声音设备（经典声音设置）", "mmsys 声音 播放 录音 设备 shengyin"),
            ["powercfg.cpl"] = ("电源选项（高级设置）", "powercfg 电源 电源计划 定时关机 定时开关机 dianyuan"),
            ["joy.cpl"] = ("游戏控制器", "joy 手柄 游戏控制器 shoubing"),
            ["telephon.cpl"] = ("电话和调制解调器", "telephon 调制解调器 拨号 bohao"),
            ["wscui.cpl"] = ("安全和维护", "wscui 安全 维护 备份 anquan weihu"),
            ["bthprops.cpl"] = ("蓝牙设备", "bthprops 蓝牙 lanya"),
            ["hdwwiz.cpl"] = ("添加硬件", "hdwwiz 添加硬件 驱动 tianjia yingjian"),
            ["irprops.cpl"] = ("红外线", "irprops 红外 hongwai"),
            ["certmgr.msc"] = ("证书管理器", "certmgr 证书 zhengshu"),
            ["secpol.msc"] = ("本地安全策略", "secpol 安全策略 anquan celue"),
            ["gpedit.msc"] = ("本地组策略编辑器", "gpedit 组策略 zucelue"),
            ["lusrmgr.msc"] = ("本地用户和组", "lusrmgr 用户 用户组 yonghu"),
            ["perfmon.msc"] = ("性能监视器", "perfmon 性能 监视器 xingneng"),
            ["comexp.msc"] = ("组件服务", "comexp 组件服务 zujian"),
            ["fsmgmt.msc"] = ("共享文件夹", "fsmgmt 共享 文件夹 gongxiang"),
            ["printmanagement.msc"] = ("打印管理", "printmanagement 打印 管理 dayin"),
            ["tpm.msc"] = ("TPM 管理", "tpm 受信任平台模块 加密"),
            ["wf.msc"] = ("高级安全 Windows 防火墙", "wf 防火墙 高级 fanghuoqiang gaoji"),
            ["virtmgmt.msc"] = ("Hyper-V 管理器", "hyperv 虚拟机 虚拟化 xuniji"),
            ["azman.msc"] = ("授权管理器", "azman 授权 权限 shouquan"),
            ["rsop.msc"] = ("组策略结果集", "rsop 组策略 结果 zucelue"),
            ["napsnap.msc"] = ("网络策略服务器", "napsnap 网络策略 wangluo"),
        };

        // Both .cpl and .msc files become Shell entries whose target and icon are the file itself.
        var items = new List<LauncherItem>();
        var sys = Environment.SystemDirectory;
        // Only the top level of System32 is scanned for each pattern.
        foreach (var pattern in new[] { "*.cpl", "*.msc" })
        {
            IEnumerable<string> files;
            // If starting the enumeration throws, that pattern is skipped and the other pattern is
            // still scanned.
            try { files = Directory.EnumerateFiles(sys, pattern, SearchOption.TopDirectoryOnly); }
            catch { continue; }
            foreach (var path in files)
            {
                var file = Path.GetFileName(path);
                bool isCpl = pattern == "*.cpl";
                // For example, "appwiz.cpl" gets its table name and the keywords plus
                // "appwiz.cpl". An unlisted "foo.msc" gets Name "foo" and Keywords "foo.msc".
                if (toolMeta.TryGetValue(file, out var meta))
                    items.Add(new LauncherItem
                    {
                        Name = meta.Name,
                        Detail = isCpl ? "控制面板项" : "系统管理单元",
                        Target = path,
                        Kind = LauncherKind.Shell,
                        Keywords = meta.Keywords + " " + file,
                        IconPath = path,
                    });
                else
                    items.Add(new LauncherItem
                    {
                        Name = Path.GetFileNameWithoutExtension(path),
                        Detail = isCpl ? "控制面板项" : "系统管理单元",
                        Target = path,
                        Kind = LauncherKind.Shell,
                        Keywords = file,
                        IconPath = path,
                    });
            }
        }
        return items;
    }

    /// <summary>
    /// Converts the shell icon for a path into PNG bytes, so entries carry plain data rather than a
    /// window handle or a WPF object. Returns null when there is no icon.
    /// </summary>
    private static byte[]? ExtractIconPng(string path)
    {
        IntPtr hIcon = IntPtr.Zero;
        try
        {
            // A missing file returns null before any shell call.
            if (!File.Exists(path)) return null;
            var shfi = new SHFILEINFO();
            // The size of the struct is passed so the shell knows how much it may fill. With only
            // the icon flag set, hIcon receives the file's icon.
            var result = SHGetFileInfo(path, 0, ref shfi, (uint)Marshal.SizeOf<SHFILEINFO>(), SHGFI_ICON);
            // The handle is copied out before the checks, so the finally block can release it even
            // when the call reports failure.
            hIcon = shfi.hIcon;
            if (result == IntPtr.Zero || hIcon == IntPtr.Zero) return null;
            // An empty source rectangle takes the whole icon. Freezing makes the bitmap read-only
            // before it is encoded.
            var bitmap = Imaging.CreateBitmapSourceFromHIcon(
                hIcon,
                System.Windows.Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            bitmap.Freeze();
            // Encodes a single frame to an in-memory PNG and returns its bytes.
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var ms = new MemoryStream();
            encoder.Save(ms);
            return ms.ToArray();
        }
        catch
        {
            // Any failure in conversion or encoding gives null, and the entry simply shows no
            // icon.
            return null;
        }
        finally
        {
            // Runs on every path. By this point the PNG bytes, if any, are already in the returned
            // array.
            if (hIcon != IntPtr.Zero) DestroyIcon(hIcon);
        }
    }

    private static IEnumerable<LauncherItem> SystemItems()
    {
        // Each tuple is (name, keywords, target). The raw target doubles as the Detail text shown
        // to the user.
        var items = new[]
        {
            ("命令提示符（CMD）", "cmd 命令行 终端 shell mingling", "cmd.exe"),
            ("PowerShell", "powershell ps 命令行 terminal", "powershell.exe"),
            ("Windows 终端", "terminal wt 终端", "wt.exe"),
            ("任务管理器", "taskmgr renwu 进程 manager", "taskmgr.exe"),
            ("控制面板", "control panel kongzhi 设置", "control.exe"),
            ("程序和功能（卸载程序）", "programs features 卸载 卸载程序 xiezai 应用", "control.exe /name Microsoft.ProgramsAndFeatures"),
            ("应用和功能设置", "apps features 应用 shezhi", "ms-settings:appsfeatures"),
            ("系统设置", "settings shezhi 设置 系统", "ms-settings:"),
            ("显示设置", "display xianshi 分辨率 缩放", "ms-settings:display"),
            ("声音设置", "sound shengyin 音量 扬声器", "ms-settings:sound"),
            ("网络设置", "network wangluo wifi 网络", "ms-settings:network"),
            ("网络连接", "ncpa 网卡 适配器 连接", "ncpa.cpl"),
            ("蓝牙和其他设备", "bluetooth 蓝牙 lanya 设备", "ms-settings:bluetooth"),
            ("打印机和扫描仪", "printer 打印机 dayinji 扫描", "shell:PrintersFolder"),
            ("鼠标设置", "mouse shubiao 指针", "main.cpl"),
            ("键盘设置", "keyboard jianpan 输入法", "control.exe /name Microsoft.Keyboard"),
            ("日期和时间", "date time 日期 时间 shijian", "timedate.cpl"),
            ("区域和语言", "region language 区域 语言 yuyan", "intl.cpl"),
            ("Internet 选项", "internet options 代理 局域网", "inetcpl.cpl"),
            ("Windows 更新", "windows update 更新 gengxin 补丁", "ms-settings:windowsupdate"),
            ("电源选项", "power 电源 dianyuan 睡眠 休眠 电池 电源计划 定时开关机 定时关机 定时开机 自动关机 省电 唤醒", "control.exe /name Microsoft.PowerOptions"),
            ("设备管理器", "device manager shebei 驱动 设备 网卡 网卡唤醒 WOL 网络唤醒 唤醒设置", "devmgmt.msc"),
            ("磁盘管理", "disk management cipan 分区 磁盘", "diskmgmt.msc"),
            ("服务", "services fuwu 服务管理器", "services.msc"),
            ("任务计划程序", "task scheduler jihua 计划任务 定时任务 定时开关机 定时关机 定时开机 自动关机 开关机 定时 计划", "taskschd.msc"),
            ("事件查看器", "event viewer shijian 日志 事件", "eventvwr.msc"),
            ("计算机管理", "computer management jisuanji 计算机", "compmgmt.msc"),
            ("系统信息", "system information 系统信息 xitong msinfo", "msinfo32.exe"),
            ("注册表编辑器", "registry regedit zhucebiao 注册表", "regedit.exe"),
            ("资源监视器", "resource monitor ziyuan 资源", "resmon.exe"),
            ("系统配置（启动项）", "msconfig 启动 引导 开机启动 启动项 自启 system configuration", "msconfig.exe"),
            ("系统属性", "system properties 系统属性 环境变量 huanjing", "sysdm.cpl"),
            ("性能选项", "performance 性能 虚拟内存", "SystemPropertiesPerformance.exe"),
            ("用户账户", "user accounts 用户 账户 zhanghu", "control.exe /name Microsoft.UserAccounts"),
            ("回收站", "recycle bin huishouzhan 回收站 垃圾", "shell:RecycleBinFolder"),
            ("此电脑（资源管理器）", "explorer 资源管理器 文件 ziyuan 此电脑我的电脑", "explorer.exe"),
            ("我的文档", "documents 文档 我的文档", "shell:Personal"),
            ("下载文件夹", "downloads 下载 xiazai", "shell:Downloads"),
            ("截图工具", "snipping 截图 jietu screen clip", "ms-screenclip:"),
            ("远程桌面连接", "remote desktop mstsc yuancheng 远程", "mstsc.exe"),
            ("放大镜", "magnifier 放大镜 fangda", "magnify.exe"),
            ("屏幕键盘", "osk 屏幕键盘 jianpan", "osk.exe"),
            ("计算器", "calc jisuanqi 计算器", "calc.exe"),
            ("记事本", "notepad jishiben 记事本", "notepad.exe"),
            ("画图", "paint mspaint 画图 huatu", "mspaint.exe"),
            ("写字板", "wordpad 写字板", "write.exe"),
            ("Windows 防火墙", "firewall fanghuoqiang 防火墙", "firewall.cpl"),
            ("任务栏设置", "taskbar 任务栏 renwu", "ms-settings:taskbar"),
            ("默认应用设置", "default apps 默认应用 moren", "ms-settings:defaultapps"),
            ("字体设置", "fonts 字体 ziti", "shell:Fonts"),
            ("剪贴板历史", "clipboard 剪贴板 jianteiban", "ms-settings:clipboard"),
            ("显示切换（投影）", "display switch 投影 touying 切换屏幕", "displayswitch.exe"),
            ("磁盘清理", "cleanmgr 磁盘清理 清垃圾 释放空间 cipan qingli", "cleanmgr.exe"),
            ("碎片整理和优化驱动器", "dfrgui defrag 磁盘碎片 优化 suipian", "dfrgui.exe"),
            ("Windows 内存诊断", "mdsched 内存诊断 neicun 蓝屏", "mdsched.exe"),
            ("高级系统设置（性能 / 虚拟内存）", "systempropertiesadvanced 高级 系统设置 环境变量 虚拟内存 性能 huanjing bianliang", "SystemPropertiesAdvanced.exe"),
            ("系统还原", "rstrui restore 系统还原 还原点 huanyuan", "rstrui.exe"),
            ("凭据管理器", "credential 凭据 密码 账号 pingju", "control.exe /name Microsoft.CredentialManager"),
            ("ODBC 数据源管理器", "odbc 数据源 数据库 shujuyuan", "odbcad32.exe"),
        };
        // Uses yield, so entries are created only when Build's AddRange enumerates them.
        foreach (var (name, keywords, target) in items)
        {
            // Command when the name carries the CMD marker or the target has " /c ". Otherwise
            // File, including URIs such as "ms-settings:display" and shell: folders.
            var kind = (name.Contains("（CMD）") || target.Contains(" /c "))
                ? LauncherKind.Command : LauncherKind.File;
            // 带空格且不是单一可执行文件的目标(如 `control.exe /name X` 参数化调用)走 Command kind
            if (target.Contains(' ') && !target.EndsWith(".exe", System.StringComparison.OrdinalIgnoreCase))
                kind = LauncherKind.Command;

            // For example, "control.exe /name Microsoft.PowerOptions" has a space and does not end
            // in .exe, so it becomes Command. "cmd.exe" is Command because of its name, and
            // "regedit.exe" stays File with its System32 path as icon.
            yield return new LauncherItem
            {
                Name = name,
                Detail = target,
                Target = target,
                Kind = kind,
                Keywords = keywords,
                // 图标:为 .exe/.cpl 拼出 System32 路径,命中则 Build() 后段提取 PNG
                IconPath = ResolveSystemIconPath(target),
            };
        }
    }

    private static IEnumerable<LauncherItem> StartMenuShortcuts()
    {
        // The per-user and all-users Start-menu Programs folders. Distinct removes them when both
        // resolve to the same path.
        var folders = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Programs),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
        };

        foreach (var folder in folders.Distinct())
        {
            // An empty path from GetFolderPath, or a folder that does not exist, is skipped.
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                continue;

            System.Collections.Generic.IEnumerable<string> lnkFiles;
            // A folder that fails to enumerate is skipped as a whole; a subfolder the user cannot
            // open is skipped during the walk, so it never throws inside the loop below.
            try { lnkFiles = Directory.EnumerateFiles(folder, "*.lnk", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 }); }
            catch { continue; }

            // Each .lnk anywhere below the folder becomes a Shell entry, with the shortcut as both
            // target and icon source.
            foreach (var lnk in lnkFiles)
            {
                // The display name is the shortcut's file name without ".lnk". A shortcut with the
                // same name in both folders produces the same Name + Detail, so Build keeps only
                // the first.
                var name = Path.GetFileNameWithoutExtension(lnk);
                if (string.IsNullOrWhiteSpace(name))
                    continue;

                yield return new LauncherItem
                {
                    Name = name,
                    Detail = "开始菜单程序",
                    Target = lnk,
                    Kind = LauncherKind.Shell,
                    Keywords = name,
                    IconPath = lnk,
                };
            }
        }
    }

    /// <summary>
    /// Reads uninstall entries from the native and WOW6432Node roots under both machine and user
    /// hives, four keys in all. Each entry with a display name and a usable target becomes a
    /// launcher entry.
    /// </summary>
    private static IEnumerable<LauncherItem> RegistryPrograms()
    {
        var list = new List<LauncherItem>();
        var roots = new[]
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
        };

        // Machine keys are read before user keys, so on a repeated target the machine entry comes
        // first and wins in Build.
        foreach (var baseKey in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            foreach (var root in roots)
            {
                try
                {
                    // A missing key returns null and is skipped without throwing.
                    using var key = baseKey.OpenSubKey(root);
                    if (key is null) continue;
                    foreach (var sub in key.GetSubKeyNames())
                    {
                        using var child = key.OpenSubKey(sub);
                        // Entries without a DisplayName are skipped.
                        var name = child?.GetValue("DisplayName") as string;
                        if (string.IsNullOrWhiteSpace(name)) continue;
                        // A DWORD SystemComponent of 1 marks an entry to hide, and it is skipped.
                        if (child?.GetValue("SystemComponent") is int system && system == 1) continue;
                        var displayIcon = child?.GetValue("DisplayIcon") as string ?? "";
                        var installLocation = child?.GetValue("InstallLocation") as string ?? "";
                        var uninstallString = child?.GetValue("UninstallString") as string ?? "";
                        // An InstallLocation that exists as a folder becomes a File target that
                        // opens the folder. Otherwise the UninstallString is used, for example
                        // when InstallLocation is empty.
                        var target = Directory.Exists(installLocation) ? installLocation : uninstallString;
                        if (string.IsNullOrWhiteSpace(target)) continue;
                        // Kind repeats the folder test: File for an existing install folder,
                        // Command for an uninstall string. IconPath is DisplayIcon with quotes and
                        // the ",index" suffix removed.
                        list.Add(new LauncherItem
                        {
                            Name = name,
                            Detail = "已安装程序",
                            Target = target,
                            Kind = Directory.Exists(installLocation) ? LauncherKind.File : LauncherKind.Command,
                            Keywords = name,
                            IconPath = NormalizeDisplayIcon(displayIcon),
                        });
                    }
                }
                catch
                {
                    // Some machines do not expose every uninstall hive to the current user.
                }
            }
        }

        // An exception while reading a root abandons the rest of that root's subkeys. The other
        // roots are still read.
        return list;
    }
}
