using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BriraTec.Core.Modules;

namespace BriraTec.App;

/// <summary>
/// 首页 (home cards, home actions and 我的动作, grouped by Category and sorted by Order) and one tab per
/// module that is no window module and gives a view.
/// </summary>
public partial class MainWindow : Window
{
    private readonly IModuleHost _host;
    private readonly IReadOnlyList<IBriraTecModule> _modules;

    private sealed record HomeItem(string Icon, string Title, string Description, string Category, int Order,
        string Hotkey, string Color, Func<Task> Click);

    public MainWindow(IModuleHost host, IReadOnlyList<IBriraTecModule> modules)
    {
        _host = host;
        _modules = modules;
        InitializeComponent();
        foreach (var module in modules.Where(m => m is not IWindowModule))
        {
            try
            {
                if (module.CreateMainView() is { } view)
                    Tabs.Items.Add(new TabItem { Header = module.Name, Content = view });
            }
            catch (Exception ex)
            {
                host.Logger.Error($"模块视图创建失败：{module.Id}", ex);
            }
        }
        if (host.QuickActions is QuickActionStore store) store.Changed += (_, _) => BuildHome();
        if (host.Account is { } account) account.FeaturesChanged += (_, _) => Dispatcher.Invoke(BuildHome);
        BuildHome();
    }

    private void BuildHome()
    {
        var items = new List<HomeItem>();
        foreach (var module in _modules)
        {
            if (module is IHomeCardProvider provider && module is IWindowModule windowModule)
            {
                var card = provider.GetHomeCard();
                items.Add(new HomeItem(card.Icon, card.Title, card.Description, card.Category, card.Order, card.Hotkey,
                    card.Color, () => { windowModule.OpenWindow(_host); return Task.CompletedTask; }));
            }
            if (module is IHomeActionProvider actions)
            {
                items.AddRange(actions.GetHomeActions().Select(a =>
                    new HomeItem(a.Icon, a.Title, a.Description, a.Category, a.Order, a.Hotkey, a.Color, a.Action)));
            }
        }
        if (_host.QuickActions is QuickActionStore store && _host.Account?.HasFeature(AccountFeatures.QuickActions) == true)
        {
            items.AddRange(store.Load().Select((d, i) => new HomeItem("⚡", d.Title, d.Detail.Length > 0 ? d.Detail : d.Target,
                AccountFeatures.DisplayName(AccountFeatures.QuickActions), 1000 + i, "", "#FF64748B",
                () => { QuickActionStore.Open(d); return Task.CompletedTask; })));
        }

        HomePanel.Children.Clear();
        foreach (var group in items.OrderBy(i => i.Order).GroupBy(i => i.Category))
        {
            var header = new TextBlock
            {
                Text = group.Key, FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(4, 12, 0, 8)
            };
            header.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
            HomePanel.Children.Add(header);
            var wrap = new WrapPanel();
            foreach (var item in group) wrap.Children.Add(CreateCard(item));
            HomePanel.Children.Add(wrap);
        }
    }

    private Button CreateCard(HomeItem item)
    {
        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = $"{item.Icon}  {item.Title}", FontSize = 15, FontWeight = FontWeights.SemiBold });
        text.Children.Add(new TextBlock { Text = item.Description, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
        if (item.Hotkey.Length > 0) text.Children.Add(new TextBlock { Text = item.Hotkey, Opacity = 0.75, Margin = new Thickness(0, 4, 0, 0) });
        var button = new Button
        {
            Content = text, Width = 220, MinHeight = 90, Margin = new Thickness(4), Padding = new Thickness(12),
            HorizontalContentAlignment = HorizontalAlignment.Left, VerticalContentAlignment = VerticalAlignment.Top,
            Foreground = Brushes.White, BorderThickness = new Thickness(0),
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(item.Color))
        };
        button.Click += async (_, _) =>
        {
            try
            {
                await item.Click();
            }
            catch (Exception ex)
            {
                _host.Logger.Error($"首页功能执行失败：{item.Title}", ex);
                MessageBox.Show(this, ex.Message, item.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        };
        return button;
    }
}
