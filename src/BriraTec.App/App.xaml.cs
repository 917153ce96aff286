using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using BriraTec.Core.Diagnostics;
using BriraTec.Core.Modules;

namespace BriraTec.App;

/// <summary>
/// The start: data folder, logger, settings, theme, hotkeys, host, quick actions, then the modules,
/// each initialised before any view is made; then the login window or the main window.
/// </summary>
public partial class App : Application
{
    private readonly List<IBriraTecModule> _modules = [];
    private AppHost? _host;
    private HotkeyManager? _hotkeys;
    private MainWindow? _mainWindow;
    private LoginWindow? _loginWindow;

    internal static string AppVersion => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BriraTec");
        Directory.CreateDirectory(dataDirectory);
        var logger = new FileLogger(dataDirectory);
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        // The process ends when this handler returns, so it alone waits a few seconds for the report.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            Report("crash", args.ExceptionObject as Exception ?? new Exception(args.ExceptionObject?.ToString()))
                .Wait(TimeSpan.FromSeconds(3));
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            args.SetObserved();
            Report("task", args.Exception);
        };

        var settings = new JsonSettingsService(dataDirectory);
        var theme = new ThemeService(settings);
        theme.ApplySaved();
        _hotkeys = new HotkeyManager(settings);
        _host = new AppHost(this, settings, _hotkeys, logger, theme, dataDirectory);
        FeatureGate.Host = _host;
        _host.QuickActions = new QuickActionStore(_host);

        var loader = new ModuleLoader(logger);
        Type[] moduleAssemblyMarkers =
        [
            typeof(Modules.Account.AccountModule), typeof(Modules.Launcher.LauncherModule),
            typeof(Modules.Ocr.OcrModule), typeof(Modules.Rename.RenameModule),
            typeof(Modules.Screenshot.EditorWindow), typeof(Modules.Search.SearchModule),
            typeof(Modules.Settings.SettingsModule), typeof(Modules.Tools.NetworkToolboxModule)
        ];
        var candidates = loader.LoadBuiltIn(moduleAssemblyMarkers.SelectMany(t => t.Assembly.GetTypes()))
            .Concat(loader.LoadPlugins(_host.PluginsDirectory));
        foreach (var module in candidates)
        {
            try
            {
                module.Initialize(_host);
                _modules.Add(module);
            }
            catch (Exception ex)
            {
                logger.Error($"模块初始化失败，已跳过：{module.Id}", ex);
            }
        }

        if (_host.Account?.NeedsLogin == true) ShowLogin();
        else ShowMain();
    }

    /// <summary>The login window; the main window is hidden until a login succeeds.</summary>
    internal void ShowLogin()
    {
        _mainWindow?.Hide();
        if (_loginWindow is not null)
        {
            _loginWindow.Activate();
            return;
        }
        _loginWindow = new LoginWindow(_host!.Account!);
        _loginWindow.Closed += (_, _) =>
        {
            var loggedIn = _loginWindow.LoggedIn;
            _loginWindow = null;
            if (loggedIn) ShowMain();
            else Shutdown();
        };
        _loginWindow.Show();
    }

    /// <summary>While the login window is open it is brought forward instead; the main window waits for a login.</summary>
    internal void ShowMain()
    {
        if (_loginWindow is not null)
        {
            _loginWindow.Activate();
            return;
        }
        if (_mainWindow is null)
        {
            _mainWindow = new MainWindow(_host!, _modules);
            _mainWindow.Closed += (_, _) => Shutdown();
            MainWindow = _mainWindow;
        }
        _mainWindow.Show();
        if (_mainWindow.WindowState == WindowState.Minimized) _mainWindow.WindowState = WindowState.Normal;
        _mainWindow.Activate();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        foreach (var module in _modules.OfType<IDisposable>())
        {
            try { module.Dispose(); }
            catch (Exception ex) { _host?.Logger.Error($"模块释放失败：{module}", ex); }
        }
        _hotkeys?.Dispose();
        _host?.Settings.Save();
        base.OnExit(e);
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        e.Handled = true;
        Report("ui", e.Exception);
        MessageBox.Show("出现了一个错误，已记录：" + e.Exception.Message, "BriraTec", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>Logs the exception and sends it to the account server.</summary>
    private Task Report(string kind, Exception ex)
    {
        _host?.Logger.Error($"未处理的异常（{kind}）", ex);
        var account = _host?.Account;
        return ErrorReporter.ReportAsync(account?.ServerUrl, AppVersion, account?.DeviceId ?? "", account?.Username,
            kind, ex.Source, ex.Message, ex.ToString(), account?.Token);
    }
}
