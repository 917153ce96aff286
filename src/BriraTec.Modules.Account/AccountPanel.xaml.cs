/*
 * Drives a tabbed account panel over an AccountModule. Its four tabs are account, member, device
 * and sync: it shows login and membership state, edits and saves the profile, changes the
 * password, redeems activation codes, lists and revokes login devices, and starts cloud sync.
 * Module and cloud-sync events are hooked only while the control is loaded, and they funnel into
 * Refresh, which redraws enabled states and status texts from the module's current values. Server
 * work goes through the module's async calls. The flags _profileLoading, _redeeming and _ready
 * keep overlapping loads, double redeems and early account refreshes out, and handlers restore
 * their buttons in finally blocks from login or sync state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BriraTec.Core.Modules;

namespace BriraTec.Modules.Account;

public partial class AccountPanel : UserControl
{
    private readonly AccountModule _module;
    /// <summary>
    /// Set only at the end of the first Loaded pass; RunAsync does nothing until then.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// True while RefreshProfileAsync awaits the server; a second call returns at once, and Refresh
    /// keeps the save button disabled meanwhile.
    /// </summary>
    private bool _profileLoading;
    /// <summary>
    /// Blocks a second redeem while one is pending, for example when Enter is pressed again before
    /// the first call returns.
    /// </summary>
    private bool _redeeming;
    /// <summary>
    /// The last profile read from the server. Save compares the boxes against it to skip no-op
    /// saves and to build the change summary; it stays null until a read succeeds.
    /// </summary>
    private AccountProfileInfo? _loadedProfile;
    private string _activeTab = "";

    /// <summary>
    /// Handlers are attached in Loaded rather than here, so module events are hooked only while the
    /// control is loaded.
    /// </summary>
    public AccountPanel(AccountModule module)
    {
        InitializeComponent();
        _module = module;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Subscriptions are added on every Loaded event and removed on Unloaded, so a control that is
    /// unloaded and loaded again runs Refresh once per module event.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _module.MembershipChanged += OnStateChanged;
        _module.LoginStateChanged += OnLoginStateChanged;
        // The cloud-sync service is optional: with no host or no service, the button label is left
        // as it is and Refresh reports nothing to sync.
        var sync = _module.Host?.CloudSync;
        if (sync != null)
        {
            sync.StatusChanged += OnStateChanged;
            SyncNowButton.Content = "立即同步" + sync.Name;
        }
        // Refresh runs before _ready is set and before a tab is chosen, so the controls already
        // match the module state when the first tab appears.
        Refresh();
        _ready = true;
        // Profile completion and an active membership both open the account tab; for example
        // NeedsProfileCompletion false and IsActive false opens the member tab.
        SetActiveTab(_module.NeedsProfileCompletion
            ? "account"
            : _module.CurrentMembership.IsActive
                ? "account"
                : "member");
        // SetActiveTab may already have started a profile read for the account tab; in that case
        // the _profileLoading guard makes this call return immediately.
        _ = RefreshProfileAsync();
        _ = RefreshDevicesAsync();
    }

    /// <summary>
    /// Mirrors OnLoaded, so a panel that has left the tree no longer redraws on module or sync
    /// events.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _module.MembershipChanged -= OnStateChanged;
        _module.LoginStateChanged -= OnLoginStateChanged;
        if (_module.Host?.CloudSync is { } sync)
            sync.StatusChanged -= OnStateChanged;
    }

    /// <summary>
    /// Membership and sync status changes only need the texts redrawn; no server call is made.
    /// </summary>
    private void OnStateChanged(object? sender, EventArgs e) => Refresh();

    private void OnLoginStateChanged(object? sender, EventArgs e)
    {
        Refresh();
        _ = RefreshDevicesAsync();
        // A relogin may be another user: the profile boxes are read again for the new account.
        _ = RefreshProfileAsync();
    }

    private void OnTabAccountClick(object sender, RoutedEventArgs e) => SetActiveTab("account");
    private void OnTabMemberClick(object sender, RoutedEventArgs e) => SetActiveTab("member");
    private void OnTabDeviceClick(object sender, RoutedEventArgs e) => SetActiveTab("device");
    private void OnTabSyncClick(object sender, RoutedEventArgs e) => SetActiveTab("sync");

    /// <summary>
    /// Shows one of the four tab panels, restyles the tab buttons and starts a server reload for
    /// tabs whose data can go stale. An unknown key collapses all four panels and leaves every
    /// button idle.
    /// </summary>
    private void SetActiveTab(string tab)
    {
        AccountTabPanel.Visibility = tab == "account" ? Visibility.Visible : Visibility.Collapsed;
        MemberTabPanel.Visibility = tab == "member" ? Visibility.Visible : Visibility.Collapsed;
        DeviceTabPanel.Visibility = tab == "device" ? Visibility.Visible : Visibility.Collapsed;
        SyncTabPanel.Visibility = tab == "sync" ? Visibility.Visible : Visibility.Collapsed;

        // This brush is the background of the selected tab.
        var selected = (Brush)FindResource("AccentBrush");
        var idle = (Brush)FindResource("SurfaceAltBrush");
        var primary = (Brush)FindResource("TextPrimary");
        foreach (var (button, key) in new[]
                 {
                     (TabAccountButton, "account"),
                     (TabMemberButton, "member"),
                     (TabDeviceButton, "device"),
                     (TabSyncButton, "sync")
                 })
        {
            var active = key == tab;
            button.Background = active ? selected : idle;
            button.Foreground = active ? Brushes.White : primary;
        }

        _activeTab = tab;
        // The device and account tabs reload on every switch to them; the member and sync tabs
        // show what Refresh last wrote.
        if (tab == "device")
        {
            _ = RefreshDevicesAsync();
        }
        else if (tab == "account")
        {
            _ = RefreshProfileAsync();
        }
    }

    /// <summary>
    /// Redraws only from module state and never calls the server, so it is cheap to run after every
    /// event or action.
    /// </summary>
    private void Refresh()
    {
        var membership = _module.CurrentMembership;
        var loggedIn = _module.IsLoggedIn;
        MembershipText.Text = loggedIn
            ? $"登录状态：已登录（{_module.Username}）\n会员状态：{membership.DisplayText}"
            : "登录状态：未登录\n会员状态：未开通";
        LogoutButton.Visibility = loggedIn ? Visibility.Visible : Visibility.Collapsed;

        // Every profile and password control follows login state; save also stays off while a
        // profile read is in flight.
        var canEdit = loggedIn;
        ProfileUsernameBox.IsEnabled = canEdit;
        ProfilePhoneBox.IsEnabled = canEdit;
        ProfileNicknameBox.IsEnabled = canEdit;
        ProfileGenderCombo.IsEnabled = canEdit;
        ProfileBirthdayBox.IsEnabled = canEdit;
        ProfileRegionBox.IsEnabled = canEdit;
        SaveProfileButton.IsEnabled = canEdit && !_profileLoading;
        CurrentPasswordBox.IsEnabled = canEdit;
        NewPasswordBox.IsEnabled = canEdit;
        ConfirmPasswordBox.IsEnabled = canEdit;
        ChangePasswordButton.IsEnabled = canEdit;

        // ProfileStatus is written only in the logged-out branch; when logged in, the text left by
        // the last read or save stays.
        if (!loggedIn)
        {
            ProfileHintBox.Visibility = Visibility.Collapsed;
            ProfileStatus.Text = "登录后可修改用户名、手机号、密码和个人信息。";
        }
        else if (_module.NeedsProfileCompletion)
        {
            ProfileHintBox.Visibility = Visibility.Visible;
            ProfileHintText.Text = "请先补全手机号。手机号用于后续找回或重置密码，保存后该提示会自动消失。";
        }
        else
        {
            ProfileHintBox.Visibility = Visibility.Collapsed;
        }

        // The sync button follows SyncEnabled rather than login state. The status joins the last
        // sync time and the service's message with a full-width space, or shows the time alone
        // when the message is blank.
        var sync = _module.Host?.CloudSync;
        if (sync == null)
        {
            CloudSyncStatus.Text = "暂无可同步的数据。";
            SyncNowButton.IsEnabled = false;
        }
        else
        {
            var when = sync.LastSyncAt.HasValue ? $"上次同步：{sync.LastSyncAt:MM-dd HH:mm:ss}" : "尚未同步";
            var note = string.IsNullOrWhiteSpace(sync.LastMessage) ? "" : "　" + sync.LastMessage;
            CloudSyncStatus.Text = when + note;
            SyncNowButton.IsEnabled = _module.SyncEnabled;
        }
    }

    /// <summary>
    /// Loads the profile from the server into the edit boxes; it returns without doing anything
    /// when logged out or when a read is already running.
    /// </summary>
    private async Task RefreshProfileAsync()
    {
        if (!_module.IsLoggedIn || _profileLoading)
        {
            return;
        }
        _profileLoading = true;
        SaveProfileButton.IsEnabled = false;
        ProfileStatus.Text = "正在读取账号资料…";
        // Shows the cached username at once so the box isn't blank while the server answers; any
        // text already in the box is kept.
        if (string.IsNullOrWhiteSpace(ProfileUsernameBox.Text))
        {
            ProfileUsernameBox.Text = _module.Username ?? "";
        }
        try
        {
            var result = await _module.GetProfileAsync();
            // On a null result the boxes and _loadedProfile keep their earlier values, so a later
            // save compares against the older profile.
            if (result == null)
            {
                ProfileStatus.Text = "资料读取失败，请检查网络后重试。";
                return;
            }
            _loadedProfile = result;
            ProfileUsernameBox.Text = result.Username;
            ProfilePhoneBox.Text = result.Phone;
            ProfileNicknameBox.Text = result.Nickname;
            ProfileBirthdayBox.Text = result.Birthday;
            ProfileRegionBox.Text = result.Region;
            SelectGender(result.Gender);
            ProfileStatus.Text = result.ProfileComplete ? "资料已就绪。修改后点击「保存个人信息」。" : "请补全手机号后保存。";
            ProfileHintBox.Visibility = result.ProfileComplete ? Visibility.Collapsed : Visibility.Visible;
            if (!result.ProfileComplete)
            {
                ProfileHintText.Text = "请先补全手机号。手机号用于后续找回或重置密码。";
            }
        }
        finally
        {
            // Runs after success, failure and the early null return alike, so the guard is always
            // released.
            _profileLoading = false;
            SaveProfileButton.IsEnabled = _module.IsLoggedIn;
        }
    }

    /// <summary>
    /// Selects the combo item whose text equals the gender ordinally. A blank gender maps to the 保密
    /// item, and a value with no matching item falls back to the first item.
    /// </summary>
    private void SelectGender(string? gender)
    {
        var wanted = string.IsNullOrWhiteSpace(gender) ? "保密" : gender;
        foreach (var item in ProfileGenderCombo.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Content?.ToString(), wanted, StringComparison.Ordinal))
            {
                ProfileGenderCombo.SelectedItem = item;
                return;
            }
        }
        ProfileGenderCombo.SelectedItem = ProfileGenderCombo.Items[0];
    }

    /// <summary>
    /// Saves the trimmed profile boxes. If every field equals _loadedProfile nothing is sent; with
    /// no loaded profile, any save goes through.
    /// </summary>
    private async void OnSaveProfileClick(object sender, RoutedEventArgs e)
    {
        if (!_module.IsLoggedIn)
        {
            return;
        }
        var username = ProfileUsernameBox.Text.Trim();
        var phone = ProfilePhoneBox.Text.Trim();
        var nickname = ProfileNicknameBox.Text.Trim();
        var gender = (ProfileGenderCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "保密";
        var birthday = ProfileBirthdayBox.Text.Trim();
        var region = ProfileRegionBox.Text.Trim();
        var old = _loadedProfile;
        // Gender is normalised as in SelectGender, so a blank stored gender equals an untouched 保密
        // selection and does not count as a change.
        var unchanged = old != null
            && string.Equals(old.Username, username, StringComparison.Ordinal)
            && string.Equals(old.Phone, phone, StringComparison.Ordinal)
            && string.Equals(old.Nickname, nickname, StringComparison.Ordinal)
            && string.Equals(string.IsNullOrWhiteSpace(old.Gender) ? "保密" : old.Gender, gender, StringComparison.Ordinal)
            && string.Equals(old.Birthday, birthday, StringComparison.Ordinal)
            && string.Equals(old.Region, region, StringComparison.Ordinal);
        if (unchanged)
        {
            ProfileStatus.Text = "个人信息未发生变化。";
            MessageBox.Show("没有检测到需要保存的修改。", "个人信息", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        SaveProfileButton.IsEnabled = false;
        ProfileStatus.Text = "正在保存…";
        try
        {
            // The returned text is shown either way; success is read from
            // LastProfileUpdateSucceeded after this call.
            var status = await _module.UpdateProfileAsync(username, phone, nickname, gender, birthday, region);
            ProfileStatus.Text = status;
            if (!_module.LastProfileUpdateSucceeded)
            {
                MessageBox.Show(status, "个人信息保存失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            ProfileHintBox.Visibility = Visibility.Collapsed;
            Refresh();
            // Reloads so _loadedProfile matches the saved values; the summary below still uses
            // old, captured before the save.
            await RefreshProfileAsync();
            MessageBox.Show(BuildProfileSaveMessage(old, username, phone, nickname, gender, birthday, region), "个人信息已保存", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        finally
        {
            SaveProfileButton.IsEnabled = _module.IsLoggedIn;
        }
    }

    /// <summary>
    /// Builds the confirmation text by comparing each field with the old profile. Username and
    /// phone get their own lines, while nickname, gender, birthday and region are merged into one
    /// line joined by 、. With old null every field counts as changed. Example: only nickname and
    /// region differ, so others holds two names, changed gets one entry, and the message has one
    /// bullet.
    /// </summary>
    internal static string BuildProfileSaveMessage(AccountProfileInfo? old,
                                                   string username, string phone, string nickname,
                                                   string gender, string birthday, string region)
    {
        var oldGender = string.IsNullOrWhiteSpace(old?.Gender) ? "保密" : old.Gender;
        var changed = new List<string>();
        if (old == null || !string.Equals(old.Username, username, StringComparison.Ordinal))
        {
            changed.Add($"用户名已更新为「{username}」");
        }
        if (old == null || !string.Equals(old.Phone, phone, StringComparison.Ordinal))
        {
            changed.Add("手机号已更新");
        }
        var others = new List<string>();
        if (old == null || !string.Equals(old.Nickname, nickname, StringComparison.Ordinal)) others.Add("昵称");
        if (old == null || !string.Equals(oldGender, gender, StringComparison.Ordinal)) others.Add("性别");
        if (old == null || !string.Equals(old.Birthday, birthday, StringComparison.Ordinal)) others.Add("生日");
        if (old == null || !string.Equals(old.Region, region, StringComparison.Ordinal)) others.Add("所在地区");
        if (others.Count > 0)
        {
            changed.Add(string.Join("、", others) + "已更新");
        }
        var message = changed.Count == 0
            ? "个人信息已保存。"
            : "个人信息已保存：\n\n· " + string.Join("\n· ", changed);
        // The migration note needs a real old profile whose username differs; with old null the
        // username is listed as updated but no note is added.
        if (old != null && !string.Equals(old.Username, username, StringComparison.Ordinal))
        {
            message += "\n\n本机的书签和快捷动作已迁移到新用户名。";
        }
        return message;
    }

    /// <summary>
    /// Only checks that the new and confirm boxes match before calling the server; empty passwords
    /// are passed on to the module.
    /// </summary>
    private async void OnChangePasswordClick(object sender, RoutedEventArgs e)
    {
        if (NewPasswordBox.Password != ConfirmPasswordBox.Password)
        {
            PasswordStatus.Text = "两次输入的新密码不一致。";
            ConfirmPasswordBox.Focus();
            return;
        }
        ChangePasswordButton.IsEnabled = false;
        PasswordStatus.Text = "正在修改密码…";
        try
        {
            PasswordStatus.Text = await _module.ChangePasswordAsync(CurrentPasswordBox.Password, NewPasswordBox.Password);
            // The boxes are cleared only when the reply contains the 密码已修改 phrase; on any other
            // reply the typed passwords stay for a retry.
            if (string.Equals(PasswordStatus.Text, "密码已修改，其它设备已下线", StringComparison.Ordinal)
                || PasswordStatus.Text.Contains("密码已修改", StringComparison.Ordinal))
            {
                CurrentPasswordBox.Clear();
                NewPasswordBox.Clear();
                ConfirmPasswordBox.Clear();
            }
        }
        finally
        {
            ChangePasswordButton.IsEnabled = _module.IsLoggedIn;
        }
    }

    /// <summary>
    /// Rebuilds the device rows from the server. When logged out it clears them without a call; on
    /// a null result the rows stay empty and only the hint reports the failure.
    /// </summary>
    private async Task RefreshDevicesAsync()
    {
        if (!_module.IsLoggedIn)
        {
            DeviceList.Children.Clear();
            DeviceHint.Text = "登录后可查看该账号登录过的设备。";
            DeviceStatus.Text = "";
            return;
        }
        DeviceHint.Text = "正在读取登录设备…";
        var list = await _module.GetDevicesAsync();
        // Rows are cleared only after the await, so the old list stays visible while loading.
        DeviceList.Children.Clear();
        if (list == null)
        {
            DeviceHint.Text = "读取失败（可能离线或登录已失效）。";
            return;
        }
        // Counts entries that are not revoked as online; this count is shown next to the account's
        // device limit.
        var activeCount = list.Items.Count(d => !d.Revoked);
        DeviceHint.Text = $"每个账号最多同时登录 {list.Limit} 台设备，当前在线 {activeCount} 台。"
            + "「下线」会让那台设备下次操作时必须重新登录；已下线的设备可以「删除记录」。";
        foreach (var device in list.Items)
        {
            DeviceList.Children.Add(BuildDeviceRow(device));
        }
    }

    private TextBlock NewMetaText(string value)
    {
        return new TextBlock
        {
            Text = value,
            FontSize = 10.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 1, 0, 0),
            Foreground = (Brush)FindResource("TextMuted")
        };
    }

    /// <summary>
    /// Builds one row: the device name (marked when it is this machine), an OS and version line, a
    /// last-seen, IP and revoked line, and one action button. Revoked devices get a forget button
    /// and the others get a revoke button.
    /// </summary>
    private UIElement BuildDeviceRow(AccountDevice device)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var title = device.Current ? device.DeviceName + "（本机）" : device.DeviceName;
        info.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)FindResource("TextPrimary")
        });
        var details = new List<string>();
        if (!string.IsNullOrWhiteSpace(device.Os))
        {
            details.Add(device.Os);
        }
        if (!string.IsNullOrWhiteSpace(device.AppVersion))
        {
            details.Add("v" + device.AppVersion);
        }
        if (details.Count > 0)
        {
            info.Children.Add(NewMetaText(string.Join(" · ", details)));
        }
        var statuses = new List<string>();
        if (device.LastSeenAt.HasValue)
        {
            statuses.Add($"最近在线 {device.LastSeenAt:yyyy-MM-dd HH:mm}");
        }
        if (!string.IsNullOrWhiteSpace(device.LastIp))
        {
            statuses.Add(device.LastIp);
        }
        if (device.Revoked)
        {
            statuses.Add("已下线");
        }
        if (statuses.Count > 0)
        {
            info.Children.Add(NewMetaText(string.Join(" · ", statuses)));
        }
        // The tooltip joins the parts of both meta lines and is empty when neither line has any.
        grid.ToolTip = string.Join(" · ", details.Concat(statuses));
        Grid.SetColumn(info, 0);
        grid.Children.Add(info);

        // The width follows the label length: 74 for 删除记录, 78 for 下线本机, 64 for 下线.
        var button = new Button
        {
            Width = device.Revoked ? 74 : device.Current ? 78 : 64,
            Height = 28,
            Cursor = Cursors.Hand,
            FontSize = 11.5,
            Background = (Brush)FindResource("SurfaceAltBrush"),
            BorderThickness = new Thickness(0)
        };
        if (device.Revoked)
        {
            button.Content = "删除记录";
            button.Foreground = (Brush)FindResource("TextMuted");
            button.ToolTip = "把这条「已下线」的记录从列表里删掉（不影响正在使用的设备）";
            // The lambda captures this row's device, so each button acts on its own record.
            button.Click += async (_, _) => await ForgetDeviceAsync(device);
        }
        else
        {
            button.Content = device.Current ? "下线本机" : "下线";
            button.Foreground = device.Current ? (Brush)FindResource("DangerBrush") : (Brush)FindResource("TextPrimary");
            button.Click += async (_, _) => await KickDeviceAsync(device);
        }
        Grid.SetColumn(button, 1);
        grid.Children.Add(button);
        return grid;
    }

    /// <summary>
    /// Asks for confirmation, then revokes by DeviceId. Only revoking another device reloads the
    /// list here; after revoking this machine nothing is reloaded.
    /// </summary>
    private async Task KickDeviceAsync(AccountDevice device)
    {
        var target = device.Current ? "本机" : $"设备「{device.DeviceName}」";
        if (device.Current && !string.IsNullOrWhiteSpace(_module.Username))
        {
            target = $"本机（{_module.Username} 在这台电脑上的登录）";
        }
        var confirm = MessageBox.Show(
            device.Current
                ? $"下线{target}后，本机需要立刻重新登录才能继续使用。确定吗？"
                : $"下线{target}后，那台设备下次使用时会要求重新登录。确定吗？",
            "下线设备",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.OK)
        {
            return;
        }
        DeviceStatus.Text = "正在下线…";
        // The first text shows while the call runs, and the module's reply replaces it.
        DeviceStatus.Text = await _module.RevokeDeviceAsync(device.DeviceId);
        if (!device.Current)
        {
            await RefreshDevicesAsync();
        }
    }

    /// <summary>
    /// Deletes a revoked device's record after confirmation, then reloads the list so its row
    /// disappears.
    /// </summary>
    private async Task ForgetDeviceAsync(AccountDevice device)
    {
        var label = string.IsNullOrWhiteSpace(device.DeviceName) ? "这台设备" : $"「{device.DeviceName}」";
        var confirm = MessageBox.Show(
            $"{label}的登录记录会被删除，列表里不再显示。\n（正在使用的设备不受影响，这里只清掉这条历史记录。）",
            "删除设备记录",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.OK)
        {
            return;
        }
        DeviceStatus.Text = "正在删除…";
        DeviceStatus.Text = await _module.ForgetDeviceAsync(device.DeviceId);
        await RefreshDevicesAsync();
    }

    private async void OnRefreshDevicesClick(object sender, RoutedEventArgs e)
    {
        await RefreshDevicesAsync();
    }

    /// <summary>
    /// Checks login first, then asks for confirmation, revokes the other sessions and reloads the
    /// list with the result.
    /// </summary>
    private async void OnKickOthersClick(object sender, RoutedEventArgs e)
    {
        if (!_module.IsLoggedIn)
        {
            DeviceStatus.Text = "请先登录";
            return;
        }
        var confirm = MessageBox.Show(
            "把该账号在其它设备上的登录全部下线？本机不受影响。",
            "下线其它设备",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.OK)
        {
            return;
        }
        DeviceStatus.Text = "正在下线…";
        DeviceStatus.Text = await _module.RevokeOtherDevicesAsync();
        await RefreshDevicesAsync();
    }

    /// <summary>
    /// Sync failures appear as text in the status line rather than a dialog; the button is restored
    /// from SyncEnabled in every case.
    /// </summary>
    private async void OnSyncNowClick(object sender, RoutedEventArgs e)
    {
        var sync = _module.Host?.CloudSync;
        if (sync == null)
        {
            return;
        }
        SyncNowButton.IsEnabled = false;
        try
        {
            CloudSyncStatus.Text = await sync.SyncNowAsync();
        }
        catch (Exception ex)
        {
            CloudSyncStatus.Text = "同步失败：" + ex.Message;
        }
        finally
        {
            SyncNowButton.IsEnabled = _module.SyncEnabled;
        }
    }

    /// <summary>
    /// Before the first Loaded pass RunAsync skips the account refresh, but the device reload below
    /// still runs.
    /// </summary>
    private async void OnRefreshClick(object sender, RoutedEventArgs e)
    {
        await RunAsync(() => _module.RefreshAccountAsync());
        await RefreshDevicesAsync();
    }

    /// <summary>
    /// Only sets the status text and calls the module; the rest of the panel updates when the
    /// module raises LoginStateChanged.
    /// </summary>
    private void OnLogoutClick(object sender, RoutedEventArgs e)
    {
        AccountStatus.Text = "已退出登录，正在返回登录窗口…";
        _module.Logout();
    }

    private async void OnRedeemClick(object sender, RoutedEventArgs e)
    {
        await RedeemAsync();
    }

    /// <summary>
    /// Enter in the code box redeems like the button; the _redeeming guard stops a repeat while a
    /// call is pending.
    /// </summary>
    private async void OnRedeemKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            await RedeemAsync();
        }
    }

    /// <summary>
    /// Redeems the trimmed code. Empty input shows a prompt and focuses the box without a server
    /// call; otherwise the box is locked until the call ends and is cleared only on success.
    /// </summary>
    private async Task RedeemAsync()
    {
        if (_redeeming)
        {
            return;
        }
        var code = CodeBox.Text.Trim();
        if (code.Length == 0)
        {
            RedeemResult.Text = "请先输入激活码。";
            MessageBox.Show(RedeemResult.Text, "激活结果", MessageBoxButton.OK, MessageBoxImage.Information);
            CodeBox.Focus();
            return;
        }
        _redeeming = true;
        CodeBox.IsEnabled = false;
        RedeemResult.Text = "正在核对激活码…";
        try
        {
            var result = await _module.RedeemActivationCodeAsync(code);
            RedeemResult.Text = result;
            // Success is read from the module flag after the call, not from the returned text, and
            // it picks the dialog title and icon.
            var succeeded = _module.LastActivationSucceeded;
            MessageBox.Show(
                result,
                succeeded ? "激活成功" : "激活结果",
                MessageBoxButton.OK,
                succeeded ? MessageBoxImage.Information : MessageBoxImage.Warning);
            if (succeeded)
            {
                CodeBox.Clear();
            }
            // Refresh redraws the membership text, which a successful redeem can change.
            Refresh();
        }
        finally
        {
            _redeeming = false;
            CodeBox.IsEnabled = true;
        }
    }

    /// <summary>
    /// Runs an account action that returns a status string, shows that string and then redraws;
    /// before _ready it returns without running the action.
    /// </summary>
    private async Task RunAsync(Func<Task<string>> action)
    {
        if (!_ready)
        {
            return;
        }
        AccountStatus.Text = "请稍候…";
        AccountStatus.Text = await action();
        Refresh();
    }
}
