/*
 * Provides a WPF window for scheduling a power action, either at a Beijing wall-clock time or
 * after a delay in minutes, and for listing and cancelling the schedules that are still pending.
 * The constructor creates a PowerScheduleService over the host's data directory and pre-fills the
 * date and time boxes. Adding a schedule validates the input, asks for confirmation, awaits
 * CreateAsync and then rebuilds the list. Each list row's cancel button awaits CancelAsync and
 * rebuilds the list the same way, and failures from the service appear in StatusText instead of
 * propagating.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BriraTec.Core.Modules;

namespace BriraTec.Modules.Tools;

public partial class ScheduledPowerWindow : Window
{
    private readonly IModuleHost _host;
    private readonly PowerScheduleService _schedules;

    public ScheduledPowerWindow(IModuleHost host)
    {
        InitializeComponent();
        _host = host;
        _schedules = new PowerScheduleService(host.DataDirectory);

        // Suggesting thirty minutes ahead means the default values pass the ten-second minimum
        // that OnAddClick enforces.
        var suggestedBeijingTime = PowerScheduleService.NowInBeijing().AddMinutes(30);
        DateBox.Text = suggestedBeijingTime.ToString("yyyy-MM-dd");
        TimeBox.Text = suggestedBeijingTime.ToString("HH:mm");
        Loaded += delegate { RefreshSchedules(); };
    }

    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        // The main window is shown before this one closes, so the host always has a visible
        // window.
        _host.ShowMainWindow();
        Close();
    }

    private void OnModeChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while InitializeComponent is still building the tree, before
        // the named panels are assigned, so that early call is ignored.
        if (ClockPanel == null)
        {
            return;
        }

        // Any tag other than "Delay", including no selection at all, keeps the clock inputs
        // visible.
        var mode = (ModeCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        var delay = mode == "Delay";
        ClockPanel.Visibility = delay ? Visibility.Collapsed : Visibility.Visible;
        DelayLabel.Visibility = delay ? Visibility.Visible : Visibility.Collapsed;
        MinutesBox.Visibility = delay ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void OnAddClick(object sender, RoutedEventArgs e)
    {
        StatusText.Text = "";
        DateTimeOffset runAt;
        var mode = (ModeCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        if (mode == "Delay")
        {
            // The upper bound is 7 × 24 × 60 = 10080 minutes, which is one week. For example, "90"
            // runs ninety minutes from now, while "0", "-5" and non-numeric text are rejected.
            if (!int.TryParse(MinutesBox.Text, out var minutes) || minutes < 1 || minutes > 7 * 24 * 60)
            {
                StatusText.Text = "请输入 1~10080 分钟。";
                MinutesBox.Focus();
                return;
            }

            runAt = PowerScheduleService.NowInBeijing().AddMinutes(minutes);
        }
        else
        {
            if (!DateTime.TryParseExact(
                    DateBox.Text.Trim() + " " + TimeBox.Text.Trim(),
                    "yyyy-MM-dd HH:mm",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var beijingDateTime))
            {
                StatusText.Text = "日期和时间格式应为 yyyy-MM-dd 与 HH:mm。";
                DateBox.Focus();
                return;
            }

            // The parsed value is a wall-clock reading in Beijing time, and FromBeijing turns it
            // into an offset-aware instant with its time part passed separately.
            runAt = PowerScheduleService.FromBeijing(beijingDateTime, TimeOnly.FromDateTime(beijingDateTime));
            // This ten-second margin applies only to clock mode, because delay mode already starts
            // at least one minute ahead.
            if (runAt <= PowerScheduleService.NowInBeijing().AddSeconds(10))
            {
                StatusText.Text = "北京时间需要晚于当前时间至少 10 秒。";
                return;
            }
        }

        // A missing or unrecognised action tag falls back to the enum's default value instead of
        // raising an error.
        var action = Enum.TryParse<PowerActionKind>(
            (ActionCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString(),
            out var parsed)
            ? parsed
            : default(PowerActionKind);
        var actionName = PowerScheduleService.DisplayAction(action);
        var confirm = MessageBox.Show(
            $"确定在北京时间 {runAt:yyyy-MM-dd HH:mm} 执行「{actionName}」吗？\n\n执行时未保存的工作可能丢失。",
            "添加定时任务",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning);
        // Cancelling or closing the dialog leaves nothing created.
        if (confirm != MessageBoxResult.OK)
        {
            return;
        }

        try
        {
            // Disabling the button while the await is pending blocks a second click from adding a
            // duplicate, and the finally block re-enables it after success or failure.
            AddButton.IsEnabled = false;
            StatusText.Text = "正在写入 Windows 任务计划…";
            var schedule = await _schedules.CreateAsync(runAt, action);
            // The message uses the returned schedule rather than the local runAt and action
            // values.
            StatusText.Text = $"已添加：北京时间 {schedule.RunAt:yyyy-MM-dd HH:mm} {PowerScheduleService.DisplayAction(schedule.Action)}";
            RefreshSchedules();
        }
        catch (Exception exception)
        {
            StatusText.Text = exception.Message;
        }
        finally
        {
            AddButton.IsEnabled = true;
        }
    }

    private void RefreshSchedules()
    {
        // The list is rebuilt from scratch on every refresh rather than updated item by item.
        ScheduleList.Children.Clear();
        var schedules = _schedules.List();
        if (schedules.Count == 0)
        {
            ScheduleList.Children.Add(new TextBlock
            {
                Text = "当前没有待执行的定时任务。",
                FontSize = 11.5,
                Foreground = (Brush)FindResource("TextMuted"),
                TextWrapping = TextWrapping.Wrap,
            });
            return;
        }

        foreach (var item in schedules)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 7) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var label = new TextBlock
            {
                Text =
                    $"北京时间 {item.RunAt:yyyy-MM-dd HH:mm} · {PowerScheduleService.DisplayAction(item.Action)}",
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)FindResource("TextPrimary"),
            };
            row.Children.Add(label);

            var cancel = new Button
            {
                Content = "取消",
                Height = 28,
                Padding = new Thickness(12, 0, 12, 0),
                Margin = new Thickness(8, 0, 0, 0),
                Cursor = Cursors.Hand,
                BorderThickness = new Thickness(0),
                Background = (Brush)FindResource("SurfaceAltBrush"),
                Foreground = (Brush)FindResource("DangerBrush"),
            };
            // The handler captures this row's item and button. After success the rebuild discards
            // the row, and after failure the button is re-enabled so the user can retry.
            cancel.Click += async (_, _) =>
            {
                cancel.IsEnabled = false;
                StatusText.Text = "正在取消…";
                try
                {
                    await _schedules.CancelAsync(item);
                    StatusText.Text = "定时任务已取消。";
                    RefreshSchedules();
                }
                catch (Exception exception)
                {
                    StatusText.Text = exception.Message;
                    cancel.IsEnabled = true;
                }
            };
            // The label fills the star-sized first column, and the button sits in the auto-sized
            // second column.
            Grid.SetColumn(cancel, 1);
            row.Children.Add(cancel);
            ScheduleList.Children.Add(row);
        }
    }
}
