/*
 * Turns global keyboard and mouse-button shortcuts into events for the rest of the app. Initialize
 * creates a hidden window that receives WM_HOTKEY for combinations registered with RegisterHotKey.
 * It also installs a system-wide low-level mouse hook, because mouse buttons cannot be registered
 * that way. Both routes end in the same Translate and Toggle events. Registration results are
 * written back into the shared settings' HotkeyConfig objects, and StateChanged tells the UI to
 * reread them. Pausing unregisters the keyboard combinations and makes both routes ignore presses,
 * while Escape is registered only on request.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using ScreenTranslator.Models;
using ScreenTranslator.Win32;

namespace ScreenTranslator.Services
{
    public sealed class HotkeyService : IDisposable
    {
        /// <summary>
        /// These ids are passed to RegisterHotKey and come back in WM_HOTKEY's wParam; they only
        /// need to be unique for this window.
        /// </summary>
        private const int IdTranslateCursor = 9001;
        private const int IdTranslateRegion = 9002;
        private const int IdToggleOverlay = 9003;
        private const int IdEscapeOverlay = 9004;

        /// <summary>
        /// RegisterHotKey modifier flags, as stored in HotkeyConfig.Modifiers.
        /// </summary>
        public const uint MOD_ALT = 0x1;
        public const uint MOD_CONTROL = 0x2;
        public const uint MOD_SHIFT = 0x4;
        public const uint MOD_WIN = 0x8;

        private readonly LoggingService _logger;
        private readonly SettingsService _settings;
        private HwndSource _hwndSource;
        /// <summary>
        /// Zero means no hook is installed; the value is also passed on to CallNextHookEx.
        /// </summary>
        private nint _mouseHookHandle = IntPtr.Zero;
        /// <summary>
        /// Kept in a field so the delegate stays alive while native code holds a pointer to it; a
        /// collected delegate would crash the process when the hook fires.
        /// </summary>
        private NativeMethods.LowLevelMouseProc _mouseProcDelegate;
        /// <summary>
        /// True only while Escape is actually registered, so repeated enable or disable calls do
        /// nothing.
        /// </summary>
        private bool _escapeRegistered;
        private bool _disposed;

        public bool IsPaused { get; private set; }
        public event Action TranslateCursorRequested;
        public event Action TranslateRegionRequested;
        public event Action ToggleOverlayRequested;
        public event Action EscapePressed;
        public event Action<NativeMethods.POINT> LeftMouseButtonDown;

        /// <summary>
        /// Вызывается при ошибке регистрации, чтобы показать понятное уведомление пользователю.
        /// Сообщение содержит список конфликтующих хоткеев.
        /// </summary>
        public event Action<string> HotkeyConflictDetected;

        /// <summary>Состояние паузы / регистрации хоткеев изменилось – можно обновить UI.</summary>
        public event Action StateChanged;

        public HotkeyService(LoggingService logger, SettingsService settings)
        {
            _logger = logger;
            _settings = settings;
        }

        public void Initialize()
        {
            if (_hwndSource != null) return;

            // No WS_VISIBLE bit is set, so the window is never shown; it exists only to receive
            // WM_HOTKEY.
            var parameters = new HwndSourceParameters("ScreenTranslatorHotkeySink")
            {
                Width = 0,
                Height = 0,
                PositionX = 0,
                PositionY = 0,
                WindowStyle = 0
            };

            _hwndSource = new HwndSource(parameters);
            // The hook is attached before any hotkey is registered, so even the first press
            // reaches WndProc.
            _hwndSource.AddHook(WndProc);

            // The low-level hook callback runs on the thread that calls Initialize, and that
            // thread must keep pumping messages.
            InstallMouseHook();
            RegisterAllConfiguredHotkeys();
        }

        private void InstallMouseHook()
        {
            if (_mouseHookHandle != IntPtr.Zero) return;
            try
            {
                _mouseProcDelegate = MouseHookCallback;
                nint hInstance = NativeMethods.GetModuleHandle(null);
                // Thread id 0 makes the hook see mouse input for every desktop application. On
                // failure SetWindowsHookEx returns zero rather than throwing, so mouse shortcuts
                // silently never fire.
                _mouseHookHandle = NativeMethods.SetWindowsHookEx(NativeMethods.WH_MOUSE_LL, _mouseProcDelegate, hInstance, 0);
            }
            catch (Exception ex)
            {
                _logger?.Warn("HotkeyService", "Не удалось установить хук мыши: " + ex.Message);
            }
        }

        /// <summary>
        /// Повторная регистрация глобальных хоткеев. Возвращает список конфликтов
        /// (читаемые описания) для использования UI/логгером. Пустой список, если ошибок нет.
        /// </summary>
        public List<string> RegisterAllConfiguredHotkeys()
        {
            var conflicts = new List<string>();

            // Before Initialize or after Dispose there is no window, so an empty list is returned
            // and no status changes.
            if (_hwndSource == null || _hwndSource.Handle == IntPtr.Zero)
                return conflicts;

            // RegisterHotKey fails for an id that is already registered on this window, so the old
            // combinations are released first.
            UnregisterMainHotkeys();

            // While paused the combinations stay unregistered so other programs can use them, and
            // no conflict is raised.
            if (IsPaused)
            {
                _settings.Current.CursorHotkey.IsRegistered = false;
                _settings.Current.CursorHotkey.StatusMessage = "Приостановлено";
                _settings.Current.RegionHotkey.IsRegistered = false;
                _settings.Current.RegionHotkey.StatusMessage = "Приостановлено";
                _settings.Current.ToggleOverlayHotkey.IsRegistered = false;
                _settings.Current.ToggleOverlayHotkey.StatusMessage = "Приостановлено";
                StateChanged?.Invoke();
                return conflicts;
            }

            RegisterSingle(IdTranslateCursor, _settings.Current.CursorHotkey, conflicts);
            RegisterSingle(IdTranslateRegion, _settings.Current.RegionHotkey, conflicts);
            RegisterSingle(IdToggleOverlay, _settings.Current.ToggleOverlayHotkey, conflicts);

            if (conflicts.Count > 0)
            {
                string readable = "Конфликт горячих клавиш: " + string.Join("; ", conflicts) +
                    ". Измените комбинацию в разделе «Горячие клавиши».";
                _logger?.Warn("HotkeyService", readable);
                HotkeyConflictDetected?.Invoke(readable);
            }
            else
            {
                _logger?.Info("HotkeyService", "Все глобальные горячие клавиши успешно зарегистрированы.");
            }

            StateChanged?.Invoke();
            return conflicts;
        }

        private void RegisterSingle(int id, HotkeyConfig config, List<string> conflicts)
        {
            // VirtualKey 0 means no binding, and a null config is skipped without any status
            // change.
            if (config == null || config.VirtualKey == 0)
            {
                if (config != null)
                {
                    config.IsRegistered = false;
                    config.StatusMessage = "Не задано";
                }
                return;
            }

            // Mouse buttons cannot go through RegisterHotKey, so they are marked active without a
            // system check and served by MouseHookCallback; no conflict is ever reported for them.
            if (HotkeyConfig.IsMouseVirtualKey(config.VirtualKey))
            {
                config.IsRegistered = true;
                config.StatusMessage = "Активно (мышь)";
                return;
            }

            // MOD_NOREPEAT stops repeated WM_HOTKEY messages while the keys are held down.
            uint modifiers = config.Modifiers | NativeMethods.MOD_NOREPEAT;
            bool ok = NativeMethods.RegisterHotKey(_hwndSource.Handle, id, modifiers, config.VirtualKey);
            config.IsRegistered = ok;
            if (ok)
            {
                config.StatusMessage = "Активно";
            }
            else
            {
                config.StatusMessage = "Занято другой программой";
                // Any RegisterHotKey failure is listed as "readable combination (display name)".
                conflicts.Add(config.ToReadableString() + " (" + config.DisplayName + ")");
            }
        }

        /// <summary>
        /// Включает/отключает глобальную регистрацию Escape для скрытия оверлеев.
        /// Регистрируется только пока любой оверлей видим, иначе Escape-клавиша
        /// «воруется» у всех остальных приложений.
        /// </summary>
        public void SetEscapeHookEnabled(bool enable)
        {
            if (_hwndSource == null || _hwndSource.Handle == IntPtr.Zero) return;

            // A failed registration leaves _escapeRegistered false, so the next enable call tries
            // again.
            if (enable && !_escapeRegistered)
            {
                _escapeRegistered = NativeMethods.RegisterHotKey(_hwndSource.Handle, IdEscapeOverlay, NativeMethods.MOD_NOREPEAT, NativeMethods.VK_ESCAPE);
            }
            else if (!enable && _escapeRegistered)
            {
                NativeMethods.UnregisterHotKey(_hwndSource.Handle, IdEscapeOverlay);
                _escapeRegistered = false;
            }
        }

        public void SetPaused(bool paused)
        {
            // An unchanged state means no log line, no re-registration and no StateChanged.
            if (IsPaused == paused) return;
            IsPaused = paused;

            _logger?.Info("HotkeyService", IsPaused ? "Переводчик приостановлен." : "Переводчик возобновлён.");
            RegisterAllConfiguredHotkeys();
        }

        public void TogglePaused()
        {
            SetPaused(!IsPaused);
        }

        private void UnregisterMainHotkeys()
        {
            if (_hwndSource == null || _hwndSource.Handle == IntPtr.Zero) return;
            NativeMethods.UnregisterHotKey(_hwndSource.Handle, IdTranslateCursor);
            NativeMethods.UnregisterHotKey(_hwndSource.Handle, IdTranslateRegion);
            NativeMethods.UnregisterHotKey(_hwndSource.Handle, IdToggleOverlay);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == NativeMethods.WM_HOTKEY)
            {
                int id = wParam.ToInt32();
                switch (id)
                {
                    case IdTranslateCursor:
                        // A WM_HOTKEY that arrives after pausing is left unhandled.
                        if (!IsPaused)
                        {
                            handled = true;
                            TranslateCursorRequested?.Invoke();
                        }
                        break;
                    case IdTranslateRegion:
                        if (!IsPaused)
                        {
                            handled = true;
                            TranslateRegionRequested?.Invoke();
                        }
                        break;
                    case IdToggleOverlay:
                        if (!IsPaused)
                        {
                            handled = true;
                            ToggleOverlayRequested?.Invoke();
                        }
                        break;
                    // Escape is not gated by the pause, so overlays can still be dismissed while
                    // paused.
                    case IdEscapeOverlay:
                        handled = true;
                        EscapePressed?.Invoke();
                        break;
                }
            }
            return IntPtr.Zero;
        }

        private nint MouseHookCallback(int nCode, IntPtr wParam, nint lParam)
        {
            // A negative nCode must go straight to CallNextHookEx.
            if (nCode >= 0)
            {
                try
                {
                    int msg = wParam.ToInt32();
                    uint mouseVk = 0;
                    // Button-down messages map to VK_LBUTTON, VK_RBUTTON, VK_MBUTTON, VK_XBUTTON1
                    // and VK_XBUTTON2, the codes compared with HotkeyConfig.VirtualKey. Button-up,
                    // move and wheel messages leave mouseVk at 0 and are ignored.
                    if (msg == NativeMethods.WM_LBUTTONDOWN) mouseVk = 0x01;
                    else if (msg == NativeMethods.WM_RBUTTONDOWN) mouseVk = 0x02;
                    else if (msg == NativeMethods.WM_MBUTTONDOWN) mouseVk = 0x04;
                    else if (msg == NativeMethods.WM_XBUTTONDOWN)
                    {
                        var info = Marshal.PtrToStructure<NativeMethods.MSLLHOOKSTRUCT>(lParam);
                        // The high word of mouseData names the side button: for mouseData
                        // 0x00020000 it is 2, which gives 0x06.
                        ushort xButton = (ushort)((info.mouseData >> 16) & 0xFFFF);
                        if (xButton == 1) mouseVk = 0x05;
                        else if (xButton == 2) mouseVk = 0x06;
                    }

                    if (mouseVk != 0)
                    {
                        var info = Marshal.PtrToStructure<NativeMethods.MSLLHOOKSTRUCT>(lParam);
                        uint activeMods = NativeMethods.GetCurrentKeyboardModifiers();
                        ProcessMouseButtonDown(mouseVk, activeMods, info.pt);
                    }
                }
                catch
                {
                }
            }

            // The return value of ProcessMouseButtonDown is ignored and the next hook is always
            // called, so a click used as a shortcut still reaches the window under the cursor.
            return NativeMethods.CallNextHookEx(_mouseHookHandle, nCode, wParam, lParam);
        }

        public bool ProcessMouseButtonDown(uint mouseVk, uint activeModifiers, NativeMethods.POINT pt)
        {
            // Если не на паузе, роутим клики кнопок мыши для глобальных хоткеев
            if (!IsPaused)
            {
                // If two actions share one binding, only the first match fires, checked in the
                // order cursor, region, overlay.
                if (MatchesMouseHotkey(_settings.Current.CursorHotkey, mouseVk, activeModifiers))
                {
                    DispatchAsync(() => TranslateCursorRequested?.Invoke());
                    return true;
                }

                if (MatchesMouseHotkey(_settings.Current.RegionHotkey, mouseVk, activeModifiers))
                {
                    DispatchAsync(() => TranslateRegionRequested?.Invoke());
                    return true;
                }

                if (MatchesMouseHotkey(_settings.Current.ToggleOverlayHotkey, mouseVk, activeModifiers))
                {
                    DispatchAsync(() => ToggleOverlayRequested?.Invoke());
                    return true;
                }
            }

            // Уведомляем слушателей о нажатии левой кнопки, чтобы закрывать Pin Popup (даже если на паузе)
            if (mouseVk == 0x01)
            {
                // A left click that matched a shortcut has already returned above; every other
                // left click raises this event, paused or not.
                DispatchAsync(() => LeftMouseButtonDown?.Invoke(pt));
            }

            return false;
        }

        private static bool MatchesMouseHotkey(HotkeyConfig cfg, uint mouseVk, uint activeModifiers)
        {
            if (cfg == null || cfg.VirtualKey == 0) return false;
            // Modifiers must match exactly, so Ctrl plus the middle button does not fire while
            // Shift is also held.
            return cfg.VirtualKey == mouseVk && cfg.Modifiers == activeModifiers;
        }

        private static void DispatchAsync(Action action)
        {
            var app = Application.Current;
            if (app != null && app.Dispatcher != null)
            {
                // BeginInvoke queues the handlers onto the UI thread and returns at once, which
                // keeps the hook callback short; Windows may skip or remove a low-level hook that
                // is slow to return.
                app.Dispatcher.BeginInvoke(action);
            }
            else
            {
                action?.Invoke();
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            // Set before cleanup, so a second Dispose does nothing even if the first one threw;
            // cleanup errors are swallowed.
            _disposed = true;

            try
            {
                if (_mouseHookHandle != IntPtr.Zero)
                {
                    NativeMethods.UnhookWindowsHookEx(_mouseHookHandle);
                    _mouseHookHandle = IntPtr.Zero;
                }

                // The hotkeys need the window handle, so they are released before the window is
                // disposed.
                SetEscapeHookEnabled(false);
                UnregisterMainHotkeys();
                if (_hwndSource != null)
                {
                    _hwndSource.RemoveHook(WndProc);
                    _hwndSource.Dispose();
                    _hwndSource = null;
                }
            }
            catch
            {
            }
        }
    }
}
