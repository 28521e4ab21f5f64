/*
 * The program's start. Main creates the services in dependency order, applies the saved theme
 * before any window exists, builds the main window and only then initializes the hotkeys, so a
 * conflict found at start reaches the window's banner through the coordinator. The window is shown
 * unless the arguments hold --minimized (the autostart entry); the notification-area icon is the
 * way back to a hidden window and the way out of the program. The application shuts down
 * explicitly when the main window really closes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using ScreenTranslator.Services;
using ScreenTranslator.UI;

namespace ScreenTranslator
{
    public sealed class App : Application
    {
        private TranslationCoordinator _coordinator;
        private HotkeyService _hotkeys;
        private OverlayService _overlay;
        private MainWindow _mainWindow;
        private System.Windows.Forms.NotifyIcon _trayIcon;

        [STAThread]
        public static void Main(string[] args)
        {
            var app = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            app.Start(args);
            app.Run();
        }

        private void Start(string[] args)
        {
            var logger = new LoggingService();
            var settings = new SettingsService(logger);
            settings.Load();
            ThemeManager.ApplyTheme(settings.Current.Theme);

            var cache = new TranslationCache(settings.Current.MaxCacheEntries);
            var capture = new ScreenCaptureService(logger);
            var ocr = new TextRecognitionService(logger, settings, capture);
            var translator = new TranslationService(logger, settings, cache);
            _overlay = new OverlayService(logger, settings);
            _hotkeys = new HotkeyService(logger, settings);
            _coordinator = new TranslationCoordinator(logger, settings, cache, capture, ocr, translator, _overlay, _hotkeys);
            _mainWindow = new MainWindow(logger, settings, cache, ocr, translator, _overlay, _hotkeys, _coordinator);
            _mainWindow.Closed += (s, e) => OnMainWindowClosed();
            _hotkeys.Initialize();

            CreateTrayIcon();
            logger.Info("App", "Приложение запущено.");

            if (!args.Any(a => string.Equals(a, "--minimized", StringComparison.OrdinalIgnoreCase)))
            {
                _mainWindow.Show();
            }
        }

        private void CreateTrayIcon()
        {
            var menu = new System.Windows.Forms.ContextMenuStrip { ShowImageMargin = false };
            menu.Items.Add("Открыть Screen Translator", null, (s, e) => ShowMainWindow());
            menu.Items.Add("Выход", null, (s, e) => _mainWindow.RequestRealExit());

            _trayIcon = new System.Windows.Forms.NotifyIcon
            {
                Icon = System.Drawing.SystemIcons.Application,
                Text = "Screen Translator",
                ContextMenuStrip = menu,
                Visible = true
            };
            _trayIcon.DoubleClick += (s, e) => ShowMainWindow();

            ApplyTrayMenuTheme();
            ThemeManager.ThemeChanged += theme => ApplyTrayMenuTheme();
        }

        /// <summary>
        /// Colours the tray menu with the current theme's brushes.
        /// </summary>
        private void ApplyTrayMenuTheme()
        {
            // The items take the menu's colours, since theirs are ambient properties.
            _trayIcon.ContextMenuStrip.BackColor = ToDrawingColor(ThemeManager.GetBrush("CardBgBrush"));
            _trayIcon.ContextMenuStrip.ForeColor = ToDrawingColor(ThemeManager.GetBrush("TextPrimaryBrush"));
        }

        private static System.Drawing.Color ToDrawingColor(Brush brush)
        {
            Color c = (brush as SolidColorBrush)?.Color ?? Colors.Black;
            return System.Drawing.Color.FromArgb(c.R, c.G, c.B);
        }

        /// <summary>
        /// Brings back the main window after it was hidden to the tray, minimised or never shown.
        /// </summary>
        private void ShowMainWindow()
        {
            _mainWindow.Show();
            if (_mainWindow.WindowState == WindowState.Minimized)
            {
                _mainWindow.WindowState = WindowState.Normal;
            }
            _mainWindow.Activate();
        }

        private void OnMainWindowClosed()
        {
            _coordinator.Dispose();
            _hotkeys.Dispose();
            _overlay.Dispose();
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            Shutdown();
        }
    }
}
