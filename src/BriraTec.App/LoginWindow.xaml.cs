using System.Windows;
using BriraTec.Core.Modules;

namespace BriraTec.App;

/// <summary>
/// The login gate: 登录 and 注册 through the account service; closes with LoggedIn set once the
/// account no longer needs a login.
/// </summary>
public partial class LoginWindow : Window
{
    private readonly IAccountService _account;

    public LoginWindow(IAccountService account)
    {
        _account = account;
        InitializeComponent();
        GateText.Text = account.LoginGateMessage;
        UsernameBox.Text = account.Username ?? "";
    }

    public bool LoggedIn { get; private set; }

    private void OnLoginClick(object sender, RoutedEventArgs e) =>
        _ = RunAsync(() => _account.LoginAsync(UsernameBox.Text.Trim(), PasswordBox.Password));

    private void OnRegisterClick(object sender, RoutedEventArgs e) =>
        _ = RunAsync(() => _account.RegisterAsync(UsernameBox.Text.Trim(), PasswordBox.Password, PhoneBox.Text.Trim()));

    private async Task RunAsync(Func<Task<string>> call)
    {
        LoginButton.IsEnabled = RegisterButton.IsEnabled = false;
        try
        {
            MessageText.Text = await call();
        }
        finally
        {
            LoginButton.IsEnabled = RegisterButton.IsEnabled = true;
        }
        if (_account.IsLoggedIn && !_account.NeedsLogin)
        {
            LoggedIn = true;
            Close();
        }
    }
}
