using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using BriraTec.Core.Modules;
using BriraTec.Core.Storage;

namespace BriraTec.App;

/// <summary>
/// 我的动作: the signed-in user's quick actions in quick-actions.&lt;user&gt;.json in the data folder
/// (AccountModule moves the file when the user name changes, so it is read anew each time).
/// </summary>
public sealed class QuickActionStore(IModuleHost host) : IQuickActionBridge
{
    private string FilePath =>
        Path.Combine(host.DataDirectory, $"quick-actions.{UserDataFile.Sanitize(host.Account?.Username ?? "")}.json");

    public IReadOnlyList<QuickActionDraft> Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<List<QuickActionDraft>>(File.ReadAllText(FilePath)) ?? []
                : [];
        }
        catch (Exception ex)
        {
            host.Logger.Warn($"快捷动作读取失败：{ex.Message}");
            return [];
        }
    }

    public (bool Ok, string Message) Add(QuickActionDraft draft)
    {
        if (!FeatureGate.Ensure(AccountFeatures.QuickActions, Application.Current?.MainWindow))
            return (false, $"「{AccountFeatures.DisplayName(AccountFeatures.QuickActions)}」需要开通会员。");
        var list = Load().ToList();
        if (Contains(list, draft.Target))
            return (false, "已在快捷功能中：" + draft.Title);
        list.Add(draft);
        try
        {
            File.WriteAllText(FilePath, JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            return (false, "保存失败：" + ex.Message);
        }
        Changed?.Invoke(this, EventArgs.Empty);
        return (true, "已添加到快捷功能：" + draft.Title);
    }

    public bool ContainsTarget(string target) => Contains(Load(), target);

    private static bool Contains(IEnumerable<QuickActionDraft> drafts, string target) =>
        drafts.Any(d => string.Equals(d.Target, target, StringComparison.OrdinalIgnoreCase));

    public event EventHandler? Changed;

    /// <summary>
    /// A command runs through cmd's start (a target the launcher already gave its start prefix runs
    /// as it is); url, folder, program and file open through the shell.
    /// </summary>
    public static void Open(QuickActionDraft draft)
    {
        var startInfo = draft.Kind == "command"
            ? new ProcessStartInfo("cmd.exe", "/c " + (draft.Target.StartsWith("start ", StringComparison.OrdinalIgnoreCase)
                ? draft.Target
                : "start \"\" " + draft.Target)) { CreateNoWindow = true, UseShellExecute = false }
            : new ProcessStartInfo(draft.Target) { UseShellExecute = true };
        Process.Start(startInfo);
    }
}
