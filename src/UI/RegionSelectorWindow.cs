/*
 * Lets the user pick a screen area by dragging over a borderless, topmost window that covers the
 * whole virtual desktop. Every point comes from GetCursorPos in physical screen pixels and is
 * converted to canvas DIPs using the DPI scale read once the window handle exists. While dragging,
 * the visuals are redrawn on each move: a dim layer with a cut-out, a blue outline and a badge
 * showing the size. On release, a large enough rectangle is stored in SelectedPhysicalRegion with
 * DialogResult true. Escape, a right click or a too-small drag goes through CancelSelection, which
 * leaves the region null.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Input;
using Rectangle = System.Drawing.Rectangle;

using ScreenTranslator.Win32;

namespace ScreenTranslator.UI
{
    public sealed class RegionSelectorWindow : Window
    {
        private readonly Canvas _canvas;
        private readonly Path _dimOverlayPath;
        /// <summary>
        /// Both geometries are kept in fields because the dim path's CombinedGeometry refers to
        /// them, so changing their Rect later reshapes the dimmed area without rebuilding the path.
        /// </summary>
        private readonly RectangleGeometry _fullScreenGeo;
        private readonly RectangleGeometry _cutoutGeo;
        private readonly Border _selectionBorder;
        private readonly Border _hudBadge;
        private readonly TextBlock _hudText;

        private bool _isDragging = false;
        /// <summary>
        /// Start and current drag points, in physical screen pixels as GetCursorPos reports them,
        /// not in window-relative DIPs.
        /// </summary>
        private NativeMethods.POINT _startPhysicalPt;
        private NativeMethods.POINT _currentPhysicalPt;

        /// <summary>
        /// The virtual-screen origin can be negative when a monitor sits left of or above the
        /// primary one, so it is subtracted from every cursor point to get canvas coordinates.
        /// </summary>
        private Rectangle _virtualBounds;
        /// <summary>
        /// Stays null unless a drag of at least 12×10 physical pixels ends with the left button
        /// released.
        /// </summary>
        public Rectangle? SelectedPhysicalRegion { get; private set; } = null;
        
        // DPI Scaling factor for converting physical screen units to WPF DIPs
        private double _dpiScale = 1.0;

        public RegionSelectorWindow()
        {
            // 1. Retrieve actual multi-monitor virtual canvas geometry
            _virtualBounds = NativeMethods.GetVirtualScreenBounds();

            // 2. Initialize main fullscreen transparent window
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            Cursor = Cursors.Cross;

            Left = _virtualBounds.Left;
            Top = _virtualBounds.Top;
            Width = _virtualBounds.Width;
            Height = _virtualBounds.Height;

            // 3. Canvas hosting the overlay elements
            _canvas = new Canvas
            {
                Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)),
                ClipToBounds = true
            };

            // 4. Dark translucent background cover with cutout
            _fullScreenGeo = new RectangleGeometry(new System.Windows.Rect(0, 0, _virtualBounds.Width, _virtualBounds.Height));
            // An empty cut-out at first means the whole screen is dimmed until the first press.
            _cutoutGeo = new RectangleGeometry(new System.Windows.Rect(0, 0, 0, 0));
            // Exclude subtracts the cut-out from the full-screen rectangle, so the selected area
            // shows undimmed.
            var combinedGeo = new CombinedGeometry(GeometryCombineMode.Exclude, _fullScreenGeo, _cutoutGeo);
            
            _dimOverlayPath = new Path
            {
                Data = combinedGeo,
                Fill = new SolidColorBrush(Color.FromArgb(115, 10, 13, 19)), // Deep modern dimming
                IsHitTestVisible = false
            };
            // Children are added in z-order: dim layer at the bottom, outline above it, badge on
            // top.
            _canvas.Children.Add(_dimOverlayPath);

            // 5. Elegant modern selection outline
            _selectionBorder = new Border
            {
                BorderBrush = new SolidColorBrush(Color.FromRgb(59, 130, 246)), // Accent Blue: #3B82F6
                BorderThickness = new Thickness(1.5),
                Background = Brushes.Transparent,
                Visibility = Visibility.Hidden,
                IsHitTestVisible = false,
                SnapsToDevicePixels = true
            };
            _canvas.Children.Add(_selectionBorder);

            // 6. Pill-shape HUD overlay for live dimensions
            _hudText = new TextBlock
            {
                Text = "Выделите область с текстом мышью  |  Esc — отмена",
                Foreground = new SolidColorBrush(Color.FromRgb(241, 245, 249)), // TextPrimary #F1F5F9
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize = 12,
                FontWeight = FontWeights.Medium
            };

            _hudBadge = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(235, 19, 23, 31)), // BgSidebar #13171F
                BorderBrush = new SolidColorBrush(Color.FromRgb(45, 55, 72)),    // BorderSubtle #2D3748
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 5, 10, 5),
                Child = _hudText,
                IsHitTestVisible = false,
                SnapsToDevicePixels = true
            };
            // Placeholder position only; OnSourceInitialized moves the badge next to the cursor.
            Canvas.SetLeft(_hudBadge, 24);
            Canvas.SetTop(_hudBadge, 24);
            _canvas.Children.Add(_hudBadge);

            // The canvas background has alpha 1, so it is nearly invisible but still takes mouse
            // input over otherwise fully transparent pixels of this layered window.
            Content = _canvas;

            // 7. Event Subscriptions
            SourceInitialized += OnSourceInitialized;
            KeyDown += OnWindowKeyDown;
            MouseLeftButtonDown += OnCanvasMouseDown;
            MouseMove += OnCanvasMouseMove;
            MouseLeftButtonUp += OnCanvasMouseUp;
            MouseRightButtonUp += (s, e) => CancelSelection();
        }

        /// <summary>
        /// Runs once the native handle exists, before the window is first shown, which is the
        /// earliest point where the handle and DPI transform can be read.
        /// </summary>
        private void OnSourceInitialized(object sender, EventArgs e)
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd != IntPtr.Zero)
            {
                // Asks for the exclude-from-capture display affinity, then places the window over
                // the virtual bounds in physical pixels as topmost.
                NativeMethods.SetWindowDisplayAffinity(hwnd, NativeMethods.WDA_EXCLUDEFROMCAPTURE);
                NativeMethods.SetWindowPos(hwnd, NativeMethods.HWND_TOPMOST,
                    _virtualBounds.Left, _virtualBounds.Top,
                    _virtualBounds.Width, _virtualBounds.Height, NativeMethods.SWP_SHOWWINDOW);
            }

            // Determine screen DPI scaling (Physical Pixels / WPF DIPs)
            var source = PresentationSource.FromVisual(this);
            if (source?.CompositionTarget != null)
            {
                // M11 is the horizontal DIP-to-device factor: at 150% scaling it is 1.5, so a
                // 3000-pixel-wide desktop becomes a 2000-DIP full-screen rectangle for the dim
                // layer.
                _dpiScale = source.CompositionTarget.TransformToDevice.M11;
                if (_dpiScale <= 0.0) _dpiScale = 1.0;
            }

            // Sync full screen rectangle geometry size (DIPs)
            _fullScreenGeo.Rect = new System.Windows.Rect(0, 0, _virtualBounds.Width / _dpiScale, _virtualBounds.Height / _dpiScale);

            // Position HUD relative to current cursor location
            if (NativeMethods.GetCursorPos(out NativeMethods.POINT cPos))
            {
                double cursorDipX = (cPos.X - _virtualBounds.Left) / _dpiScale;
                double cursorDipY = (cPos.Y - _virtualBounds.Top) / _dpiScale;
                // Puts the badge 16 DIPs right of and below the cursor, never closer than 12 DIPs
                // to the top-left edge.
                Canvas.SetLeft(_hudBadge, Math.Max(12, cursorDipX + 16));
                Canvas.SetTop(_hudBadge, Math.Max(12, cursorDipY + 16));
            }

            // Activation and focus are needed for KeyDown, and so Escape, to reach this window.
            Activate();
            Focus();
        }

        private void OnWindowKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                CancelSelection();
            }
        }

        private void OnCanvasMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Reads the cursor in physical pixels so the result matches the units of
            // _virtualBounds. If the read fails, the press is ignored.
            if (!NativeMethods.GetCursorPos(out _startPhysicalPt))
                return;

            _currentPhysicalPt = _startPhysicalPt;
            _isDragging = true;
            // Capture keeps move and release events coming even if the pointer leaves the window.
            CaptureMouse();

            _selectionBorder.Visibility = Visibility.Visible;
            UpdateSelectionVisual();
        }

        private void OnCanvasMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!NativeMethods.GetCursorPos(out _currentPhysicalPt))
                return;

            // Before a drag starts, moves only make the badge follow the cursor.
            if (!_isDragging)
            {
                // Sync floating HUD position immediately while cursor translates
                double currentDipX = (_currentPhysicalPt.X - _virtualBounds.Left) / _dpiScale;
                double currentDipY = (_currentPhysicalPt.Y - _virtualBounds.Top) / _dpiScale;
                Canvas.SetLeft(_hudBadge, currentDipX + 16);
                Canvas.SetTop(_hudBadge, currentDipY + 16);
                return;
            }

            UpdateSelectionVisual();
        }

        private void OnCanvasMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isDragging) return;

            _isDragging = false;
            ReleaseMouseCapture();

            // Takes the end point from the cursor position at release, not from the last move.
            NativeMethods.GetCursorPos(out _currentPhysicalPt);

            // The corners are normalised so any drag direction works: start (500,300) and end
            // (200,400) give x=200, y=300, w=300, h=100.
            int x = Math.Min(_startPhysicalPt.X, _currentPhysicalPt.X);
            int y = Math.Min(_startPhysicalPt.Y, _currentPhysicalPt.Y);
            int w = Math.Abs(_currentPhysicalPt.X - _startPhysicalPt.X);
            int h = Math.Abs(_currentPhysicalPt.Y - _startPhysicalPt.Y);

            // A plain click gives 0×0, so it cancels instead of returning an empty region.
            if (w < 12 || h < 10)
            {
                CancelSelection();
                return;
            }

            SelectedPhysicalRegion = new Rectangle(x, y, w, h);
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Redraws the drag state. With origin (0,0) and scale 1.5, physical (200,300,300,100)
        /// becomes DIPs (133.3,200,200,66.7), and this rectangle is used for both the cut-out and
        /// the outline.
        /// </summary>
        private void UpdateSelectionVisual()
        {
            int physX = Math.Min(_startPhysicalPt.X, _currentPhysicalPt.X);
            int physY = Math.Min(_startPhysicalPt.Y, _currentPhysicalPt.Y);
            int physW = Math.Abs(_currentPhysicalPt.X - _startPhysicalPt.X);
            int physH = Math.Abs(_currentPhysicalPt.Y - _startPhysicalPt.Y);

            // Convert to WPF Canvas relative coordinates (DIPs)
            double dipX = (physX - _virtualBounds.Left) / _dpiScale;
            double dipY = (physY - _virtualBounds.Top) / _dpiScale;
            // Width and height of at least 1 DIP keep the outline and cut-out present at the
            // moment of the press, when the size is still zero.
            double dipW = Math.Max(1, physW / _dpiScale);
            double dipH = Math.Max(1, physH / _dpiScale);

            // Update dim overlay cutout geometry
            _cutoutGeo.Rect = new System.Windows.Rect(dipX, dipY, dipW, dipH);

            // Update selection canvas border
            Canvas.SetLeft(_selectionBorder, dipX);
            Canvas.SetTop(_selectionBorder, dipY);
            _selectionBorder.Width = dipW;
            _selectionBorder.Height = dipH;

            // Update floating text overlay to show physical pixel resolution dimensions
            _hudText.Text = $"{physW} × {physH} пикс.  |  Отпустите для перевода  |  Esc — отмена";

            // Reposition floating badge to smart location (avoiding screen clipping)
            double hudTop = (dipY >= 38) ? (dipY - 34) : (dipY + dipH + 8);
            // The badge sits 34 DIPs above the selection when there is room (dipY 200 gives a top
            // of 166). Otherwise it sits 8 DIPs below the bottom edge, and it is never closer than
            // 8 DIPs to the canvas edge.
            Canvas.SetLeft(_hudBadge, Math.Max(8, dipX));
            Canvas.SetTop(_hudBadge, Math.Max(8, hudTop));
        }

        /// <summary>
        /// Public, so the owner can also cancel. Capture is released before closing so input is not
        /// left held.
        /// </summary>
        public void CancelSelection()
        {
            if (_isDragging)
            {
                _isDragging = false;
                ReleaseMouseCapture();
            }
            SelectedPhysicalRegion = null;
            // Setting DialogResult throws when the window was not opened with ShowDialog, so the
            // error is swallowed and Close still runs.
            try { DialogResult = false; } catch { }
            Close();
        }
    }
}
