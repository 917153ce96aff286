using System.Windows;

namespace BriraTec.Core.Modules;

/// <summary>
/// The membership check in front of member features; the app sets Host at startup.
/// </summary>
public static class FeatureGate
{
    public static IModuleHost? Host { get; set; }

    /// <summary>True when the signed-in account has the feature; otherwise tells the user why and returns false.</summary>
    public static bool Ensure(string feature, Window? owner)
    {
        var account = Host?.Account;
        if (account is not null && account.HasFeature(feature)) return true;

        var message = account is null || account.NeedsLogin
            ? account?.LoginGateMessage ?? "请先登录。"
            : $"「{AccountFeatures.DisplayName(feature)}」为会员功能，开通会员后可用。";
        if (owner is not null)
            MessageBox.Show(owner, message, "BriraTec", MessageBoxButton.OK, MessageBoxImage.Information);
        else
            MessageBox.Show(message, "BriraTec", MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }
}
