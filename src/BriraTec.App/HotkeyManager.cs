using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;
using BriraTec.Core.Modules;

namespace BriraTec.App;

/// <summary>
/// Global hotkeys over Win32 RegisterHotKey on a message-only window made at startup. A combination
/// the user saved in the "hotkeys" settings wins over the module's default.
/// </summary>
public sealed class HotkeyManager : IHotkeyManager, IDisposable
{
    private const int WmHotkey = 0x0312;
    private const uint ModNoRepeat = 0x4000;

    private readonly ISettingsService _settings;
    private readonly HwndSource _window;
    private readonly List<HotkeyBinding> _bindings = [];
    private readonly Dictionary<string, int> _nativeIds = [];
    private readonly List<string> _failed = [];
    private int _nextNativeId = 1;

    public HotkeyManager(ISettingsService settings)
    {
        _settings = settings;
        // HWND_MESSAGE (-3)：只收消息、不显示的窗口
        _window = new HwndSource(new HwndSourceParameters("BriraTecHotkeys") { ParentWindow = new IntPtr(-3) });
        _window.AddHook(WndProc);
    }

    public event EventHandler<HotkeyEventArgs>? HotkeyPressed;
    public event EventHandler? RegistrationStateChanged;

    public IReadOnlyList<HotkeyBinding> Bindings => _bindings;
    public IReadOnlyList<string> FailedBindingIds => _failed;

    public bool Register(string id, string displayName, ModifierKeys defaultModifiers = ModifierKeys.None, Key defaultKey = Key.None)
    {
        var saved = _settings.Get<int[]>("hotkeys", id);
        var binding = saved is { Length: 2 }
            ? new HotkeyBinding(id, displayName, (ModifierKeys)saved[0], (Key)saved[1])
            : new HotkeyBinding(id, displayName, defaultModifiers, defaultKey);
        Unbind(id);
        _bindings.RemoveAll(b => b.Id == id);
        _bindings.Add(binding);
        var ok = Bind(binding);
        RegistrationStateChanged?.Invoke(this, EventArgs.Empty);
        return ok;
    }

    public bool TryApply(string id, ModifierKeys modifiers, Key key)
    {
        var index = _bindings.FindIndex(b => b.Id == id);
        if (index < 0) return false;
        var old = _bindings[index];
        Unbind(id);
        var updated = old with { Modifiers = modifiers, Key = key };
        if (!Bind(updated))
        {
            // 组合键被占用：恢复原来的绑定
            Bind(old);
            RegistrationStateChanged?.Invoke(this, EventArgs.Empty);
            return false;
        }
        _bindings[index] = updated;
        _settings.Set("hotkeys", id, new[] { (int)modifiers, (int)key });
        RegistrationStateChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public void Unregister(string id)
    {
        Unbind(id);
        _bindings.RemoveAll(b => b.Id == id);
        RegistrationStateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ReapplyAll()
    {
        foreach (var binding in _bindings)
        {
            Unbind(binding.Id);
            Bind(binding);
        }
        RegistrationStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>A binding without a key is listed but not bound, and counts as no failure.</summary>
    private bool Bind(HotkeyBinding binding)
    {
        _failed.Remove(binding.Id);
        if (binding.Key == Key.None) return true;
        var nativeId = _nextNativeId++;
        var vk = (uint)KeyInterop.VirtualKeyFromKey(binding.Key);
        if (!RegisterHotKey(_window.Handle, nativeId, (uint)binding.Modifiers | ModNoRepeat, vk))
        {
            _failed.Add(binding.Id);
            return false;
        }
        _nativeIds[binding.Id] = nativeId;
        return true;
    }

    private void Unbind(string id)
    {
        if (_nativeIds.Remove(id, out var nativeId))
            UnregisterHotKey(_window.Handle, nativeId);
        _failed.Remove(id);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WmHotkey)
        {
            var nativeId = wParam.ToInt32();
            var id = _nativeIds.FirstOrDefault(p => p.Value == nativeId).Key;
            if (id is not null)
            {
                HotkeyPressed?.Invoke(this, new HotkeyEventArgs(id));
                handled = true;
            }
        }
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        foreach (var nativeId in _nativeIds.Values)
            UnregisterHotKey(_window.Handle, nativeId);
        _nativeIds.Clear();
        _window.Dispose();
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
}
