/*
 * Builds and runs the application's settings window: a borderless WPF window with a custom title
 * bar, a sidebar of page buttons and a scrolling content area, all assembled in code. Each sidebar
 * entry maps a page id to a builder method. SelectPage restyles the sidebar and replaces the
 * scroller's content with a freshly built page, so every page reads the current settings when it
 * is built, and selecting the same page again is how a page refreshes. Controls write straight
 * into the shared settings object, call Save, and then prompt the overlay, hotkey, cache or
 * coordinator service that depends on the changed value. Events from the coordinator and hotkey
 * service are queued onto the window's dispatcher before they touch any control, and a close
 * request may hide the window unless RequestRealExit is used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Shell;
using ScreenTranslator.Models;
using ScreenTranslator.Services;
using ScreenTranslator.Win32;

namespace ScreenTranslator.UI
{
    /// <summary>
    /// The window receives every service through its constructor. It only reads and writes through
    /// them and never creates one, so the caller decides their lifetime.
    /// </summary>
    public sealed class MainWindow : Window
    {
        /// <summary>
        /// Services passed in by the caller and kept for the window's whole life. Nothing in this
        /// class disposes them or replaces them after construction.
        /// </summary>
        private readonly LoggingService _logger;
        private readonly SettingsService _settings;
        private readonly TranslationCache _cache;
        private readonly TextRecognitionService _ocr;
        private readonly TranslationService _translator;
        private readonly OverlayService _overlay;
        private readonly HotkeyService _hotkeys;
        private readonly TranslationCoordinator _coordinator;

        /// <summary>
        /// Controls that survive page rebuilds: the scroller whose Content is swapped on every page
        /// change, the banner and its text reused by ShowBanner, the header badge refreshed by
        /// UpdateHeaderStatus, and the theme icon whose geometry is replaced when the theme flips.
        /// All of them are assigned while BuildWindowLayout runs inside the constructor.
        /// </summary>
        private ScrollViewer _contentScroller;
        private Border _notificationBanner;
        private TextBlock _notificationText;
        private Border _headerStatusBadge;
        private TextBlock _headerStatusText;
        private System.Windows.Shapes.Path _themeToggleIcon;

        /// <summary>
        /// Stays false unless RequestRealExit sets it. OnWindowClosing checks it to decide whether
        /// a close request is allowed through or turned into hiding the window.
        /// </summary>
        private bool _allowRealExit = false;
        /// <summary>
        /// One entry per sidebar button, appended by AddNavItem in on-screen order. SelectPage
        /// walks the list to give the entry whose Id matches the page the active style and to reset
        /// every other entry.
        /// </summary>
        private readonly List<(string Id, string Title, string IconData, Border ButtonBorder, System.Windows.Shapes.Path IconPath, TextBlock Label, Border IndicatorBar)> _navItems = new List<(string, string, string, Border, System.Windows.Shapes.Path, TextBlock, Border)>();
        /// <summary>
        /// Id of the page currently in the scroller. Hover handlers, the theme toggle and
        /// OnCoordinatorStateChanged compare against it to decide what to repaint or rebuild.
        /// BuildWindowLayout selects home again at startup, so the sidebar styling and the content
        /// agree from the first frame.
        /// </summary>
        private string _activePageId = "home";

        /// <summary>
        /// Stores the services and then sizes the window. The 800 by 540 minimum keeps room for the
        /// 224-pixel sidebar next to a usable content column.
        /// </summary>
        public MainWindow(LoggingService logger, SettingsService settings, TranslationCache cache, TextRecognitionService ocr, TranslationService translator, OverlayService overlay, HotkeyService hotkeys, TranslationCoordinator coordinator)
        {
            _logger = logger;
            _settings = settings;
            _cache = cache;
            _ocr = ocr;
            _translator = translator;
            _overlay = overlay;
            _hotkeys = hotkeys;
            _coordinator = coordinator;

            Title = "Screen Translator";
            Width = 920;
            Height = 680;
            MinWidth = 800;
            MinHeight = 540;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // With no system window style and a WindowChrome whose caption height is zero, the
            // window draws and drives its own title bar. The 4-pixel resize border keeps edge
            // resizing working even though the system frame is gone.
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.CanResize;
            FontFamily = new FontFamily("Segoe UI");

            WindowChrome.SetWindowChrome(this, new WindowChrome
            {
                CaptionHeight = 0,
                ResizeBorderThickness = new Thickness(4),
                GlassFrameThickness = new Thickness(1),
                CornerRadius = new CornerRadius(0),
                UseAeroCaptionButtons = false
            });

            // The layout is built before any event subscription, so the banner, scroller and
            // header badge already exist when the first coordinator or hotkey event arrives. Each
            // of the three handlers below goes through Dispatcher.BeginInvoke, which queues the
            // work on the window's UI thread and does not block the thread that raised the event.
            BuildWindowLayout();

            SourceInitialized += OnWindowSourceInitialized;
            Closing += OnWindowClosing;

            // Subscribe coordinator events
            _coordinator.StateChanged += () => Dispatcher.BeginInvoke(new Action(OnCoordinatorStateChanged));
            // A notification carries a message and an error flag. ShowBanner drops blank messages
            // and uses the flag to choose the border colour.
            _coordinator.NotificationMessage += (msg, isErr) => Dispatcher.BeginInvoke(new Action(() => ShowBanner(msg, isErr)));
            // A pause change from the hotkey service only repaints the header badge here. The home
            // page's own pause button rebuilds the page itself after toggling.
            _hotkeys.StateChanged += () => Dispatcher.BeginInvoke(new Action(UpdateHeaderStatus));
        }

        /// <summary>
        /// Runs once the native window exists, which is the earliest point where
        /// WindowInteropHelper returns a non-zero handle. It passes a 4-byte integer value to a DWM
        /// window attribute. Any exception from that native call is swallowed, so window styling
        /// can never stop the window from opening.
        /// </summary>
        private void OnWindowSourceInitialized(object sender, EventArgs e)
        {
            try
            {
                IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                if (hwnd != IntPtr.Zero)
                {
                    int cornerPref = 2;
                    NativeMethods.DwmSetWindowAttribute(hwnd, 33, ref cornerPref, 4);
                }
            }
            catch { }
        }

        /// <summary>
        /// When minimise-to-tray is enabled, this is the only path that really closes the window.
        /// The flag is set before Close, so OnWindowClosing lets this close go through.
        /// </summary>
        public void RequestRealExit()
        {
            _allowRealExit = true;
            Close();
        }

        /// <summary>
        /// Cancelling the close and hiding the window keeps the window object, its pages and its
        /// event subscriptions alive, so the window can be shown again later. When the setting is
        /// off, or RequestRealExit has set the flag, the event is left alone and the window closes
        /// normally. The setting is read at the moment of closing, so changing it on the General
        /// page takes effect on the next close.
        /// </summary>
        private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!_allowRealExit && _settings.Current.MinimizeToTrayOnClose)
            {
                e.Cancel = true;
                Hide();
                _logger?.Info("MainWindow", "Главное окно свёрнуто в системный трей.");
            }
        }

        /// <summary>
        /// Assembles the permanent frame once: a 46-pixel title-bar row above a body split into a
        /// 224-pixel sidebar and a star-width content column. The content column puts the
        /// notification banner in an auto-height row, which takes no height while the banner is
        /// collapsed, above the scroller that fills the rest.
        /// </summary>
        private void BuildWindowLayout()
        {
            // Root master border
            var mainBorder = new Border
            {
                BorderThickness = new Thickness(1),
                SnapsToDevicePixels = true
            };
            // SetResourceReference makes these brushes dynamic resource lookups. The frame
            // therefore follows any later change to the named resources without being rebuilt, and
            // the same pattern is used for themed colours throughout the window.
            mainBorder.SetResourceReference(Border.BackgroundProperty, "WindowBgBrush");
            mainBorder.SetResourceReference(Border.BorderBrushProperty, "BorderSubtleBrush");

            var rootGrid = new Grid();
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(46) });
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // 1. Title Bar
            var titleBarBorder = BuildTitleBar();
            Grid.SetRow(titleBarBorder, 0);
            rootGrid.Children.Add(titleBarBorder);

            // 2. Main Split Content
            var bodyGrid = new Grid();
            bodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(224) });
            bodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // 2.1 Sidebar
            var sidebarBorder = BuildSidebar();
            Grid.SetColumn(sidebarBorder, 0);
            bodyGrid.Children.Add(sidebarBorder);

            // 2.2 Right Content Container
            var contentRootGrid = new Grid();
            contentRootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            contentRootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            _notificationBanner = BuildNotificationBanner();
            Grid.SetRow(_notificationBanner, 0);
            contentRootGrid.Children.Add(_notificationBanner);

            // Horizontal scrolling is disabled, so pages are laid out at the scroller's width and
            // their wrapping text blocks actually wrap. A vertical bar appears only when a page is
            // taller than the view.
            _contentScroller = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(28, 22, 28, 24)
            };
            Grid.SetRow(_contentScroller, 1);
            contentRootGrid.Children.Add(_contentScroller);

            Grid.SetColumn(contentRootGrid, 1);
            bodyGrid.Children.Add(contentRootGrid);

            Grid.SetRow(bodyGrid, 1);
            rootGrid.Children.Add(bodyGrid);

            mainBorder.Child = rootGrid;
            Content = mainBorder;

            // Must stay the last step. SelectPage restyles _navItems, which BuildSidebar filled
            // above, and writes into _contentScroller, created above. Called any earlier, it would
            // find an empty list or a null scroller.
            SelectPage("home");
        }

        /// <summary>
        /// Builds the custom title bar: the app icon, the name and the pause badge on the left, and
        /// the theme, minimise and close buttons on the right. Because the window has no system
        /// caption, this bar itself handles dragging and double-click maximising.
        /// </summary>
        private Border BuildTitleBar()
        {
            var border = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(16, 0, 10, 0)
            };
            border.SetResourceReference(Border.BackgroundProperty, "SidebarBgBrush");
            border.SetResourceReference(Border.BorderBrushProperty, "BorderSubtleBrush");

            // Перетаскивание окна и разворачивание двойным щелчком
            border.MouseLeftButtonDown += (s, e) => {
                // Clicks on the badge and on the buttons set Handled before the event bubbles up
                // to this border, so this check keeps such a click from also dragging or
                // maximising the window. A double click toggles between maximised and normal. A
                // single press starts DragMove, which throws if the left button is no longer down;
                // that exception is ignored.
                if (e.Handled) return;
                if (e.ClickCount == 2) WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
                else
                {
                    try { DragMove(); } catch { }
                }
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var leftStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            var iconBorder = new Border
            {
                Width = 24,
                Height = 24,
                CornerRadius = new CornerRadius(6),
                Margin = new Thickness(0, 0, 10, 0)
            };
            iconBorder.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
            // The app icon uses a fixed white brush instead of a theme resource, so it looks the
            // same in both themes, on top of the accent-coloured square.
            var customIcon = VectorIcons.CreateColoredIcon(VectorIcons.Translate, 14, Brushes.White, 1.75);
            customIcon.HorizontalAlignment = HorizontalAlignment.Center;
            customIcon.VerticalAlignment = VerticalAlignment.Center;
            iconBorder.Child = customIcon;
            leftStack.Children.Add(iconBorder);

            var titleText = new TextBlock
            {
                Text = "Screen Translator",
                FontSize = 13.5,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            };
            titleText.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            leftStack.Children.Add(titleText);

            // Интерактивный бейдж состояния перевода: Активен / Приостановлен
            _headerStatusBadge = new Border
            {
                CornerRadius = new CornerRadius(5),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 2, 8, 2),
                Cursor = Cursors.Hand,
                ToolTip = "Нажмите для переключения паузы переводчика"
            };
            _headerStatusBadge.SetResourceReference(Border.BackgroundProperty, "CardBgBrush");
            _headerStatusBadge.SetResourceReference(Border.BorderBrushProperty, "BorderSubtleBrush");

            _headerStatusText = new TextBlock
            {
                FontSize = 11.5,
                FontWeight = FontWeights.Medium
            };
            _headerStatusBadge.Child = _headerStatusText;

            // The badge works as a pause toggle: a press flips the hotkey service's paused state,
            // and the text is repainted when that service raises StateChanged. Marking both the
            // down and the up event as handled keeps the press from reaching the title bar's drag
            // handler.
            WindowChrome.SetIsHitTestVisibleInChrome(_headerStatusBadge, true);
            _headerStatusBadge.MouseLeftButtonDown += (s, e) =>
            {
                e.Handled = true;
                _hotkeys.TogglePaused();
            };
            _headerStatusBadge.MouseLeftButtonUp += (s, e) => e.Handled = true;
            leftStack.Children.Add(_headerStatusBadge);

            // Sets the badge's first text and colour now that _headerStatusText exists. Later
            // updates come from hotkey and coordinator events.
            UpdateHeaderStatus();

            Grid.SetColumn(leftStack, 0);
            grid.Children.Add(leftStack);

            // Right: Window controls
            var btnStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The whole button group and each button are marked hit-test visible inside the
            // chrome, so each control keeps receiving mouse input within the window chrome area.
            WindowChrome.SetIsHitTestVisibleInChrome(btnStack, true);

            // Переключатель темы (Тёмная / Светлая)
            var themeBtnBorder = new Border
            {
                Width = 30,
                Height = 30,
                CornerRadius = new CornerRadius(6),
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                ToolTip = "Переключить тему оформления (Тёмная / Светлая)",
                Margin = new Thickness(0, 0, 4, 0)
            };
            WindowChrome.SetIsHitTestVisibleInChrome(themeBtnBorder, true);

            // The starting icon is chosen from the saved theme. The click handler below and the
            // theme dropdown on the Appearance page replace its geometry with the same Sun and Moon
            // icons whenever the theme changes.
            _themeToggleIcon = VectorIcons.CreateIcon(_settings.Current.Theme == AppTheme.Dark ? VectorIcons.Sun : VectorIcons.Moon, 15, "TextSecondaryBrush", 1.75);
            _themeToggleIcon.HorizontalAlignment = HorizontalAlignment.Center;
            _themeToggleIcon.VerticalAlignment = VerticalAlignment.Center;
            themeBtnBorder.Child = _themeToggleIcon;

            // Hover sets a resource reference, and leaving assigns a plain transparent brush,
            // which replaces that reference. The next hover sets the reference again.
            themeBtnBorder.MouseEnter += (s, e) => themeBtnBorder.SetResourceReference(Border.BackgroundProperty, "CardHoverBrush");
            themeBtnBorder.MouseLeave += (s, e) => themeBtnBorder.Background = Brushes.Transparent;

            themeBtnBorder.MouseLeftButtonDown += (s, e) =>
            {
                e.Handled = true;
                // Switches to the other theme, saves the choice, applies it, and then swaps the
                // icon geometry. If the Appearance page is open, it is rebuilt so its theme
                // dropdown shows the new value instead of the one it read when it was built.
                var newTheme = _settings.Current.Theme == AppTheme.Dark ? AppTheme.Light : AppTheme.Dark;
                _settings.Current.Theme = newTheme;
                _settings.Save();
                ThemeManager.ApplyTheme(newTheme);

                _themeToggleIcon.Data = System.Windows.Media.Geometry.Parse(newTheme == AppTheme.Dark ? VectorIcons.Sun : VectorIcons.Moon);

                if (_activePageId == "appearance") SelectPage("appearance");
            };
            themeBtnBorder.MouseLeftButtonUp += (s, e) => e.Handled = true;
            btnStack.Children.Add(themeBtnBorder);

            // Кнопка свернуть
            var minBtn = UiKit.CreateIconButton(VectorIcons.Minimize, "Свернуть окно", () => WindowState = WindowState.Minimized, 30);
            WindowChrome.SetIsHitTestVisibleInChrome(minBtn, true);
            minBtn.Margin = new Thickness(0, 0, 4, 0);
            btnStack.Children.Add(minBtn);

            // Кнопка закрыть / свернуть в трей
            string closeTip = _settings.Current.MinimizeToTrayOnClose ? "Свернуть в системный трей" : "Закрыть приложение";
            var closeBtn = UiKit.CreateIconButton(VectorIcons.Close, closeTip, () => Close(), 30);
            WindowChrome.SetIsHitTestVisibleInChrome(closeBtn, true);
            btnStack.Children.Add(closeBtn);

            Grid.SetColumn(btnStack, 2);
            grid.Children.Add(btnStack);

            border.Child = grid;
            return border;
        }

        /// <summary>
        /// Repaints the header badge from the hotkey service's IsPaused: the paused text in the
        /// warning colour, or the active text in the success colour. The null check makes the call
        /// do nothing if it comes before BuildTitleBar has created the text block.
        /// </summary>
        private void UpdateHeaderStatus()
        {
            if (_headerStatusText == null) return;
            bool isPaused = _hotkeys.IsPaused;
            _headerStatusText.Text = isPaused ? "Приостановлен" : "Активен";
            _headerStatusText.SetResourceReference(TextBlock.ForegroundProperty, isPaused ? "WarningBrush" : "SuccessBrush");
        }

        /// <summary>
        /// Builds the left column: navigation buttons in a star-height row that takes the free
        /// space, and a fixed footer card in an auto-height row at the bottom.
        /// </summary>
        private Border BuildSidebar()
        {
            var border = new Border
            {
                BorderThickness = new Thickness(0, 0, 1, 0),
                Padding = new Thickness(10, 16, 10, 14)
            };
            border.SetResourceReference(Border.BackgroundProperty, "SidebarBgBrush");
            border.SetResourceReference(Border.BorderBrushProperty, "BorderSubtleBrush");

            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var navStack = new StackPanel();

            // Clearing first keeps _navItems matched to the buttons actually shown if the sidebar
            // is ever built again. The order of the AddNavItem calls is the order on screen, and
            // each id must match a case in SelectPage; otherwise clicking the button only restyles
            // the sidebar.
            _navItems.Clear();
            AddNavItem(navStack, "home", "Главная", VectorIcons.Home);
            AddNavItem(navStack, "translation", "Перевод", VectorIcons.Translate);
            AddNavItem(navStack, "hotkeys", "Горячие клавиши", VectorIcons.Hotkeys);
            AddNavItem(navStack, "appearance", "Внешний вид", VectorIcons.Appearance);
            AddNavItem(navStack, "performance", "Производительность", VectorIcons.Performance);
            AddNavItem(navStack, "general", "Общие настройки", VectorIcons.Settings);
            AddNavItem(navStack, "about", "О приложении", VectorIcons.Info);

            Grid.SetRow(navStack, 0);
            grid.Children.Add(navStack);

            // Sidebar Footer
            var footerCard = new Border
            {
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 8, 10, 8)
            };
            footerCard.SetResourceReference(Border.BackgroundProperty, "CardBgBrush");
            footerCard.SetResourceReference(Border.BorderBrushProperty, "BorderSubtleBrush");

            var footerStack = new StackPanel();
            var modeTitle = new TextBlock
            {
                Text = "Режим работы",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold
            };
            modeTitle.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            footerStack.Children.Add(modeTitle);

            var modeDesc = new TextBlock
            {
                Text = "Локальный Windows OCR\nФоновый режим в трее",
                FontSize = 11,
                Margin = new Thickness(0, 3, 0, 0),
                LineHeight = 15
            };
            modeDesc.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            footerStack.Children.Add(modeDesc);

            footerCard.Child = footerStack;
            Grid.SetRow(footerCard, 1);
            grid.Children.Add(footerCard);

            border.Child = grid;
            return border;
        }

        /// <summary>
        /// Creates one sidebar button with three columns (indicator bar, icon, label) and records
        /// its parts in _navItems so that SelectPage can restyle it later. The indicator starts
        /// Hidden rather than Collapsed, so its 3-pixel width and margin are always reserved and
        /// the labels do not shift when the active page changes.
        /// </summary>
        private void AddNavItem(StackPanel parent, string id, string title, string iconData)
        {
            var btnBorder = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 9, 10, 9),
                Margin = new Thickness(0, 0, 0, 3),
                Cursor = Cursors.Hand,
                Background = Brushes.Transparent
            };

            var innerGrid = new Grid();
            innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // Active indicator bar
            innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // Icon
            innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // Label

            var indicatorBar = new Border
            {
                Width = 3,
                Height = 16,
                CornerRadius = new CornerRadius(1.5),
                Margin = new Thickness(0, 0, 8, 0),
                Visibility = Visibility.Hidden
            };
            indicatorBar.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
            Grid.SetColumn(indicatorBar, 0);
            innerGrid.Children.Add(indicatorBar);

            var icon = VectorIcons.CreateIcon(iconData, 15, "TextSecondaryBrush", 1.75);
            icon.Margin = new Thickness(0, 0, 10, 0);
            icon.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(icon, 1);
            innerGrid.Children.Add(icon);

            var label = new TextBlock
            {
                Text = title,
                FontSize = 13,
                FontWeight = FontWeights.Medium,
                VerticalAlignment = VerticalAlignment.Center
            };
            label.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            Grid.SetColumn(label, 2);
            innerGrid.Children.Add(label);

            btnBorder.Child = innerGrid;

            // Hover repaints only inactive buttons. Moving the mouse onto or off the active button
            // therefore leaves the background that SelectPage gave it.
            btnBorder.MouseEnter += (s, e) =>
            {
                if (_activePageId != id)
                {
                    btnBorder.SetResourceReference(Border.BackgroundProperty, "CardHoverBrush");
                }
            };
            btnBorder.MouseLeave += (s, e) =>
            {
                if (_activePageId != id)
                {
                    btnBorder.Background = Brushes.Transparent;
                }
            };
            // A press selects the button's page. The up event is also marked handled, so neither
            // half of the click reaches handlers further up the tree.
            btnBorder.MouseLeftButtonDown += (s, e) =>
            {
                e.Handled = true;
                SelectPage(id);
            };
            btnBorder.MouseLeftButtonUp += (s, e) => e.Handled = true;

            parent.Children.Add(btnBorder);

            _navItems.Add((id, title, iconData, btnBorder, icon, label, indicatorBar));
        }

        /// <summary>
        /// Builds the notification banner, collapsed at first and placed above the page content.
        /// ShowBanner replaces its border colour for each message. The close button only collapses
        /// the banner, and the old text stays until the next message overwrites it.
        /// </summary>
        private Border BuildNotificationBanner()
        {
            var banner = new Border
            {
                Margin = new Thickness(28, 14, 28, 0),
                Padding = new Thickness(12, 8, 12, 8),
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                Visibility = Visibility.Collapsed
            };
            banner.SetResourceReference(Border.BackgroundProperty, "CardBgBrush");
            banner.SetResourceReference(Border.BorderBrushProperty, "WarningBrush");

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _notificationText = new TextBlock
            {
                FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            _notificationText.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            Grid.SetColumn(_notificationText, 0);
            grid.Children.Add(_notificationText);

            var closeBtn = UiKit.CreateIconButton(VectorIcons.Close, "Скрыть уведомление", () => banner.Visibility = Visibility.Collapsed, 24);
            Grid.SetColumn(closeBtn, 1);
            grid.Children.Add(closeBtn);

            banner.Child = grid;
            return banner;
        }

        /// <summary>
        /// Shows a message in the banner, which stays visible until it is closed or replaced; there
        /// is no timeout. A null, empty or whitespace-only message returns early and leaves the
        /// banner as it was. The border uses WarningBrush when the flag is true and SuccessBrush
        /// otherwise. The method touches controls directly, so calls from other threads have to
        /// come through the dispatcher, as the constructor's subscription does.
        /// </summary>
        public void ShowBanner(string message, bool isErrorOrWarning = false)
        {
            if (string.IsNullOrWhiteSpace(message)) return;
            _notificationText.Text = message;
            _notificationBanner.SetResourceReference(Border.BorderBrushProperty, isErrorOrWarning ? "WarningBrush" : "SuccessBrush");
            _notificationBanner.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Runs on the UI thread after every coordinator state change. The header is always
        /// refreshed. Only the home page (status, timings, history) and the performance page (cache
        /// counters) are rebuilt, because those are the pages that show coordinator or cache
        /// figures.
        /// </summary>
        private void OnCoordinatorStateChanged()
        {
            UpdateHeaderStatus();
            if (_activePageId == "home")
            {
                _contentScroller.Content = BuildHomePage();
            }
            else if (_activePageId == "performance")
            {
                _contentScroller.Content = BuildPerformancePage();
            }
        }

        /// <summary>
        /// Switches the visible page. The sidebar is restyled first: the matching entry gets the
        /// card background, bold primary text, an accent icon and a visible indicator, and every
        /// other entry is reset. Then a new page is built and placed in the scroller. Calling it
        /// with the current id is how pages refresh themselves, because each builder reads the
        /// settings again. An id with no case leaves the old content in place but still restyles
        /// the sidebar, which then shows no entry as active.
        /// </summary>
        public void SelectPage(string pageId)
        {
            _activePageId = pageId;

            foreach (var item in _navItems)
            {
                bool active = item.Id == pageId;
                if (active)
                {
                    item.ButtonBorder.SetResourceReference(Border.BackgroundProperty, "CardBgBrush");
                    item.Label.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
                    item.Label.FontWeight = FontWeights.SemiBold;
                    item.IconPath.SetResourceReference(Shape.StrokeProperty, "AccentBrush");
                    item.IndicatorBar.Visibility = Visibility.Visible;
                }
                else
                {
                    // Assigning a plain brush replaces any hover resource reference. A button that
                    // was hovered when another page was chosen therefore goes back to transparent.
                    item.ButtonBorder.Background = Brushes.Transparent;
                    item.Label.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
                    item.Label.FontWeight = FontWeights.Medium;
                    item.IconPath.SetResourceReference(Shape.StrokeProperty, "TextSecondaryBrush");
                    item.IndicatorBar.Visibility = Visibility.Hidden;
                }
            }

            switch (pageId)
            {
                case "home": _contentScroller.Content = BuildHomePage(); break;
                case "translation": _contentScroller.Content = BuildTranslationPage(); break;
                case "hotkeys": _contentScroller.Content = BuildHotkeysPage(); break;
                case "appearance": _contentScroller.Content = BuildAppearancePage(); break;
                case "performance": _contentScroller.Content = BuildPerformancePage(); break;
                case "general": _contentScroller.Content = BuildGeneralPage(); break;
                case "about": _contentScroller.Content = BuildAboutPage(); break;
            }
        }

        // ---------------------------------------------------------
        // PAGE: HOME (Dashboard)
        // ---------------------------------------------------------
        private UIElement BuildHomePage()
        {
            // Builds the dashboard: a status card with timings, a pause button and language
            // selectors; three quick-action cards; overlay toggles; and the session history.
            // Everything is read once at build time, which is why the handlers that change what
            // this page shows end with SelectPage("home").
            var stack = new StackPanel();
            stack.Children.Add(UiKit.CreateSectionHeader("Панель управления переводчиком", "Мгновенный захват, локальное распознавание текста и визуальная подмена поверх оригинала."));

            var statusStack = new StackPanel();
            var statusGrid = new Grid();
            statusGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            statusGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var leftStatus = new StackPanel();
            // While paused, the headline ignores the coordinator's last status message and shows a
            // fixed paused text.
            var statusMainText = new TextBlock
            {
                Text = _hotkeys.IsPaused ? "Переводчик приостановлен" : _coordinator.LastStatusMessage,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold
            };
            statusMainText.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            leftStatus.Children.Add(statusMainText);

            // The timings are the coordinator's figures for the last run, in milliseconds, shown
            // as it reports them. They change on screen only when the page is rebuilt after the
            // next coordinator state change.
            var timingsText = new TextBlock
            {
                Text = $"Провайдер: {_settings.Current.Provider}  |  Захват: {_coordinator.LastCaptureMs} мс  |  OCR: {_coordinator.LastOcrMs} мс  |  Перевод: {_coordinator.LastTranslateMs} мс",
                FontSize = 12,
                Margin = new Thickness(0, 4, 0, 0)
            };
            timingsText.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            leftStatus.Children.Add(timingsText);

            Grid.SetColumn(leftStatus, 0);
            statusGrid.Children.Add(leftStatus);

            // The label and icon depend on the paused state at build time. After toggling, the
            // page is rebuilt so that they switch.
            var pauseBtn = UiKit.CreateSecondaryButton(_hotkeys.IsPaused ? "Возобновить работу" : "Приостановить", _hotkeys.IsPaused ? VectorIcons.Play : VectorIcons.Pause, () =>
            {
                _hotkeys.TogglePaused();
                SelectPage("home");
            });
            Grid.SetColumn(pauseBtn, 1);
            statusGrid.Children.Add(pauseBtn);

            statusStack.Children.Add(statusGrid);

            var langGrid = new Grid { Margin = new Thickness(0, 14, 0, 0) };
            langGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            langGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            langGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Source Language Selection (Dropdown)
            var sourceSelect = UiKit.CreateSelectDropdown(SourceLanguages, _settings.Current.SourceLanguage, (val) =>
            {
                // The selected code is written to settings and saved. The page is not rebuilt, so
                // the dropdown keeps its own selection.
                _settings.Current.SourceLanguage = val;
                _settings.Save();
            }, 200);
            Grid.SetColumn(sourceSelect, 0);
            langGrid.Children.Add(sourceSelect);

            // Swap Button
            var swapBtn = UiKit.CreateIconButton(VectorIcons.Swap, "Поменять языки местами", () =>
            {
                // Swaps the two language codes. The target list has no 'auto', so an automatic
                // source becomes 'en' as the new target: source auto with target ru turns into
                // source ru with target en, while source de with target ru simply becomes source
                // ru with target de. Every target code also appears in the source list, so the new
                // source is always a listed value. The page is rebuilt so that both dropdowns show
                // the swapped values.
                string oldSource = _settings.Current.SourceLanguage;
                string oldTarget = _settings.Current.TargetLanguage;
                _settings.Current.SourceLanguage = oldTarget;
                _settings.Current.TargetLanguage = string.Equals(oldSource, "auto", StringComparison.OrdinalIgnoreCase) ? "en" : oldSource;
                _settings.Save();
                SelectPage("home");
            }, 34);
            swapBtn.Margin = new Thickness(10, 0, 10, 0);
            Grid.SetColumn(swapBtn, 1);
            langGrid.Children.Add(swapBtn);

            // Target Language Selection (Dropdown)
            var targetSelect = UiKit.CreateSelectDropdown(TargetLanguages, _settings.Current.TargetLanguage, (val) =>
            {
                _settings.Current.TargetLanguage = val;
                _settings.Save();
            }, 200);
            Grid.SetColumn(targetSelect, 2);
            langGrid.Children.Add(targetSelect);

            statusStack.Children.Add(langGrid);
            stack.Children.Add(UiKit.CreateCard(statusStack));

            // Five columns: three equal star columns for the cards, separated by two fixed
            // 12-pixel spacer columns. The cards are placed in columns 0, 2 and 4.
            var triggersGrid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            triggersGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            triggersGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            triggersGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            triggersGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            triggersGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var cursorBtnCard = BuildQuickActionCard("Перевод под курсором", "Захватывает и автоматически расширяет область текста под указателем мыши.", _settings.Current.CursorHotkey.ToReadableString(), VectorIcons.CursorTarget, "Запустить перевод", async () =>
            {
                // Minimises this window and waits 180 ms before asking the coordinator to
                // translate under the cursor, giving the minimise time to take effect before the
                // capture starts.
                WindowState = WindowState.Minimized;
                await System.Threading.Tasks.Task.Delay(180);
                await _coordinator.TranslateUnderCursorAsync();
            });
            Grid.SetColumn(cursorBtnCard, 0);
            triggersGrid.Children.Add(cursorBtnCard);

            var regionBtnCard = BuildQuickActionCard("Выделить область", "Обведите любую часть экрана прямоугольником (игры, PDF, изображения).", _settings.Current.RegionHotkey.ToReadableString(), VectorIcons.RegionSelect, "Выделить область", () =>
            {
                // Hides the window instead of minimising it, then queues the region selection at
                // ApplicationIdle priority. The dispatcher therefore finishes its higher-priority
                // pending work, including rendering, before the selection begins.
                Hide();
                this.Dispatcher.BeginInvoke(new Action(() => { _coordinator.StartRegionSelection(); }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            });
            Grid.SetColumn(regionBtnCard, 2);
            triggersGrid.Children.Add(regionBtnCard);

            // The button text is chosen from IsOverlayVisible when the page is built. The action
            // itself only asks the overlay service to toggle visibility.
            var overlayBtnCard = BuildQuickActionCard("Управление Overlay", "Мгновенно скрыть или вернуть последний перевод поверх оригинала.", _settings.Current.ToggleOverlayHotkey.ToReadableString(), VectorIcons.EyeShow, _overlay.IsOverlayVisible ? "Скрыть overlay" : "Показать overlay", () =>
            {
                _overlay.ToggleOverlayVisibility();
            });
            Grid.SetColumn(overlayBtnCard, 4);
            triggersGrid.Children.Add(overlayBtnCard);

            stack.Children.Add(triggersGrid);

            var toggleCard = new StackPanel();
            // ShowOverlayToolbar and HideOverlayOnLeftClick can also be edited on the Translation,
            // Hotkeys and Appearance pages. Every copy writes the same setting, saves, and asks
            // the overlay service to restyle any translation currently on screen.
            toggleCard.Children.Add(UiKit.CreateSettingRow("Панель управления над переводом (крестик, копирование, область)", "Отключите, чтобы перевод отображался чистым текстом без верхней панели кнопок.", UiKit.CreateToggleSwitch(_settings.Current.ShowOverlayToolbar, (val) => {
                _settings.Current.ShowOverlayToolbar = val;
                _settings.Save();
                _overlay.RefreshCurrentOverlayStyle();
            }), false));

            toggleCard.Children.Add(UiKit.CreateSettingRow("Скрытие перевода на ЛКМ", "Автоматически скрывать активный перевод при нажатии левой кнопки мыши в любом месте экрана.", UiKit.CreateToggleSwitch(_settings.Current.HideOverlayOnLeftClick, (val) =>
            {
                _settings.Current.HideOverlayOnLeftClick = val;
                _settings.Save();
                _overlay.RefreshCurrentOverlayStyle();
            }), false));
            stack.Children.Add(UiKit.CreateCard(toggleCard));

            var historyHeaderGrid = new Grid { Margin = new Thickness(0, 6, 0, 8) };
            historyHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            historyHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var historyTitle = new TextBlock
            {
                Text = "Последние переводы в текущей сессии",
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            historyTitle.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            Grid.SetColumn(historyTitle, 0);
            historyHeaderGrid.Children.Add(historyTitle);

            // The clear button is added only when the coordinator holds at least one entry.
            if (_coordinator.History.Count > 0)
            {
                var clearHistoryBtn = UiKit.CreateSecondaryButton("Очистить список", VectorIcons.Trash, () =>
                {
                    _coordinator.ClearHistory();
                });
                Grid.SetColumn(clearHistoryBtn, 1);
                historyHeaderGrid.Children.Add(clearHistoryBtn);
            }
            stack.Children.Add(historyHeaderGrid);

            // Three cases, checked in this order. If history is switched off, a notice is shown
            // even if entries remain. If history is on but empty, a hint names the current cursor
            // and region hotkeys. Otherwise the first eight entries are shown, in the order the
            // coordinator keeps them.
            if (!_settings.Current.SaveSessionHistory)
            {
                var hiddenText = new TextBlock
                {
                    Text = "Сохранение истории переводов отключено в разделе «Общие настройки» для повышенной конфиденциальности.",
                    FontSize = 12.5
                };
                hiddenText.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
                stack.Children.Add(UiKit.CreateCard(hiddenText));
            }
            else if (_coordinator.History.Count == 0)
            {
                var emptyText = new TextBlock
                {
                    Text = "Пока нет выполненных переводов. Наведите курсор на любой текст и нажмите " + _settings.Current.CursorHotkey.ToReadableString() + " или выделите область экрана с помощью " + _settings.Current.RegionHotkey.ToReadableString() + ".",
                    FontSize = 12.5,
                    TextWrapping = TextWrapping.Wrap
                };
                emptyText.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
                stack.Children.Add(UiKit.CreateCard(emptyText));
            }
            else
            {
                foreach (var item in _coordinator.History.Take(8))
                {
                    var itemCard = BuildHistoryItemCard(item);
                    stack.Children.Add(itemCard);
                }
            }

            return stack;
        }

        /// <summary>
        /// Builds one quick-action card: an accent icon in a tile, a hotkey badge aligned right, a
        /// title, a description and one secondary button that invokes onAction. The 34-pixel
        /// minimum height on the description gives every card the same starting height for its
        /// text, so short descriptions do not pull their button upward.
        /// </summary>
        private Border BuildQuickActionCard(string title, string desc, string hotkey, string iconData, string actionText, Action onAction)
        {
            var contentStack = new StackPanel();

            var topGrid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var iconBorder = new Border
            {
                Width = 30,
                Height = 30,
                CornerRadius = new CornerRadius(6)
            };
            iconBorder.SetResourceReference(Border.BackgroundProperty, "InputBgBrush");
            var imgIcon = VectorIcons.CreateIcon(iconData, 15, "AccentBrush", 1.75);
            imgIcon.HorizontalAlignment = HorizontalAlignment.Center;
            imgIcon.VerticalAlignment = VerticalAlignment.Center;
            iconBorder.Child = imgIcon;
            Grid.SetColumn(iconBorder, 0);
            topGrid.Children.Add(iconBorder);

            var hotkeyBadge = new Border
            {
                CornerRadius = new CornerRadius(4),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(6, 2, 6, 2),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            hotkeyBadge.SetResourceReference(Border.BackgroundProperty, "InputBgBrush");
            hotkeyBadge.SetResourceReference(Border.BorderBrushProperty, "BorderSubtleBrush");

            var hkText = new TextBlock
            {
                Text = hotkey,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11
            };
            hkText.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            hotkeyBadge.Child = hkText;
            Grid.SetColumn(hotkeyBadge, 1);
            topGrid.Children.Add(hotkeyBadge);
            contentStack.Children.Add(topGrid);

            var cardTitle = new TextBlock
            {
                Text = title,
                FontSize = 13.5,
                FontWeight = FontWeights.SemiBold
            };
            cardTitle.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            contentStack.Children.Add(cardTitle);

            var cardDesc = new TextBlock
            {
                Text = desc,
                FontSize = 11.5,
                Margin = new Thickness(0, 4, 0, 12),
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 34
            };
            cardDesc.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            contentStack.Children.Add(cardDesc);

            var btn = UiKit.CreateSecondaryButton(actionText, null, onAction);
            contentStack.Children.Add(btn);

            // The card has 14-pixel padding and no margin of its own. The spacing between cards
            // comes from the spacer columns of the triggers grid.
            return UiKit.CreateCard(contentStack, new Thickness(14), new Thickness(0));
        }

        /// <summary>
        /// Shows one history entry: a metadata line, the translation in larger text, the recognised
        /// source text under it, and a copy button aligned to the top.
        /// </summary>
        private Border BuildHistoryItemCard(TranslationHistoryEntry item)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var textStack = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };

            // The metadata line shows the time as HH:mm:ss, the language pair, the provider, the
            // OCR time, and either the translation time or 'кэш' for a cached result. For example,
            // an entry translated in 340 ms ends with 'Перевод: 340 мс', and a cached one ends
            // with 'Перевод: кэш'.
            var metaLabel = new TextBlock
            {
                Text = $"{item.Timestamp:HH:mm:ss}  |  {item.SourceLanguage} → {item.TargetLanguage}  |  {item.Provider}  |  OCR: {item.OcrMs} мс, Перевод: {(item.FromCache ? "кэш" : (item.TranslateMs + " мс"))}",
                FontSize = 11
            };
            metaLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            textStack.Children.Add(metaLabel);

            var translated = new TextBlock
            {
                Text = item.TranslatedText,
                FontSize = 13.5,
                FontWeight = FontWeights.Medium,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 2)
            };
            translated.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            textStack.Children.Add(translated);

            var original = new TextBlock
            {
                Text = item.SourceText,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            };
            original.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            textStack.Children.Add(original);

            Grid.SetColumn(textStack, 0);
            grid.Children.Add(textStack);

            // Clipboard.SetText can throw while another process holds the clipboard, and that
            // exception is ignored.
            var copyBtn = UiKit.CreateIconButton(VectorIcons.Copy, "Скопировать перевод", () =>
            {
                try { Clipboard.SetText(item.TranslatedText); } catch { }
            }, 30);
            copyBtn.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(copyBtn, 1);
            grid.Children.Add(copyBtn);

            return UiKit.CreateCard(grid, new Thickness(14, 10, 14, 10), new Thickness(0, 0, 0, 8));
        }

        // ---------------------------------------------------------
        // PAGE: TRANSLATION SETTINGS
        // ---------------------------------------------------------
        private UIElement BuildTranslationPage()
        {
            // Builds the translation settings page: language and provider selectors, connection
            // fields for the key-based and self-hosted services with a live test, and overlay
            // behaviour options.
            var stack = new StackPanel();
            stack.Children.Add(UiKit.CreateSectionHeader("Настройки перевода и языковых провайдеров", "Выберите направление перевода, подключите облачный или бесплатный сервис и проверьте соединение."));

            var langStack = new StackPanel();

            langStack.Children.Add(UiKit.CreateSettingRow("Исходный язык", "Язык распознаваемого текста на экране (рекомендуется Автоопределение).", UiKit.CreateSelectDropdown(SourceLanguages, _settings.Current.SourceLanguage, val =>
            {
                _settings.Current.SourceLanguage = val;
                _settings.Save();
            }, 250)));

            langStack.Children.Add(UiKit.CreateSettingRow("Целевой язык перевода", "Язык, на который переводится распознанный текст (по умолчанию Русский).", UiKit.CreateSelectDropdown(TargetLanguages, _settings.Current.TargetLanguage, val =>
            {
                _settings.Current.TargetLanguage = val;
                _settings.Save();
            }, 250)));

            langStack.Children.Add(UiKit.CreateSettingRow("Провайдер перевода", "Google GTX работает сразу без ключей. Для DeepL и OpenAI поддерживаются пользовательские API-ключи.", UiKit.CreateSelectDropdown(Providers, _settings.Current.ProviderName, val =>
            {
                // Unlike the language selectors, a provider change rebuilds the page after saving.
                _settings.Current.ProviderName = val;
                _settings.Save();
                SelectPage("translation");
            }, 290)));

            stack.Children.Add(UiKit.CreateCard(langStack));

            var apiStack = new StackPanel();
            var apiHeader = new TextBlock
            {
                Text = "Параметры подключения и защита API-ключей (DPAPI)",
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 6)
            };
            apiHeader.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            apiStack.Children.Add(apiHeader);

            var apiHelp = new TextBlock
            {
                Text = "Ключи шифруются средствами Windows DPAPI для текущего пользователя и никогда не сохраняются открытым текстом.",
                FontSize = 11.5,
                Margin = new Thickness(0, 0, 0, 12),
                TextWrapping = TextWrapping.Wrap
            };
            apiHelp.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            apiStack.Children.Add(apiHelp);

            // API keys are read and written through dedicated getter and setter methods on the
            // settings service, while the other fields write directly to Current. Only the key
            // inputs pass true as the final argument of CreateTextInput.
            apiStack.Children.Add(UiKit.CreateSettingRow("API-ключ DeepL", "Используется при выборе провайдера DeepL API.", UiKit.CreateTextInput(_settings.GetDeepLApiKey(), val => {
                _settings.SetDeepLApiKey(val);
                _settings.Save();
            }, 270, true)));

            apiStack.Children.Add(UiKit.CreateSettingRow("Использовать бесплатный шлюз DeepL (api-free.deepl.com)", "Включите для ключей с суффиксом :fx (DeepL API Free).", UiKit.CreateToggleSwitch(_settings.Current.DeepLUseFreeEndpoint, (val) =>
            {
                _settings.Current.DeepLUseFreeEndpoint = val;
                _settings.Save();
            })));

            apiStack.Children.Add(UiKit.CreateSettingRow("API-ключ OpenAI / совместимого LLM", "Необязателен при использовании локального сервера Ollama (localhost).", UiKit.CreateTextInput(_settings.GetOpenAiApiKey(), val =>
            {
                _settings.SetOpenAiApiKey(val);
                _settings.Save();
            }, 270, true)));

            // The endpoint, model and e-mail values are stored and saved exactly as entered; this
            // page does not check them.
            apiStack.Children.Add(UiKit.CreateSettingRow("Адрес API (Endpoint) совместимого LLM", "Например: https://api.openai.com/v1/chat/completions или http://localhost:11434/v1/chat/completions", UiKit.CreateTextInput(_settings.Current.OpenAiEndpoint, val =>
            {
                _settings.Current.OpenAiEndpoint = val;
                _settings.Save();
            }, 270)));

            apiStack.Children.Add(UiKit.CreateSettingRow("Модель LLM", "Например: gpt-4o-mini, deepseek-chat или llama3.2", UiKit.CreateTextInput(_settings.Current.OpenAiModel, val =>
            {
                _settings.Current.OpenAiModel = val;
                _settings.Save();
            }, 270)));

            apiStack.Children.Add(UiKit.CreateSettingRow("Контактный Email для MyMemory (опционально)", "Увеличивает дневной лимит бесплатных переводов в сервисе MyMemory.", UiKit.CreateTextInput(_settings.Current.MyMemoryEmail, val =>
            {
                _settings.Current.MyMemoryEmail = val;
                _settings.Save();
            }, 270)));

            // Test translation button
            var testActionStack = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            var testResultText = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0), TextWrapping = TextWrapping.Wrap, MaxWidth = 380 };
            testResultText.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");

            // Sends a fixed English sentence, with source 'en' and the saved target language,
            // through the translation service using CancellationToken.None. On success, the result
            // line switches to the success colour and shows the elapsed time and the translation.
            // On failure, it shows the service's error message in the danger colour. The result
            // text block is captured by the handler, so it updates in place without rebuilding the
            // page.
            var testBtn = UiKit.CreatePrimaryButton("Проверить перевод", VectorIcons.Check, async () =>
            {
                testResultText.Text = "Выполняется тестовый запрос...";
                var res = await _translator.TranslateAsync("Visual screen translation works accurately.", "en", _settings.Current.TargetLanguage, System.Threading.CancellationToken.None);
                if (res.Success)
                {
                    testResultText.SetResourceReference(TextBlock.ForegroundProperty, "SuccessBrush");
                    testResultText.Text = $"Успешно ({res.ElapsedMs} мс): «{res.TranslatedText}»";
                }
                else
                {
                    testResultText.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
                    testResultText.Text = res.ErrorMessage;
                }
            });

            testActionStack.Children.Add(testBtn);
            testActionStack.Children.Add(testResultText);
            apiStack.Children.Add(testActionStack);

            stack.Children.Add(UiKit.CreateCard(apiStack));

            var overlayOptionsStack = new StackPanel();

            overlayOptionsStack.Children.Add(UiKit.CreateSettingRow("Скрытие перевода на ЛКМ", "Автоматически скрывать перевод после нажатия левой кнопки мыши (ЛКМ).", UiKit.CreateToggleSwitch(_settings.Current.HideOverlayOnLeftClick, (val) =>
            {
                _settings.Current.HideOverlayOnLeftClick = val;
                _settings.Save();
                _overlay.RefreshCurrentOverlayStyle();
            })));

            overlayOptionsStack.Children.Add(UiKit.CreateSettingRow("Панель управления над переводом (крестик, выбор области, копирование)", "Показывать компактную панель кнопок над переведённым текстом. Отключите для показа только перевода.", UiKit.CreateToggleSwitch(_settings.Current.ShowOverlayToolbar, (val) =>
            {
                _settings.Current.ShowOverlayToolbar = val;
                _settings.Save();
                _overlay.RefreshCurrentOverlayStyle();
            })));

            overlayOptionsStack.Children.Add(UiKit.CreateSettingRow("Автоматически копировать перевод в буфер обмена", "После каждого успешного перевода текст сразу доступен для вставки (Ctrl+V).", UiKit.CreateToggleSwitch(_settings.Current.AutoCopyTranslation, (val) =>
            {
                _settings.Current.AutoCopyTranslation = val;
                _settings.Save();
            })));

            // Option values are seconds written as strings, and '0' is labelled as never hiding.
            // The saved integer is turned back into a string to preselect the matching option.
            var autoHideOptions = new List<(string, string)>
            {
                ("0", "Не скрывать автоматически"),
                ("5", "Через 5 секунд"),
                ("10", "Через 10 секунд"),
                ("20", "Через 20 секунд")
            };
            overlayOptionsStack.Children.Add(UiKit.CreateSettingRow("Автоматическое скрытие временного overlay", "Через сколько секунд скрывать перевод, если пользователь не закрыл его вручную.", UiKit.CreateSelectDropdown(autoHideOptions, _settings.Current.AutoHideOverlaySeconds.ToString(), val =>
            {
                // A value that does not parse as an integer is ignored, and nothing is saved.
                if (int.TryParse(val, out int secs))
                {
                    _settings.Current.AutoHideOverlaySeconds = secs;
                    _settings.Save();
                }
            }, 220)));

            stack.Children.Add(UiKit.CreateCard(overlayOptionsStack));
            return stack;
        }

        // ---------------------------------------------------------
        // PAGE: HOTKEYS
        // ---------------------------------------------------------
        private UIElement BuildHotkeysPage()
        {
            // Builds the hotkey page: one recorder row per configurable action, a fixed Escape row
            // that cannot be changed, the left-click hide toggle, and a reset button.
            var stack = new StackPanel();
            stack.Children.Add(UiKit.CreateSectionHeader("Глобальные горячие клавиши и кнопки мыши", "Поддерживаются сочетания клавиатуры, а также боковые кнопки мыши (Mouse4, Mouse5), колёсико (СКМ) и кнопки мыши с модификаторами."));

            var keysStack = new StackPanel();
            keysStack.Children.Add(BuildHotkeyRecorderRow(_settings.Current.CursorHotkey));
            keysStack.Children.Add(BuildHotkeyRecorderRow(_settings.Current.RegionHotkey));
            keysStack.Children.Add(BuildHotkeyRecorderRow(_settings.Current.ToggleOverlayHotkey));

            var escapeBorder = new Border
            {
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 6, 12, 6)
            };
            escapeBorder.SetResourceReference(Border.BackgroundProperty, "InputBgBrush");
            escapeBorder.SetResourceReference(Border.BorderBrushProperty, "BorderSubtleBrush");

            var escText = new TextBlock
            {
                Text = "Esc (Активно во время перевода)",
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12
            };
            escText.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            escapeBorder.Child = escText;

            keysStack.Children.Add(UiKit.CreateSettingRow("Отменить выделение или закрыть текущий overlay", "Перехватывается только тогда, когда открыто окно выделения области или активен overlay.", escapeBorder, false));

            keysStack.Children.Add(UiKit.CreateSettingRow("Скрытие перевода на ЛКМ", "Скрывать активный перевод одним нажатием левой кнопки мыши (ЛКМ).", UiKit.CreateToggleSwitch(_settings.Current.HideOverlayOnLeftClick, (val) =>
            {
                _settings.Current.HideOverlayOnLeftClick = val;
                _settings.Save();
                _overlay.RefreshCurrentOverlayStyle();
            }), false));

            var actionsStack = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 0) };
            actionsStack.Children.Add(UiKit.CreateSecondaryButton("Восстановить сочетания по умолчанию", VectorIcons.Refresh, () =>
            {
                // Restores Ctrl+Shift with T, A and H for cursor translation, region selection and
                // the overlay toggle. It saves, re-registers all configured hotkeys so the new
                // combinations take effect at once, and rebuilds the page so the rows show the new
                // keys and the new registration status.
                _settings.Current.CursorHotkey.Modifiers = HotkeyService.MOD_CONTROL | HotkeyService.MOD_SHIFT;
                _settings.Current.CursorHotkey.VirtualKey = 0x54; // T
                _settings.Current.RegionHotkey.Modifiers = HotkeyService.MOD_CONTROL | HotkeyService.MOD_SHIFT;
                _settings.Current.RegionHotkey.VirtualKey = 0x41; // A
                _settings.Current.ToggleOverlayHotkey.Modifiers = HotkeyService.MOD_CONTROL | HotkeyService.MOD_SHIFT;
                _settings.Current.ToggleOverlayHotkey.VirtualKey = 0x48; // H
                _settings.Save();
                _hotkeys.RegisterAllConfiguredHotkeys();
                SelectPage("hotkeys");
            }));
            keysStack.Children.Add(actionsStack);

            stack.Children.Add(UiKit.CreateCard(keysStack));
            return stack;
        }

        /// <summary>
        /// Builds one editable hotkey row. Each row has its own isRecording flag, captured by the
        /// local function and the handlers, so rows record independently. A plain left click arms
        /// recording and focuses the field. While armed, the next key combination or mouse button
        /// is stored, and Escape, a plain left click or loss of focus cancels. The side buttons can
        /// be assigned at any time.
        /// </summary>
        private Grid BuildHotkeyRecorderRow(HotkeyConfig config)
        {
            var rightStack = new StackPanel { Orientation = Orientation.Horizontal };

            var statusLabel = new TextBlock
            {
                Text = config.StatusMessage,
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            // The status text and colour come from the config: the success colour when
            // IsRegistered is true, the warning colour otherwise.
            statusLabel.SetResourceReference(TextBlock.ForegroundProperty, config.IsRegistered ? "SuccessBrush" : "WarningBrush");
            rightStack.Children.Add(statusLabel);

            // Focusable lets the field take keyboard focus once recording starts. Focus is what
            // routes PreviewKeyDown to the field and what lets LostFocus cancel an abandoned
            // recording.
            var recorderBorder = new Border
            {
                MinWidth = 175,
                Height = 34,
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 0, 12, 0),
                Cursor = Cursors.Hand,
                Focusable = true
            };
            recorderBorder.SetResourceReference(Border.BackgroundProperty, "InputBgBrush");
            recorderBorder.SetResourceReference(Border.BorderBrushProperty, "BorderSubtleBrush");

            var keyLabel = new TextBlock
            {
                Text = config.ToReadableString(),
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            keyLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            recorderBorder.Child = keyLabel;

            bool isRecording = false;

            // Stores a keyboard combination or a mouse button. It writes the modifiers and key
            // code into the config, leaves recording mode, saves, re-registers every hotkey, and
            // only then reads the label and status back, so the row shows whatever registration
            // state that call left behind.
            void ApplyRecordedHotkey(uint mods, uint vk)
            {
                config.Modifiers = mods;
                config.VirtualKey = vk;
                isRecording = false;
                recorderBorder.SetResourceReference(Border.BorderBrushProperty, "BorderSubtleBrush");
                // Re-register
                _settings.Save();
                _hotkeys.RegisterAllConfiguredHotkeys();
                keyLabel.Text = config.ToReadableString();
                statusLabel.Text = config.StatusMessage;
                statusLabel.SetResourceReference(TextBlock.ForegroundProperty, config.IsRegistered ? "SuccessBrush" : "WarningBrush");
            }

            // Универсальный обработчик PreviewMouseDown — срабатывает для ЛЮБОЙ кнопки мыши
            recorderBorder.PreviewMouseDown += (s, e) =>
            {
                // Modifiers are read from the live keyboard state at the moment the mouse button
                // goes down and mapped to the hotkey service's flags. For example, holding Ctrl
                // and Alt while pressing Mouse4 stores MOD_CONTROL | MOD_ALT with the Mouse4 code.
                uint mods = 0;
                if ((Keyboard.Modifiers & ModifierKeys.Control) != 0) mods |= HotkeyService.MOD_CONTROL;
                if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) mods |= HotkeyService.MOD_SHIFT;
                if ((Keyboard.Modifiers & ModifierKeys.Alt) != 0) mods |= HotkeyService.MOD_ALT;
                if ((Keyboard.Modifiers & ModifierKeys.Windows) != 0) mods |= HotkeyService.MOD_WIN;

                // When not recording, only a plain left click arms recording. A left click with
                // modifiers, a right click or a middle click falls through unhandled and changes
                // nothing. Side buttons are assigned at once, together with any held modifiers,
                // without the arming step.
                if (!isRecording)
                {
                    // Левая кнопка без модификаторов — вход в режим записи
                    if (e.ChangedButton == MouseButton.Left && mods == 0)
                    {
                        e.Handled = true;
                        isRecording = true;
                        recorderBorder.SetResourceReference(Border.BorderBrushProperty, "BorderFocusBrush");
                        keyLabel.Text = "Клавиша или кнопка мыши...";
                        // Focusing the field makes it the target of the key events handled further
                        // down.
                        recorderBorder.Focus();
                        return;
                    }

                    // Прямое назначение боковых кнопок мыши без входа в режим записи
                    if (e.ChangedButton == MouseButton.XButton1)
                    {
                        e.Handled = true;
                        ApplyRecordedHotkey(mods, 0x05); // Mouse4
                        return;
                    }
                    if (e.ChangedButton == MouseButton.XButton2)
                    {
                        e.Handled = true;
                        ApplyRecordedHotkey(mods, 0x06); // Mouse5
                        return;
                    }
                }
                else
                {
                    // While recording, every mouse press is consumed so that it does not reach
                    // other handlers.
                    e.Handled = true;

                    // Боковые кнопки мыши — назначаем напрямую
                    if (e.ChangedButton == MouseButton.XButton1)
                    {
                        ApplyRecordedHotkey(mods, 0x05); // Mouse4
                        return;
                    }
                    if (e.ChangedButton == MouseButton.XButton2)
                    {
                        ApplyRecordedHotkey(mods, 0x06); // Mouse5
                        return;
                    }
                    if (e.ChangedButton == MouseButton.Middle)
                    {
                        // The middle button is stored as code 0x04 and is accepted with or without
                        // modifiers.
                        ApplyRecordedHotkey(mods, 0x04);
                        return;
                    }
                    if (e.ChangedButton == MouseButton.Right)
                    {
                        // A bare right click is refused with a warning banner, and recording stays
                        // armed. With at least one modifier held, it is stored as code 0x02.
                        if (mods == 0)
                        {
                            ShowBanner("Для правой кнопки мыши (ПКМ) удерживайте Ctrl, Shift или Alt, либо используйте боковые кнопки Mouse4 / Mouse5.", true);
                            return;
                        }
                        ApplyRecordedHotkey(mods, 0x02);
                        return;
                    }
                    // A left click while recording becomes the hotkey, as code 0x01, when a
                    // modifier is held. Without a modifier it cancels recording and restores the
                    // stored combination's label, so a second plain click backs out.
                    if (e.ChangedButton == MouseButton.Left)
                    {
                        if (mods != 0)
                        {
                            ApplyRecordedHotkey(mods, 0x01);
                        }
                        else
                        {
                            isRecording = false;
                            recorderBorder.SetResourceReference(Border.BorderBrushProperty, "BorderSubtleBrush");
                            keyLabel.Text = config.ToReadableString();
                        }
                        return;
                    }
                }
            };

            // Возврат в обычное состояние при потере фокуса
            recorderBorder.LostFocus += (s, e) =>
            {
                // Leaving the field, whether by clicking elsewhere or tabbing away, cancels an
                // unfinished recording and puts the stored combination back on the label. Nothing
                // is saved.
                if (isRecording)
                {
                    isRecording = false;
                    recorderBorder.SetResourceReference(Border.BorderBrushProperty, "BorderSubtleBrush");
                    keyLabel.Text = config.ToReadableString();
                }
            };

            // Обработка клавиатурных сочетаний
            recorderBorder.PreviewKeyDown += (s, e) =>
            {
                // Keys are ignored unless recording. While recording, every key is consumed so
                // that it neither types nor triggers other shortcuts.
                if (!isRecording) return;
                e.Handled = true;

                // When Alt is held, WPF reports Key.System and puts the real key in SystemKey, so
                // Alt+Q is read here as Q.
                Key key = (e.Key == Key.System) ? e.SystemKey : e.Key;

                // Escape cancels recording, so it can never be recorded as a hotkey.
                if (key == Key.Escape)
                {
                    isRecording = false;
                    recorderBorder.SetResourceReference(Border.BorderBrushProperty, "BorderSubtleBrush");
                    keyLabel.Text = config.ToReadableString();
                    return;
                }

                // A modifier pressed on its own is ignored, so the user can hold Ctrl or Shift
                // before the main key without ending the recording.
                if (key == Key.LeftCtrl || key == Key.RightCtrl ||
                    key == Key.LeftShift || key == Key.RightShift ||
                    key == Key.LeftAlt || key == Key.RightAlt ||
                    key == Key.LWin || key == Key.RWin)
                {
                    return;
                }

                uint mods = 0;
                if ((Keyboard.Modifiers & ModifierKeys.Control) != 0) mods |= HotkeyService.MOD_CONTROL;
                if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) mods |= HotkeyService.MOD_SHIFT;
                if ((Keyboard.Modifiers & ModifierKeys.Alt) != 0) mods |= HotkeyService.MOD_ALT;
                if ((Keyboard.Modifiers & ModifierKeys.Windows) != 0) mods |= HotkeyService.MOD_WIN;

                // KeyInterop converts the WPF key to a Win32 virtual-key code. Only F1 to F12 may
                // be used without a modifier: a bare Q shows a warning and keeps recording, while
                // Ctrl+Q or a bare F8 is accepted.
                int vk = KeyInterop.VirtualKeyFromKey(key);
                bool isFunctionKey = key >= Key.F1 && key <= Key.F12;

                // Guard: блокируем одиночные клавиши без модификаторов
                if (mods == 0 && !isFunctionKey)
                {
                    ShowBanner("Используйте хотя бы одну клавишу-модификатор (Ctrl, Shift или Alt), клавишу F1–F12 или кнопку мыши (Mouse4/Mouse5/СКМ).", true);
                    return;
                }

                // A key with no virtual-key mapping is dropped silently, and recording stays
                // armed.
                if (vk <= 0) return;

                ApplyRecordedHotkey(mods, (uint)vk);
            };

            rightStack.Children.Add(recorderBorder);

            // Кнопка быстрого назначения боковой кнопки Mouse4 (XButton1)
            var mouse4Btn = UiKit.CreateSecondaryButton("Mouse4", null, () => ApplyRecordedHotkey(0, 0x05));
            // The Mouse4 and Mouse5 buttons assign the side buttons with no modifiers, whatever
            // the recording state and whatever keys are held.
            mouse4Btn.Margin = new Thickness(6, 0, 0, 0);
            mouse4Btn.ToolTip = "Назначить боковую кнопку мыши Mouse4 (XButton1)";
            rightStack.Children.Add(mouse4Btn);

            // Кнопка быстрого назначения боковой кнопки Mouse5 (XButton2)
            var mouse5Btn = UiKit.CreateSecondaryButton("Mouse5", null, () => ApplyRecordedHotkey(0, 0x06));
            mouse5Btn.Margin = new Thickness(4, 0, 0, 0);
            mouse5Btn.ToolTip = "Назначить боковую кнопку мыши Mouse5 (XButton2)";
            rightStack.Children.Add(mouse5Btn);

            // The row title is the config's DisplayName. The status label, the recorder field and
            // the two quick buttons together form the right-hand control.
            return UiKit.CreateSettingRow(config.DisplayName, "Нажмите на поле и введите сочетание клавиш или нажмите кнопку мыши (Mouse4, Mouse5, СКМ).", rightStack);
        }

        // ---------------------------------------------------------
        // PAGE: APPEARANCE
        // ---------------------------------------------------------
        private UIElement BuildAppearancePage()
        {
            // Builds the appearance page: theme selection, overlay options, and a live preview box
            // that follows the background mode, opacity, font and size settings.
            var stack = new StackPanel();
            stack.Children.Add(UiKit.CreateSectionHeader("Внешний вид приложения и Overlay-слоя", "Настройте тему интерфейса, способ маскировки оригинального текста, шрифт и непрозрачность."));

            var themeStack = new StackPanel();

            var themeModes = new List<(string, string)>
            {
                (AppTheme.Dark.ToString(), "Тёмная тема (Obsidian Slate — по умолчанию)"),
                (AppTheme.Light.ToString(), "Светлая тема (Paper & Slate)")
            };
            themeStack.Children.Add(UiKit.CreateSettingRow("Тема главного окна и меню трея", "Переключается мгновенно без перезапуска приложения.", UiKit.CreateSelectDropdown(themeModes, _settings.Current.ThemeName, val =>
            {
                // Stores the theme by name, then applies Current.Theme, updates the title-bar icon
                // and rebuilds this page. This keeps the dropdown, the icon and the theme
                // resources in step, just as the title-bar toggle does.
                _settings.Current.ThemeName = val;
                _settings.Save();
                ThemeManager.ApplyTheme(_settings.Current.Theme);
                _themeToggleIcon.Data = System.Windows.Media.Geometry.Parse(_settings.Current.Theme == AppTheme.Dark ? VectorIcons.Sun : VectorIcons.Moon);
                SelectPage("appearance");
            }, 280)));

            stack.Children.Add(UiKit.CreateCard(themeStack));

            // The preview frame uses fixed colours rather than theme resources, so it looks the
            // same under both themes.
            var previewBorder = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(16),
                Margin = new Thickness(0, 8, 0, 0),
                Background = new SolidColorBrush(Color.FromRgb(24, 28, 38)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(45, 53, 68)),
                BorderThickness = new Thickness(1)
            };
            var previewOverlayBox = new Border
            {
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(8, 4, 8, 4)
            };
            var previewText = new TextBlock
            {
                Text = "Пример визуальной замены текста непосредственно поверх оригинала на экране.",
                TextWrapping = TextWrapping.Wrap
            };
            previewOverlayBox.Child = previewText;
            previewBorder.Child = previewOverlayBox;

            // Recomputes the preview from the current settings, then asks the overlay service to
            // restyle any live overlay, so each change on this page shows both here and on screen.
            // Alpha is the opacity times 255, rounded and clamped to the range 65 to 255: 0.4
            // gives 102, 0.74 gives 189, 1.0 gives 255, and a stored 0.2 would give 51 and be
            // raised to 65. Only LightTranslucent gets the light box with dark text; every other
            // mode is previewed as the dark box.
            void UpdateOverlayPreview()
            {
                byte alpha = (byte)Math.Max(65, Math.Min(255, (int)Math.Round(_settings.Current.OverlayOpacity * 255)));
                if (_settings.Current.OverlayBgMode == OverlayBackgroundMode.LightTranslucent)
                {
                    previewOverlayBox.Background = new SolidColorBrush(Color.FromArgb(alpha, 248, 250, 252));
                    previewText.Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42));
                }
                else
                {
                    previewOverlayBox.Background = new SolidColorBrush(Color.FromArgb(alpha, 22, 26, 35));
                    previewText.Foreground = new SolidColorBrush(Color.FromRgb(241, 245, 249));
                }
                previewText.FontFamily = new FontFamily(_settings.Current.OverlayFontFamily);
                // With auto-fit on, the preview uses a fixed 14.5; otherwise it uses the
                // configured fixed size.
                previewText.FontSize = _settings.Current.AutoFitFontSize ? 14.5 : _settings.Current.FixedFontSize;
                _overlay.RefreshCurrentOverlayStyle();
            }

            // Runs once while the page is built, so the preview is correct before any control
            // changes it. This also restyles the live overlay each time the page opens.
            UpdateOverlayPreview();

            var overlayStack = new StackPanel();
            overlayStack.Children.Add(UiKit.CreateSettingRow("Панель управления над переводом (крестик, выбор области, копирование)", "Кнопки «Оригинал», «Повторить», «Область», «Копировать», «Без панели», «Переместить» и «Закрыть». Отключите, чтобы перевод показывался без панели.", UiKit.CreateToggleSwitch(_settings.Current.ShowOverlayToolbar, (val) =>
            {
                _settings.Current.ShowOverlayToolbar = val;
                _settings.Save();
                _overlay.RefreshCurrentOverlayStyle();
            })));

            overlayStack.Children.Add(UiKit.CreateSettingRow("Скрытие перевода на ЛКМ", "Автоматически скрывать активный перевод при нажатии левой кнопки мыши (ЛКМ).", UiKit.CreateToggleSwitch(_settings.Current.HideOverlayOnLeftClick, (val) =>
            {
                _settings.Current.HideOverlayOnLeftClick = val;
                _settings.Save();
                _overlay.RefreshCurrentOverlayStyle();
            })));

            overlayStack.Children.Add(UiKit.CreateSettingRow("Режим маскировки фона Overlay", "Автоподбор анализирует пиксели вокруг строки и подбирает точный цвет фона или полупрозрачную подложку.", UiKit.CreateSelectDropdown(OverlayBgModes, _settings.Current.OverlayBgModeName, val =>
            {
                _settings.Current.OverlayBgModeName = val;
                _settings.Save();
                UpdateOverlayPreview();
            }, 280)));

            var opacityStack = new StackPanel { Orientation = Orientation.Horizontal };
            var opacityLabel = new TextBlock
            {
                Text = $"{(int)Math.Round(_settings.Current.OverlayOpacity * 100)}%",
                Width = 44,
                FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Center
            };
            opacityLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            // The slider runs from 0.4 to 1.0. Each change is rounded to two decimals, saved, and
            // shown as a whole percentage: a drag to 0.737 stores 0.74 and reads '74%'. Saving
            // happens on every ValueChanged, so one drag saves many times.
            var opacitySlider = new Slider
            {
                Minimum = 0.4,
                Maximum = 1.0,
                Value = _settings.Current.OverlayOpacity,
                Width = 180,
                VerticalAlignment = VerticalAlignment.Center
            };
            opacitySlider.ValueChanged += (s, e) =>
            {
                _settings.Current.OverlayOpacity = Math.Round(e.NewValue, 2);
                opacityLabel.Text = $"{(int)Math.Round(_settings.Current.OverlayOpacity * 100)}%";
                _settings.Save();
                UpdateOverlayPreview();
            };
            opacityStack.Children.Add(opacityLabel);
            opacityStack.Children.Add(opacitySlider);
            overlayStack.Children.Add(UiKit.CreateSettingRow("Непрозрачность подложки Overlay", "Регулирует плотность перекрытия оригинального текста.", opacityStack));

            overlayStack.Children.Add(UiKit.CreateSettingRow("Шрифт текста перевода", "Гарнитура, используемая для отрисовки переведённых строк.", UiKit.CreateSelectDropdown(FontFamilies, _settings.Current.OverlayFontFamily, val =>
            {
                _settings.Current.OverlayFontFamily = val;
                _settings.Save();
                UpdateOverlayPreview();
            }, 220)));

            overlayStack.Children.Add(UiKit.CreateSettingRow("Автоматический подбор размера шрифта под область", "Масштабирует кегль и межстрочный интервал под высоту и ширину распознанных строк оригинала.", UiKit.CreateToggleSwitch(_settings.Current.AutoFitFontSize, (val) =>
            {
                _settings.Current.AutoFitFontSize = val;
                _settings.Save();
                UpdateOverlayPreview();
            })));

            var fontStack = new StackPanel { Orientation = Orientation.Horizontal };
            var fontSizeLabel = new TextBlock
            {
                Text = $"{_settings.Current.FixedFontSize:F0} пт",
                Width = 44,
                FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Center
            };
            fontSizeLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            // The font-size slider runs from 10 to 28 and is rounded to whole points: 17.6 stores
            // 18 and shows '18 пт'. The slider stays enabled while auto-fit is on, but the preview
            // ignores its value until auto-fit is turned off.
            var fontSlider = new Slider
            {
                Minimum = 10,
                Maximum = 28,
                Value = _settings.Current.FixedFontSize,
                Width = 180,
                VerticalAlignment = VerticalAlignment.Center
            };
            fontSlider.ValueChanged += (s, e) =>
            {
                _settings.Current.FixedFontSize = Math.Round(e.NewValue);
                fontSizeLabel.Text = $"{_settings.Current.FixedFontSize:F0} пт";
                _settings.Save();
                UpdateOverlayPreview();
            };
            fontStack.Children.Add(fontSizeLabel);
            fontStack.Children.Add(fontSlider);
            overlayStack.Children.Add(UiKit.CreateSettingRow("Фиксированный размер шрифта (при отключённом автоподборе)", "Используется, если автоматическое масштабирование выключено.", fontStack));

            // The preview frame is added last, so it sits below the controls that drive it.
            overlayStack.Children.Add(previewBorder);
            stack.Children.Add(UiKit.CreateCard(overlayStack));

            return stack;
        }

        // ---------------------------------------------------------
        // PAGE: PERFORMANCE & OCR
        // ---------------------------------------------------------
        private UIElement BuildPerformancePage()
        {
            // Builds the performance page: OCR language and capture options, a cache switch with
            // counters, the request timeout, and a cache clear action. The page is also rebuilt
            // after each coordinator state change, which keeps the counters current while it is
            // open.
            var stack = new StackPanel();
            stack.Children.Add(UiKit.CreateSectionHeader("Производительность, локальный OCR и кэширование", "Все операции OCR выполняются локально средствами Windows без отправки скриншотов в интернет."));

            var ocrStack = new StackPanel();

            // The OCR choices start with 'auto' and add one entry per language the OCR service
            // reports. The same list, joined with commas, forms the row description; with none
            // reported, only 'auto' can be chosen and the description lists nothing after the
            // colon.
            var availableLangs = _ocr.GetAvailableOcrLanguages();
            var ocrLangList = new List<(string, string)>
            {
                ("auto", "Автоматически (умный выбор en-US / ru)")
            };
            foreach (var lang in availableLangs)
            {
                ocrLangList.Add((lang, "Языковой пакет Windows OCR: " + lang));
            }

            ocrStack.Children.Add(UiKit.CreateSettingRow("Движок распознавания текста (Локальный Windows OCR)", "Установленные в системе языки OCR: " + string.Join(", ", availableLangs), UiKit.CreateSelectDropdown(ocrLangList, _settings.Current.PreferredOcrLanguage, val =>
            {
                _settings.Current.PreferredOcrLanguage = val;
                _settings.Save();
            }, 260)));

            ocrStack.Children.Add(UiKit.CreateSettingRow("Адаптивное 2x увеличение для мелкого текста интерфейсов", "Повышает точность распознавания мелких шрифтов с помощью бикубической интерполяции.", UiKit.CreateToggleSwitch(_settings.Current.UpscaleSmallRegions, (val) =>
            {
                _settings.Current.UpscaleSmallRegions = val;
                _settings.Save();
            })));

            ocrStack.Children.Add(UiKit.CreateSettingRow("Автоматически расширять область поиска под курсором", "Если строка или абзац выходят за края первичного захвата вокруг курсора, область расширяется автоматически.", UiKit.CreateToggleSwitch(_settings.Current.AutoExpandCursorCapture, (val) =>
            {
                _settings.Current.AutoExpandCursorCapture = val;
                _settings.Save();
            })));

            var cursorSizeModes = new List<(string, string)>()
            {
                ("360x100", "Компактная (360 × 100 пикс.)"),
                ("460x130", "Стандартная (460 × 130 пикс.)"),
                ("620x170", "Широкая (620 × 170 пикс.)")
            };
            // The current size is turned into a 'WIDTHxHEIGHT' key to preselect the dropdown; for
            // example, 460 and 130 give '460x130'. On change, the key is split on 'x' and both
            // halves are parsed, so '620x170' stores 620 by 170. A value that does not split into
            // two integers is ignored.
            string currentSizeKey = $"{_settings.Current.CursorCaptureWidth}x{_settings.Current.CursorCaptureHeight}";
            ocrStack.Children.Add(UiKit.CreateSettingRow("Базовый размер захвата вокруг курсора (Режим A)", "Первичная зона вокруг указателя мыши при нажатии горячей клавиши перевода под курсором.", UiKit.CreateSelectDropdown(cursorSizeModes, currentSizeKey, val =>
            {
                string[] parts = val.Split('x');
                if (parts.Length == 2 && int.TryParse(parts[0], out int w) && int.TryParse(parts[1], out int h))
                {
                    _settings.Current.CursorCaptureWidth = w;
                    _settings.Current.CursorCaptureHeight = h;
                    _settings.Save();
                }
            }, 240)));

            stack.Children.Add(UiKit.CreateCard(ocrStack));

            var cacheStack = new StackPanel();

            // The counters in the description (entries, configured maximum, hits, misses) are a
            // snapshot taken when the page is built. They refresh when the page is rebuilt, after
            // a coordinator state change or a cache clear.
            cacheStack.Children.Add(UiKit.CreateSettingRow("Кэширование повторных переводов в памяти (LRU)", $"Записей в кэше: {_cache.Count} из {_settings.Current.MaxCacheEntries}  |  Попаданий: {_cache.HitCount}  |  Промахов: {_cache.MissCount}", UiKit.CreateToggleSwitch(_settings.Current.EnableTranslationCache, (val) =>
            {
                _settings.Current.EnableTranslationCache = val;
                _settings.Save();
            })));

            var timeoutModes = new List<(string, string)>()
            {
                ("4", "4 секунды"),
                ("8", "8 секунд (рекомендуется)"),
                ("15", "15 секунд")
            };
            // Timeout values are seconds. The value is parsed back to an integer, and a
            // non-numeric value is ignored.
            cacheStack.Children.Add(UiKit.CreateSettingRow("Тайм-аут сетевого запроса перевода", "Максимальное время ожидания ответа от облачного провайдера перевода.", UiKit.CreateSelectDropdown(timeoutModes, _settings.Current.RequestTimeoutSeconds.ToString(), val =>
            {
                if (int.TryParse(val, out int t))
                {
                    _settings.Current.RequestTimeoutSeconds = t;
                    _settings.Save();
                }
            }, 220)));

            var actionStack = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            actionStack.Children.Add(UiKit.CreateSecondaryButton("Очистить кэш переводов", VectorIcons.Trash, () =>
            {
                // Clears the cache and rebuilds the page so that the counters show the emptied
                // cache.
                _cache.Clear();
                SelectPage("performance");
            }));
            cacheStack.Children.Add(actionStack);

            stack.Children.Add(UiKit.CreateCard(cacheStack));
            return stack;
        }

        // ---------------------------------------------------------
        // PAGE: GENERAL SETTINGS
        // ---------------------------------------------------------
        private UIElement BuildGeneralPage()
        {
            // Builds the general page: startup and tray behaviour, privacy options, and the
            // diagnostic log viewer.
            var stack = new StackPanel();
            stack.Children.Add(UiKit.CreateSectionHeader("Общие настройки, конфиденциальность и диагностика", "Управление интеграцией с Windows, защитой экранных данных и системным журналом."));

            var systemStack = new StackPanel();

            systemStack.Children.Add(UiKit.CreateSettingRow("Запускать вместе с Windows", "Автоматически запускать приложение в свёрнутом режиме в системном трее при входе в систему.", UiKit.CreateToggleSwitch(_settings.Current.LaunchOnStartup, (val) =>
            {
                // Besides storing the flag, ApplyStartupSetting is called with the new value, so
                // the change is applied right away and not only saved.
                _settings.Current.LaunchOnStartup = val;
                _settings.Save();
                _settings.ApplyStartupSetting(val);
            })));

            systemStack.Children.Add(UiKit.CreateSettingRow("Сворачивать в системный трей при закрытии главного окна", "При нажатии на крестик приложение продолжит работать в фоне и реагировать на горячие клавиши.", UiKit.CreateToggleSwitch(_settings.Current.MinimizeToTrayOnClose, (val) =>
            {
                // Only the setting is stored. OnWindowClosing reads it on every close attempt, so
                // nothing else has to happen here.
                _settings.Current.MinimizeToTrayOnClose = val;
                _settings.Save();
            })));

            stack.Children.Add(UiKit.CreateCard(systemStack));

            var privacyStack = new StackPanel();

            privacyStack.Children.Add(UiKit.CreateSettingRow("Исключать окно Overlay из захвата экрана (WDA_EXCLUDEFROMCAPTURE)", "Предотвращает повторное распознавание собственного перевода при повторном нажатии горячей клавиши на том же месте.", UiKit.CreateToggleSwitch(_settings.Current.ExcludeOverlayFromCapture, (val) =>
            {
                // Restyles any overlay already on screen so that the changed capture setting
                // applies to it without waiting for the next translation.
                _settings.Current.ExcludeOverlayFromCapture = val;
                _settings.Save();
                _overlay.RefreshCurrentOverlayStyle();
            })));

            privacyStack.Children.Add(UiKit.CreateSettingRow("Сохранять историю переводов в текущей сессии", "История хранится только в оперативной памяти до выхода из программы и никогда не записывается на диск.", UiKit.CreateToggleSwitch(_settings.Current.SaveSessionHistory, (val) =>
            {
                // Turning history off also clears what the coordinator has already recorded.
                // Turning it back on restores nothing.
                _settings.Current.SaveSessionHistory = val;
                _settings.Save();
                if (!val) _coordinator.ClearHistory();
            })));

            stack.Children.Add(UiKit.CreateCard(privacyStack));

            var diagStack = new StackPanel();
            var diagHeader = new TextBlock
            {
                Text = "Журнал диагностики (без персональных данных и текста экрана)",
                FontSize = 13.5,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 8)
            };
            diagHeader.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            diagStack.Children.Add(diagHeader);

            var textBoxBorder = new Border
            {
                Height = 140,
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8)
            };
            textBoxBorder.SetResourceReference(Border.BackgroundProperty, "InputBgBrush");
            textBoxBorder.SetResourceReference(Border.BorderBrushProperty, "BorderSubtleBrush");

            // The box is filled with the logger's recent entries joined by line breaks, with no
            // wrapping and horizontal scrolling, so each entry stays on one line. It is scrolled
            // to the end of the joined text.
            var logTextBox = new TextBox
            {
                Text = string.Join(Environment.NewLine, _logger.GetRecentLogs()),
                IsReadOnly = true,
                TextWrapping = TextWrapping.NoWrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11.5
            };
            logTextBox.SetResourceReference(Control.ForegroundProperty, "TextSecondaryBrush");
            // The box can scroll only once it is loaded and has its template.
            logTextBox.Loaded += (s, e) => logTextBox.ScrollToEnd();
            textBoxBorder.Child = logTextBox;

            diagStack.Children.Add(textBoxBorder);

            var diagActions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            var refreshLogBtn = UiKit.CreateSecondaryButton("Обновить журнал", VectorIcons.Refresh, () =>
            {
                // Reloads the entries from the logger and scrolls to the end again. The page
                // itself is not rebuilt.
                logTextBox.Text = string.Join(Environment.NewLine, _logger.GetRecentLogs());
                logTextBox.ScrollToEnd();
            });
            refreshLogBtn.Margin = new Thickness(0, 0, 10, 0);
            diagActions.Children.Add(refreshLogBtn);

            var openFolderBtn = UiKit.CreateSecondaryButton("Открыть папку конфигурации", null, () =>
            {
                try
                {
                    // Opens the folder that holds the settings file in Explorer. Double quotes are
                    // removed from the path and the result is wrapped in quotes, so a path with
                    // spaces arrives as a single argument. Nothing happens if the directory name
                    // is empty or the folder does not exist, and any exception is ignored.
                    string dir = System.IO.Path.GetDirectoryName(_settings.SettingsFilePath);
                    if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                    {
                        System.Diagnostics.Process.Start("explorer.exe", "\"" + dir.Replace("\"", string.Empty) + "\"");
                    }
                }
                catch { }
            });
            diagActions.Children.Add(openFolderBtn);
            diagStack.Children.Add(diagActions);

            stack.Children.Add(UiKit.CreateCard(diagStack));
            return stack;
        }

        // ---------------------------------------------------------
        // PAGE: ABOUT
        // ---------------------------------------------------------
        private UIElement BuildAboutPage()
        {
            // Builds the about page: a version header, credits with two buttons that open external
            // pages, a technology summary, and a list of limitations. None of it depends on
            // settings or service state.
            var stack = new StackPanel();
            stack.Children.Add(UiKit.CreateSectionHeader("О приложении Screen Translator", "Нативный экранный переводчик для Windows 10 и Windows 11."));

            var aboutStack = new StackPanel();
            var title = new TextBlock
            {
                Text = "Screen Translator для Windows — Версия 1.1.0 (x64)",
                FontSize = 15,
                FontWeight = FontWeights.SemiBold
            };
            title.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            aboutStack.Children.Add(title);

            var creditsGrid = new Grid { Margin = new Thickness(0, 12, 0, 4) };
            creditsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            creditsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var authorStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var authorText = new TextBlock
            {
                Text = "Автор и разработчик: peldenex",
                FontSize = 13.5,
                FontWeight = FontWeights.SemiBold
            };
            authorText.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            authorStack.Children.Add(authorText);

            var repoHint = new TextBlock
            {
                Text = "Официальный репозиторий с исходным кодом, установщиком и документацией доступен на GitHub.",
                FontSize = 12,
                Margin = new Thickness(0, 2, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };
            repoHint.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            authorStack.Children.Add(repoHint);

            Grid.SetColumn(authorStack, 0);
            creditsGrid.Children.Add(authorStack);

            var buttonsStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            var profileBtn = UiKit.CreateSecondaryButton("Автор: peldenex", null, () =>
            {
                // UseShellExecute hands the address to the shell, which opens it in the default
                // handler. A failure to start is ignored.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://author.example/") { UseShellExecute = true }); } catch { }
            });
            profileBtn.Margin = new Thickness(0, 0, 8, 0);
            buttonsStack.Children.Add(profileBtn);

            var repoBtn = UiKit.CreatePrimaryButton("GitHub Репозиторий", null, () =>
            {
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://author.example/screen-translator") { UseShellExecute = true }); } catch { }
            });
            buttonsStack.Children.Add(repoBtn);

            Grid.SetColumn(buttonsStack, 1);
            creditsGrid.Children.Add(buttonsStack);
            aboutStack.Children.Add(creditsGrid);

            var desc = new TextBlock
            {
                Text = "Технологический стек:\n" +
                       "• Платформа: C# / .NET Framework 4.8 + WPF (нативный однофайловый исполняемый модуль без тяжёлых внешних рантаймов).\n" +
                       "• Распознавание текста: локальный системный движок Windows.Media.Ocr (WinRT) с пословными и построчными координатами BoundingRect.\n" +
                       "• Захват и позиционирование: Win32 GDI/User32 с поддержкой Per-Monitor DPI v2, отрицательных координат мультимониторных конфигураций и флага WDA_EXCLUDEFROMCAPTURE.\n" +
                       "• Безопасность: шифрование ключей API через Windows DPAPI (ProtectedData) и фильтрация секретов в логах.",
                FontSize = 12.5,
                LineHeight = 20,
                Margin = new Thickness(0, 10, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };
            desc.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            aboutStack.Children.Add(desc);

            stack.Children.Add(UiKit.CreateCard(aboutStack));

            var limitationsStack = new StackPanel();
            var limitTitle = new TextBlock { Text = "Технические особенности и честные ограничения", FontSize = 14, FontWeight = FontWeights.SemiBold };
            limitTitle.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            limitationsStack.Children.Add(limitTitle);

            var limitDesc = new TextBlock
            {
                Text = "1. Визуальная подмена вместо модификации памяти: приложение создаёт прозрачный экранный слой (Overlay) поверх исходного окна и не вмешивается в чужие процессы.\n" +
                       "2. Маскировка фона: на однородных фонах (документы, браузер, стандартные интерфейсы) цвет подложки автоматически подбирается по пикселям оригинала. На сложных неоднородных фонах (3D-игры, фотографии) используется контрастная полупрозрачная подложка для сохранения читаемости.\n" +
                       "3. Полноэкранные приложения и DRM: приложения в режиме эксклюзивного полноэкранного вывода DirectX/Vulkan, античит-системы и окна с защитой DRM (WDA_MONITOR) могут блокировать захват изображения или отображение поверх них на уровне ОС Windows.",
                FontSize = 12.5,
                LineHeight = 19,
                Margin = new Thickness(0, 8, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };
            limitDesc.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            limitationsStack.Children.Add(limitDesc);

            stack.Children.Add(UiKit.CreateCard(limitationsStack));

            return stack;
        }
        
        // Static reference lists
        private static readonly IReadOnlyList<(string, string)> SourceLanguages = new List<(string, string)>
        {
            ("auto", "Автоопределение"),
            ("en", "Английский (English)"),
            ("ru", "Русский"),
            ("de", "Немецкий (Deutsch)"),
            ("fr", "Французский (Français)"),
            ("es", "Испанский (Español)"),
            ("zh-CN", "Китайский (中文)"),
            ("ja", "Японский (日本語)"),
            ("ko", "Корейский (한국어)"),
            ("uk", "Украинский (Українська)"),
            ("tr", "Турецкий (Türkçe)")
        };

        /// <summary>
        /// Each entry pairs a stored value with a display label, and the first item is what goes
        /// into settings. The target list repeats the source codes without 'auto', which is why the
        /// swap on the home page maps 'auto' to 'en'.
        /// </summary>
        private static readonly IReadOnlyList<(string, string)> TargetLanguages = new List<(string, string)>
        {
            ("ru", "Русский"),
            ("en", "Английский (English)"),
            ("de", "Немецкий (Deutsch)"),
            ("fr", "Французский (Français)"),
            ("es", "Испанский (Español)"),
            ("zh-CN", "Китайский (中文)"),
            ("ja", "Японский (日本語)"),
            ("ko", "Корейский (한국어)"),
            ("uk", "Украинский (Українська)"),
            ("tr", "Турецкий (Türkçe)")
        };

        /// <summary>
        /// Provider and background-mode values come from the enum members' ToString, so the stored
        /// value is the member's name.
        /// </summary>
        private static readonly IReadOnlyList<(string, string)> Providers = new List<(string, string)>
        {
            (TranslationProviderType.GoogleGtx.ToString(), "Google Translate (GTX — бесплатно, без ключа)"),
            (TranslationProviderType.MyMemory.ToString(), "MyMemory Translated API"),
            (TranslationProviderType.DeepL.ToString(), "DeepL API (Free / Pro — нужен API-ключ)"),
            (TranslationProviderType.OpenAiCompatible.ToString(), "OpenAI / Совместимый LLM (GPT / Ollama)")
        };

        private static readonly IReadOnlyList<(string, string)> OverlayBgModes = new List<(string, string)>
        {
            (OverlayBackgroundMode.AutoSample.ToString(), "Автоподбор цвета фона по изображению"),
            (OverlayBackgroundMode.DarkTranslucent.ToString(), "Полупрозрачная тёмная подложка"),
            (OverlayBackgroundMode.LightTranslucent.ToString(), "Полупрозрачная светлая подложка"),
            (OverlayBackgroundMode.SolidDark.ToString(), "Сплошная тёмная маскировка")
        };

        /// <summary>
        /// The first item of each pair is passed directly to FontFamily by the appearance preview,
        /// so it has to be a real family name and not a display label.
        /// </summary>
        private static readonly IReadOnlyList<(string, string)> FontFamilies = new List<(string, string)>
        {
            ("Segoe UI", "Segoe UI (Системный)"),
            ("Calibri", "Calibri"),
            ("Arial", "Arial"),
            ("Verdana", "Verdana"),
            ("Georgia", "Georgia"),
            ("Consolas", "Consolas (Моноширинный)")
        };
    }
}
