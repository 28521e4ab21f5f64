/*
 * Renders a translation as a borderless, topmost WPF window that is never activated, sized and
 * placed in physical screen pixels over the region that was captured. The caller builds the window
 * with six action callbacks, then calls RenderTranslation or RenderStatusState. Each render does
 * the same steps: read the DPI scale at the target's top-left, store the physical window rectangle
 * and toolbar rectangle, move the native window with SetWindowPos, and rebuild the canvas from
 * scratch in DIPs (pixels divided by the scale). The stored rectangles answer the hit-test queries
 * and drive the move-mode drag, which shifts the window by the cursor's physical delta.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Media;
using ScreenTranslator.Models;
using ScreenTranslator.UI;
using ScreenTranslator.Win32;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;

namespace ScreenTranslator.Services;

/// <summary>
/// Window that holds the overlay, the physical geometry of its last render, and the drag state.
/// Every layout value in DIPs comes from physical pixels divided by _dpiScale.
/// </summary>
internal sealed class TranslationOverlayWindow : Window
{
    /// <summary>
    /// Height of the toolbar row in DIPs. RenderTranslation adds 6 DIPs to it and scales the sum to
    /// physical pixels.
    /// </summary>
    private const int ToolbarHeightDip = 32;
    /// <summary>
    /// Mouse-activation message, and the reply WndProc gives it, so that clicking the overlay does
    /// not take focus from the window underneath.
    /// </summary>
    private const int WM_MOUSEACTIVATE = 0x0021;
    private const int MA_NOACTIVATE = 3;

    /// <summary>
    /// Callbacks run by the toolbar, status and click handlers. Each call uses ?.Invoke, so any of
    /// them may be null.
    /// </summary>
    private readonly Action _onToggleOriginal;
    private readonly Action _onRepeat;
    private readonly Action _onNewRegion;
    private readonly Action _onToggleMove;
    private readonly Action _onDisableToolbar;
    private readonly Action _onClose;
    /// <summary>
    /// The window's only content. Every render clears its children and adds new ones.
    /// </summary>
    private readonly Canvas _rootCanvas;

    /// <summary>
    /// Physical-pixel bounds of the window from the last render or drag step. Until the first
    /// render the width is 0, which makes ApplyPhysicalPosition and IsPhysicalPointInsideWindow do
    /// nothing.
    /// </summary>
    private Rectangle _currentPhysicalWindowRect;
    /// <summary>
    /// Physical bounds reported as "toolbar". In the status state this is the whole window. It is
    /// Rectangle.Empty, and stays without size when moved, while the toolbar is hidden, so
    /// IsPhysicalPointOnToolbar returns false.
    /// </summary>
    private Rectangle _currentToolbarPhysicalRect;
    private bool _isDraggingWindow;
    private bool _currentIsMoveMode;
    /// <summary>
    /// Cursor position and window bounds saved when a drag starts. Each move step is measured from
    /// these, so errors do not add up over the drag.
    /// </summary>
    private NativeMethods.POINT _dragStartCursor;
    private Rectangle _dragStartWindowRect;
    /// <summary>
    /// Physical pixels per DIP at the render target. For example, 1.5 turns a 300 px capture width
    /// into 200 DIPs. A value of 0 or below is replaced by 1.0.
    /// </summary>
    private double _dpiScale = 1.0;
    /// <summary>
    /// Whether a left click outside move mode calls the close callback. Only RenderTranslation
    /// updates it, so the status state keeps the previous value.
    /// </summary>
    private bool _hideOnLeftClick = true;

    public TranslationOverlayWindow(Action onToggleOriginal, Action onRepeat, Action onNewRegion, Action onToggleMove, Action onDisableToolbar, Action onClose)
    {
        _onToggleOriginal = onToggleOriginal;
        _onRepeat = onRepeat;
        _onNewRegion = onNewRegion;
        _onToggleMove = onToggleMove;
        _onDisableToolbar = onDisableToolbar;
        _onClose = onClose;

        // Chrome-less, transparent, topmost, hidden from the taskbar, and not activated when
        // shown. This lets the overlay sit over other applications without taking input focus.
        this.WindowStyle = WindowStyle.None;
        this.ResizeMode = ResizeMode.NoResize;
        this.AllowsTransparency = true;
        this.Background = Brushes.Transparent;
        this.Topmost = true;
        this.ShowInTaskbar = false;
        this.ShowActivated = false;
        this.Focusable = false;

        _rootCanvas = new Canvas
        {
            Background = Brushes.Transparent,
            SnapsToDevicePixels = true
        };

        this.Content = _rootCanvas;

        // The native handle exists only once SourceInitialized fires, so the extended style and
        // the message hook are set up there.
        this.SourceInitialized += OnSourceInitialized;
        this.MouseLeftButtonDown += OnWindowMouseDown;
        this.MouseMove += OnWindowMouseMove;
        this.MouseLeftButtonUp += OnWindowMouseUp;
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        // Adds WS_EX_TOOLWINDOW on top of the existing extended styles. It then hooks the window
        // procedure so that mouse activation can be refused.
        IntPtr hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd != IntPtr.Zero)
        {
            int exStyle = NativeMethods.GetWindowLong(hwnd, NativeMethods.GWL_EXSTYLE);
            NativeMethods.SetWindowLong(hwnd, NativeMethods.GWL_EXSTYLE, exStyle | NativeMethods.WS_EX_TOOLWINDOW);
            var source = HwndSource.FromHwnd(hwnd);
            source?.AddHook(WndProc);
        }
    }

    /// <summary>
    /// Answers WM_MOUSEACTIVATE with MA_NOACTIVATE and marks it handled. Every other message is
    /// left for WPF, since the return value is ignored while handled stays false.
    /// </summary>
    private static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_MOUSEACTIVATE)
        {
            handled = true;
            return new IntPtr(MA_NOACTIVATE);
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Hit test in physical screen pixels against the stored toolbar rectangle. An empty or unset
    /// rectangle gives false. Rectangle.Contains counts the left and top edges as inside and the
    /// right and bottom edges as outside.
    /// </summary>
    public bool IsPhysicalPointOnToolbar(int x, int y)
    {
        if (_currentToolbarPhysicalRect.Width <= 0 || _currentToolbarPhysicalRect.Height <= 0)
        {
            return false;
        }
        return _currentToolbarPhysicalRect.Contains(x, y);
    }

    /// <summary>
    /// Same test against the whole window rectangle. It returns false before the first render.
    /// </summary>
    public bool IsPhysicalPointInsideWindow(int x, int y)
    {
        if (_currentPhysicalWindowRect.Width <= 0 || _currentPhysicalWindowRect.Height <= 0)
        {
            return false;
        }
        return _currentPhysicalWindowRect.Contains(x, y);
    }

    /// <summary>
    /// Asks Windows to leave this window out of (exclude) or put it back into screen captures.
    /// applied stays false when the native handle does not exist yet; otherwise it holds
    /// SetWindowDisplayAffinity's success flag.
    /// </summary>
    public void UpdateExcludeFromCapture(bool exclude, out bool applied)
    {
        applied = false;
        IntPtr hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero)
        {
            return;
        }

        uint affinity = exclude ? NativeMethods.WDA_EXCLUDEFROMCAPTURE : NativeMethods.WDA_NONE;
        applied = NativeMethods.SetWindowDisplayAffinity(hwnd, affinity);
    }

    /// <summary>
    /// Places the window by physical pixels through SetWindowPos instead of WPF's DIP-based Left
    /// and Top. This keeps the overlay exactly over the capture on scaled monitors, puts it back on
    /// top of the z-order, and shows it without activating it.
    /// </summary>
    public void ApplyPhysicalPosition()
    {
        IntPtr hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero || _currentPhysicalWindowRect.Width <= 0)
        {
            return;
        }

        NativeMethods.SetWindowPos(hwnd,
            NativeMethods.HWND_TOPMOST,
            _currentPhysicalWindowRect.Left,
            _currentPhysicalWindowRect.Top,
            _currentPhysicalWindowRect.Width,
            _currentPhysicalWindowRect.Height,
            NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_SHOWWINDOW);
    }

    /// <summary>
    /// Shows a message box at the target's top-left corner. Width is at least 280 DIPs and height
    /// at least 54 DIPs, scaled; for example, a 100x20 target at scale 1.5 gives a 420x81 px
    /// window.
    /// </summary>
    public void RenderStatusState(Rectangle targetPhysicalRect, string message, bool isError, bool showRetry)
    {
        _dpiScale = NativeMethods.GetDpiScaleForPoint(targetPhysicalRect.Left, targetPhysicalRect.Top);
        if (_dpiScale <= 0) _dpiScale = 1.0;

        int w = Math.Max(targetPhysicalRect.Width, (int)(280 * _dpiScale));
        int h = Math.Max(targetPhysicalRect.Height, (int)(54 * _dpiScale));

        _currentPhysicalWindowRect = new Rectangle(
            targetPhysicalRect.Left,
            targetPhysicalRect.Top,
            w,
            h);
        // The whole status window counts as toolbar, so a hit test anywhere inside it reports
        // true.
        _currentToolbarPhysicalRect = _currentPhysicalWindowRect;

        // The native window is moved before the canvas is rebuilt, so the new content lays out at
        // the new size.
        ApplyPhysicalPosition();
        _rootCanvas.Children.Clear();

        var statusBg = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(242, 20, 24, 33)),
            BorderBrush = isError ? new SolidColorBrush(Color.FromRgb(239, 68, 68)) : new SolidColorBrush(Color.FromRgb(59, 130, 246)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(12, 8, 12, 8),
            MaxWidth = Math.Max(260, w / _dpiScale),
            SnapsToDevicePixels = true
        };

        var stackPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        
        var statusText = new TextBlock
        {
            Text = message,
            Foreground = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 340,
            VerticalAlignment = VerticalAlignment.Center
        };
        stackPanel.Children.Add(statusText);

        // The retry button runs the same repeat callback as the toolbar.
        if (showRetry)
        {
            var btnRetry = CreateToolbarPillButton("Повторить",
                VectorIcons.Refresh,
                false, () => _onRepeat?.Invoke());
            btnRetry.Margin = new Thickness(10, 0, 0, 0);
            stackPanel.Children.Add(btnRetry);
        }

        var btnCloseStatus = CreateToolbarIconButton(VectorIcons.Close, "Закрыть (Esc)", () => _onClose?.Invoke());
        btnCloseStatus.Margin = new Thickness(8, 0, 0, 0);
        stackPanel.Children.Add(btnCloseStatus);

        statusBg.Child = stackPanel;
        Canvas.SetLeft(statusBg, 0);
        Canvas.SetTop(statusBg, 0);
        _rootCanvas.Children.Add(statusBg);
    }

    /// <summary>
    /// Main render. It places the window over ocr.CapturedScreenRect, adds a toolbar row above or
    /// below when enabled, and fills the capture area with either the original bitmap or the
    /// translated text boxes.
    /// </summary>
    public void RenderTranslation(OcrRecognitionResult ocr, TranslationResult translation, AppSettings settings, bool showingOriginalBitmap, bool isMoveMode)
    {
        // The mode and the click setting are stored for the mouse handlers, which run after this
        // method returns.
        _currentIsMoveMode = isMoveMode;
        _hideOnLeftClick = settings.HideOverlayOnLeftClick;
        Rectangle captureRect = ocr.CapturedScreenRect;
        _dpiScale = NativeMethods.GetDpiScaleForPoint(captureRect.Left, captureRect.Top);
        if (_dpiScale <= 0) _dpiScale = 1.0;

        // Physical toolbar height, rounded up. For example, (32 + 6) × 1.25 = 47.5 becomes 48 px.
        // It is 0 when the toolbar is off.
        int toolbarHeightPx = settings.ShowOverlayToolbar ? (int)Math.Ceiling((ToolbarHeightDip + 6) * _dpiScale) : 0;
        Rectangle vBounds = NativeMethods.GetVirtualScreenBounds();

        // The toolbar goes above the capture when it fits below the top of the virtual screen, and
        // below it otherwise. For example, a capture 20 px under the top edge with a 48 px toolbar
        // puts the toolbar below.
        bool toolbarAbove = (captureRect.Top - toolbarHeightPx) >= vBounds.Top;
        int windowX = captureRect.Left;
        int windowY = toolbarAbove ? captureRect.Top - toolbarHeightPx : captureRect.Top;
        
        // With the toolbar shown, the window is at least 415 DIPs wide (scaled), so it can be
        // wider than the capture. Without the toolbar the width equals the capture.
        int minToolbarWidthPx = settings.ShowOverlayToolbar
            ? (int)Math.Ceiling(415 * _dpiScale)
            : captureRect.Width;
        int windowW = Math.Max(captureRect.Width, minToolbarWidthPx);
        int windowH = captureRect.Height + toolbarHeightPx;

        _currentPhysicalWindowRect = new Rectangle(windowX, windowY, windowW, windowH);

        if (settings.ShowOverlayToolbar)
        {
            int toolbarY = toolbarAbove ? windowY : windowY + captureRect.Height;
            // The hit-test rectangle is ceil(6 × scale) px taller than the toolbar row. When the
            // toolbar sits below, this extends past the window's bottom edge.
            _currentToolbarPhysicalRect = new Rectangle(windowX, toolbarY, windowW, toolbarHeightPx + (int)Math.Ceiling(6 * _dpiScale));
        }
        else
        {
            _currentToolbarPhysicalRect = Rectangle.Empty;
        }

        ApplyPhysicalPosition();
        _rootCanvas.Children.Clear();

        // When the toolbar is above, the content canvas starts one toolbar height (in DIPs) lower,
        // so it stays over the captured pixels.
        double toolbarOffsetDip = toolbarAbove ? toolbarHeightPx / _dpiScale : 0.0;
        double captureW = captureRect.Width / _dpiScale;
        double captureH = captureRect.Height / _dpiScale;

        var contentCanvas = new Canvas
        {
            Width = captureW,
            Height = captureH,
            SnapsToDevicePixels = true,
            Cursor = isMoveMode ? System.Windows.Input.Cursors.SizeAll : System.Windows.Input.Cursors.Arrow
        };
        Canvas.SetLeft(contentCanvas, 0);
        Canvas.SetTop(contentCanvas, toolbarOffsetDip);

        // The original image shows only when it was requested and a capture bitmap exists.
        // Otherwise the translated boxes are drawn even if showingOriginalBitmap is true.
        if (showingOriginalBitmap && ocr.OriginalCapture != null)
        {
            var origImage = new System.Windows.Controls.Image
            {
                Source = ConvertBitmapToImageSource(ocr.OriginalCapture),
                Width = captureW,
                Height = captureH,
                Stretch = System.Windows.Media.Stretch.Fill
            };
            var originBorder = new Border
            {
                Width = captureW,
                Height = captureH,
                BorderBrush = new SolidColorBrush(Color.FromArgb(180, 59, 130, 246)),
                BorderThickness = new Thickness(1),
                Child = origImage
            };
            contentCanvas.Children.Add(originBorder);
        }
        else
        {
            RenderTranslatedLinesInPlace(contentCanvas, ocr, translation, settings, _dpiScale, isMoveMode);
        }

        _rootCanvas.Children.Add(contentCanvas);

        if (settings.ShowOverlayToolbar)
        {
            var toolbar = BuildOverlayToolbar(translation.TranslatedText, showingOriginalBitmap, isMoveMode);
            // A toolbar below the capture starts 4 DIPs under the content.
            double toolbarYDip = toolbarAbove ? 0 : captureH + 4;
            Canvas.SetLeft(toolbar, 0);
            Canvas.SetTop(toolbar, toolbarYDip);
            _rootCanvas.Children.Add(toolbar);
        }
    }

    /// <summary>
    /// Draws translated text over the capture. Line bounding boxes are physical pixels relative to
    /// the capture's top-left, which is why they are clipped to (0, 0, width, height) and divided
    /// by dpiScale. Lines that form one paragraph are drawn as a single wrapped block; otherwise
    /// each line gets its own box, limited by its neighbours.
    /// </summary>
    private void RenderTranslatedLinesInPlace(Canvas contentCanvas, OcrRecognitionResult ocr, TranslationResult translation, AppSettings settings, double dpiScale, bool isMoveMode)
    {
        string familyStr = string.IsNullOrWhiteSpace(settings.OverlayFontFamily) ? "Segoe UI" : settings.OverlayFontFamily;
        var fontFamily = new System.Windows.Media.FontFamily(familyStr);
        // Opacity is scaled to a byte and clamped to 65..255. For example, 0.1 gives 26, which
        // rises to 65; 1.2 gives 306, which drops to 255.
        byte userAlpha = (byte)Math.Max(65, Math.Min(255, Math.Round(settings.OverlayOpacity * 255)));
        bool joinAsParagraph = ShouldRenderAsUnifiedParagraph(ocr.Lines);

        // The single-block path needs at least two lines. A lone line always uses the per-line
        // loop.
        if (joinAsParagraph && ocr.Lines.Count > 1)
        {
            // Builds the union of all line boxes.
            int minX = int.MaxValue;
            int minY = int.MaxValue;
            int maxX = int.MinValue;
            int maxY = int.MinValue;

            foreach (var line in ocr.Lines)
            {
                if (line.BoundingBox.Left < minX) minX = line.BoundingBox.Left;
                if (line.BoundingBox.Top < minY) minY = line.BoundingBox.Top;
                if (line.BoundingBox.Right > maxX) maxX = line.BoundingBox.Right;
                if (line.BoundingBox.Bottom > maxY) maxY = line.BoundingBox.Bottom;
            }

            // Each side of the union is at least 16 px, then the union grows by 4 px horizontally
            // and 3 px vertically. For example, (10,10)-(200,60) becomes x 6, y 7, 198x56.
            Rectangle blockRect = Rectangle.Inflate(
                new Rectangle(minX, minY, Math.Max(16, maxX - minX), Math.Max(16, maxY - minY)),
                4,
                3);
            // Clipped to the capture. A block fully outside it becomes empty, and the minimums
            // below still give it 36x20 DIPs.
            blockRect = Rectangle.Intersect(blockRect, new Rectangle(0, 0, ocr.CapturedScreenRect.Width, ocr.CapturedScreenRect.Height));

            double left = blockRect.Left / dpiScale;
            double top = blockRect.Top / dpiScale;
            double width = Math.Max(36, blockRect.Width / dpiScale);
            double height = Math.Max(20, blockRect.Height / dpiScale);

            var (bgBrush, fgBrush, borderBrush) = ResolveOverlayColors(ocr.OverallStyle, settings.OverlayBgMode, userAlpha, isMoveMode);
            // The first line's height stands in for the average line height when the font size is
            // fitted.
            double avgLineHeightDip = ocr.Lines[0].BoundingBox.Height / dpiScale;
            double fontSize = settings.AutoFitFontSize
                ? CalculateFittedBlockFontSize(translation.TranslatedText, fontFamily, width - 8, height - 4, avgLineHeightDip, dpiScale)
                : settings.FixedFontSize;

            var blockBorder = new Border
            {
                Width = width,
                MinHeight = height,
                Background = bgBrush,
                BorderBrush = borderBrush,
                BorderThickness = new Thickness(borderBrush == Brushes.Transparent ? 0 : 1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(4, 2, 4, 2),
                SnapsToDevicePixels = true
            };

            var textBlock = new TextBlock
            {
                Text = translation.TranslatedText,
                FontFamily = fontFamily,
                FontSize = fontSize,
                Foreground = fgBrush,
                TextWrapping = TextWrapping.Wrap,
                LineStackingStrategy = System.Windows.LineStackingStrategy.BlockLineHeight,
                LineHeight = Math.Max(fontSize * 1.18, Math.Min(fontSize * 1.42, height / Math.Max(1, ocr.Lines.Count)))
            };

            blockBorder.Child = textBlock;
            Canvas.SetLeft(blockBorder, left);
            Canvas.SetTop(blockBorder, top);
            contentCanvas.Children.Add(blockBorder);
            return;
        }

        for (int i = 0; i < ocr.Lines.Count; i++)
        {
            var line = ocr.Lines[i];
            // A line uses its own translation. If it has none, the first line shows the whole
            // translation and later lines are skipped.
            string text = !string.IsNullOrWhiteSpace(line.TranslatedText) ? line.TranslatedText! : (i == 0 ? translation.TranslatedText : string.Empty);

            if (string.IsNullOrWhiteSpace(text)) continue;

            // The line box grows by 3 px horizontally and 2 px vertically, then is clipped to the
            // capture.
            Rectangle paintRect = Rectangle.Inflate(line.BoundingBox, 3, 2);
            paintRect = Rectangle.Intersect(paintRect, new Rectangle(0, 0, ocr.CapturedScreenRect.Width, ocr.CapturedScreenRect.Height));

            double left = paintRect.Left / dpiScale;
            double top = paintRect.Top / dpiScale;
            double minWidth = Math.Max(24, paintRect.Width / dpiScale);
            double minHeight = Math.Max(16, paintRect.Height / dpiScale);
            // By default a box may grow to the capture's right and bottom edges. The neighbour
            // scan below can tighten those limits.
            double maxWidth = ocr.CapturedScreenRect.Width / dpiScale - left;
            double maxHeight = ocr.CapturedScreenRect.Height / dpiScale - top;

            // A line to the right that overlaps vertically by more than 4 px limits the width to 4
            // DIPs short of it. A line below, overlapping horizontally by more than 8 px, limits
            // the height to 1 DIP above it. A limit is accepted only if it shrinks the current one
            // and does not go below the minimum.
            for (int j = 0; j < ocr.Lines.Count; j++)
            {
                if (j == i) continue;
                var otherLineRect = ocr.Lines[j].BoundingBox;
                int overlapVertical = Math.Min(paintRect.Bottom, otherLineRect.Bottom) - Math.Max(paintRect.Top, otherLineRect.Top);
                if (overlapVertical > 4 && otherLineRect.Left > paintRect.Left)
                {
                    double dynamicMaxWidth = (otherLineRect.Left / dpiScale) - left - 4;
                    if (dynamicMaxWidth >= minWidth && dynamicMaxWidth < maxWidth)
                    {
                        maxWidth = dynamicMaxWidth;
                    }
                }

                int overlapHorizontal = Math.Min(paintRect.Right, otherLineRect.Right) - Math.Max(paintRect.Left, otherLineRect.Left);
                // A neighbour counts as "below" when its top is no more than 4 px above this box's
                // bottom. This tolerates small OCR box overlaps.
                if (overlapHorizontal > 8 && otherLineRect.Top >= paintRect.Bottom - 4)
                {
                    double dynamicMaxHeight = (otherLineRect.Top / dpiScale) - top - 1;
                    if (dynamicMaxHeight >= minHeight && dynamicMaxHeight < maxHeight)
                    {
                        maxHeight = dynamicMaxHeight;
                    }
                }
            }

            var (bgBrush, fgBrush, borderBrush) = ResolveOverlayColors(line.Style, settings.OverlayBgMode, userAlpha, isMoveMode);

            // The fitting width is capped at 1.35 times the line's own width. The final box below
            // can still widen to maxWidth when the chosen font needs it.
            double boxMaxWidth = Math.Max(minWidth, Math.Min(minWidth * 1.35, maxWidth));
            double targetFontSize = settings.AutoFitFontSize
                ? CalculateFittedLineFontSize(text, fontFamily, boxMaxWidth - 6, minHeight - 2, dpiScale)
                : settings.FixedFontSize;

            // The 8 DIPs added cover the 3 + 3 horizontal padding and up to 1 + 1 of border.
            double naturalTextW = MeasureSingleLineTextWidth(text, fontFamily, targetFontSize, dpiScale) + 8;
            double boxWidthDip = Math.Max(minWidth, Math.Min(naturalTextW, maxWidth));

            var paintBorder = new Border
            {
                MinWidth = minWidth,
                Width = boxWidthDip,
                MinHeight = minHeight,
                MaxHeight = Math.Max(minHeight + 6, maxHeight),
                Background = bgBrush,
                BorderBrush = borderBrush,
                BorderThickness = new Thickness(borderBrush == Brushes.Transparent ? 0 : 1),
                CornerRadius = new CornerRadius(2.5),
                Padding = new Thickness(3, 1, 3, 1),
                SnapsToDevicePixels = true
            };

            var textBlock = new TextBlock
            {
                Text = text,
                FontFamily = fontFamily,
                FontSize = targetFontSize,
                Foreground = fgBrush,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };

            paintBorder.Child = textBlock;
            Canvas.SetLeft(paintBorder, left);
            Canvas.SetTop(paintBorder, top);
            contentCanvas.Children.Add(paintBorder);
        }
    }

    /// <summary>
    /// Checks consecutive lines in list order. Each pair must overlap horizontally, start no more
    /// than 5 average heights apart, overlap vertically by no more than 35% of the average height,
    /// and leave a gap of at most 1.25 heights. For example, (0,0,200,20) then (2,24,180,20) gives
    /// average 20, gap 4, offset 2 and overlap 180, so the pair passes. Null or a single line gives
    /// false.
    /// </summary>
    private static bool ShouldRenderAsUnifiedParagraph(IReadOnlyList<RecognizedTextLine> lines)
    {
        if (lines == null || lines.Count <= 1) return false;

        for (int i = 1; i < lines.Count; i++)
        {
            var prev = lines[i - 1].BoundingBox;
            var curr = lines[i].BoundingBox;

            // Integer average of the two heights, with a floor of 12 px so that tiny boxes do not
            // make the limits too strict.
            int avgHeight = Math.Max(12, (prev.Height + curr.Height) / 2);
            int verticalGap = curr.Top - prev.Bottom;

            if (verticalGap < -avgHeight * 0.35)
            {
                return false;
            }

            int xDiff = Math.Abs(curr.Left - prev.Left);
            int horizontalOverlap = Math.Min(prev.Right, curr.Right) - Math.Max(prev.Left, curr.Left);

            if (verticalGap > avgHeight * 1.25 || xDiff > avgHeight * 5 || horizontalOverlap <= 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Picks background, text and border brushes for a box. In move mode every mode except
    /// Auto-sample colouring uses the move-mode border. Only the DarkTranslucent and
    /// LightTranslucent modes and the sampled colours use userAlpha; SolidDark is always opaque.
    /// Callers compare the border against the shared Brushes.Transparent instance to choose
    /// thickness 0, so returning that exact instance means no border.
    /// </summary>
    private static (Brush Background, Brush Foreground, Brush Border) ResolveOverlayColors(SampledRegionStyle sampled, OverlayBackgroundMode mode, byte userAlpha, bool isMoveMode)
    {
        Brush activeBorderBrush = isMoveMode ? new SolidColorBrush(Color.FromRgb(59, 130, 246)) : Brushes.Transparent;

        switch (mode)
        {
            case OverlayBackgroundMode.DarkTranslucent:
                return (
                    new SolidColorBrush(Color.FromArgb(userAlpha, 18, 22, 30)),
                    new SolidColorBrush(Color.FromRgb(241, 245, 249)),
                    activeBorderBrush == Brushes.Transparent ? new SolidColorBrush(Color.FromArgb(90, 51, 65, 85)) : activeBorderBrush
                );
            case OverlayBackgroundMode.LightTranslucent:
                return (
                    new SolidColorBrush(Color.FromArgb(userAlpha, 248, 250, 252)),
                    new SolidColorBrush(Color.FromRgb(15, 23, 42)),
                    activeBorderBrush == Brushes.Transparent ? new SolidColorBrush(Color.FromArgb(110, 203, 213, 225)) : activeBorderBrush
                );
            case OverlayBackgroundMode.SolidDark:
                return (
                    new SolidColorBrush(Color.FromRgb(17, 20, 27)),
                    new SolidColorBrush(Color.FromRgb(241, 245, 249)),
                    activeBorderBrush
                );
            default:
                // Colours come from the sampled region style. On a complex background with no
                // move-mode border, a faint border in the background colour (alpha 85) is added.
                var (bg, fg) = OverlayService.ComputeAutoSampleColors(sampled, userAlpha);
                var sampleBorderBrush = activeBorderBrush;
                if (sampleBorderBrush == Brushes.Transparent && sampled != null && sampled.IsComplexBackground)
                {
                    sampleBorderBrush = new SolidColorBrush(Color.FromArgb(85, bg.R, bg.G, bg.B));
                }
                return (new SolidColorBrush(bg), new SolidColorBrush(fg), sampleBorderBrush);
        }
    }

    /// <summary>
    /// Steps down from the start size in 0.5 steps and returns the first size whose single-line
    /// width fits within 104% of the target width, or 24 DIPs if that is larger. The start size is
    /// 72% of the target height, clamped to 9.5–25. For example, height 20 gives 14.4, 13.9, and so
    /// on. If nothing fits, the result is 8.5.
    /// </summary>
    private static double CalculateFittedLineFontSize(string text, System.Windows.Media.FontFamily fontFamily, double targetWidthDip, double targetHeightDip, double dpiScale)
    {
        double maxFontSize = Math.Max(9.5, Math.Min(25, targetHeightDip * 0.72));
        double minFontSize = 8.5;
        double step = 0.5;

        for (double size = maxFontSize; size >= minFontSize; size -= step)
        {
            double measuredWidth = MeasureSingleLineTextWidth(text, fontFamily, size, dpiScale);
            if (measuredWidth <= Math.Max(24, targetWidthDip * 1.04))
            {
                return size;
            }
        }

        return minFontSize;
    }

    /// <summary>
    /// Like the line fitter, but it wraps the text at the box width (at least 40 DIPs) and accepts
    /// the first height up to 112% of the box. The start size is 74% of the line height, clamped to
    /// 10.5–24; for example, 20 gives 14.8. If nothing fits, the result is 9.5.
    /// </summary>
    private static double CalculateFittedBlockFontSize(string text, System.Windows.Media.FontFamily fontFamily, double boxWidthDip, double boxHeightDip, double avgLineHeightDip, double dpiScale)
    {
        double maxFontSize = Math.Max(10.5, Math.Min(24, avgLineHeightDip * 0.74));
        double minFontSize = 9.5;
        double step = 0.5;
        var typeface = new System.Windows.Media.Typeface(fontFamily, System.Windows.FontStyles.Normal, System.Windows.FontWeights.Normal, System.Windows.FontStretches.Normal);

        for (double size = maxFontSize; size >= minFontSize; size -= step)
        {
            var ft = new System.Windows.Media.FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture, System.Windows.FlowDirection.LeftToRight, typeface, size, System.Windows.Media.Brushes.White, dpiScale)
            {
                MaxTextWidth = Math.Max(40, boxWidthDip)
            };
            if (ft.Height <= boxHeightDip * 1.12)
            {
                return size;
            }
        }

        return minFontSize;
    }

    /// <summary>
    /// Width of the text laid out on one line at normal style and weight. It uses dpiScale as
    /// pixels-per-DIP and includes trailing spaces. A null string is measured as empty.
    /// </summary>
    private static double MeasureSingleLineTextWidth(string text, System.Windows.Media.FontFamily fontFamily, double fontSize, double dpiScale)
    {
        var typeface = new System.Windows.Media.Typeface(fontFamily, System.Windows.FontStyles.Normal, System.Windows.FontWeights.Normal, System.Windows.FontStretches.Normal);
        var ft = new System.Windows.Media.FormattedText(text ?? string.Empty, System.Globalization.CultureInfo.CurrentUICulture, System.Windows.FlowDirection.LeftToRight, typeface, fontSize, System.Windows.Media.Brushes.White, dpiScale);
        return ft.WidthIncludingTrailingWhitespace;
    }

    /// <summary>
    /// Builds a new toolbar on every render, so state such as the copy confirmation label resets
    /// each time. The toggle's label, icon and highlight follow showingOriginal.
    /// </summary>
    private Border BuildOverlayToolbar(string translatedText, bool showingOriginal, bool isMoveMode)
    {
        var toolbarBg = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(242, 17, 20, 27)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(42, 49, 64)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(4, 3, 4, 3),
            SnapsToDevicePixels = true
        };

        var stackPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

        var btnToggle = CreateToolbarPillButton(
            showingOriginal ? "Перевод" : "Оригинал",
            showingOriginal ? VectorIcons.EyeShow : VectorIcons.EyeHide,
            showingOriginal,
            () => _onToggleOriginal?.Invoke());
        stackPanel.Children.Add(btnToggle);

        var btnRetry = CreateToolbarPillButton("Повторить",
            VectorIcons.Refresh,
            false, () => _onRepeat?.Invoke());
        stackPanel.Children.Add(btnRetry);

        var btnRegion = CreateToolbarPillButton("Область",
            VectorIcons.RegionSelect,
            false, () => _onNewRegion?.Invoke());
        stackPanel.Children.Add(btnRegion);

        // The label is created here so that the copy handler can change its text after a
        // successful copy.
        var copyLabel = new TextBlock
        {
            Text = "Копировать",
            Foreground = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center
        };
        var btnCopy = CreateToolbarPillButtonWithRef(copyLabel,
            VectorIcons.Copy,
            () =>
            {
                // An empty translation copies nothing. A clipboard exception is caught, which
                // leaves the label unchanged.
                try
                {
                    if (!string.IsNullOrEmpty(translatedText))
                    {
                        System.Windows.Clipboard.SetText(translatedText);
                        copyLabel.Text = "Скопировано";
                    }
                }
                catch { }
            });
        stackPanel.Children.Add(btnCopy);

        var btnToolbarToggle = CreateToolbarPillButton("Без панели",
            VectorIcons.EyeHide,
            false, () => _onDisableToolbar?.Invoke());
        stackPanel.Children.Add(btnToolbarToggle);

        // The move button is highlighted and its tooltip changes while move mode is on.
        var btnMove = CreateToolbarIconButton(
            VectorIcons.MoveDrag,
            isMoveMode ? "Зафиксировать положение" : "Переместить overlay",
            () => _onToggleMove?.Invoke(),
            isMoveMode);
        stackPanel.Children.Add(btnMove);

        var btnClose = CreateToolbarIconButton(VectorIcons.Close, "Скрыть / Закрыть (Esc)", () => _onClose?.Invoke());
        stackPanel.Children.Add(btnClose);

        toolbarBg.Child = stackPanel;
        return toolbarBg;
    }

    /// <summary>
    /// Builds the label with the active or normal text colour and hands it to the shared pill
    /// builder.
    /// </summary>
    private static Border CreateToolbarPillButton(string text, string iconData, bool active, Action onClick)
    {
        var labelBlock = new TextBlock
        {
            Text = text,
            Foreground = new SolidColorBrush(active ? Color.FromRgb(255, 255, 255) : Color.FromRgb(226, 232, 240)),
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center
        };
        return CreateToolbarPillButtonWithRef(labelBlock, iconData, onClick, active);
    }

    /// <summary>
    /// Pill button with icon and label. The caller owns the label and may change it later. The
    /// hover colour applies only to inactive buttons. The click runs on mouse down, which is marked
    /// handled so it does not reach the window's own drag or hide handler; the release is also
    /// marked handled.
    /// </summary>
    private static Border CreateToolbarPillButtonWithRef(TextBlock labelBlock, string iconData, Action onClick, bool active = false)
    {
        var border = new Border
        {
            Background = active ? new SolidColorBrush(Color.FromRgb(59, 130, 246)) : Brushes.Transparent,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(7, 3, 7, 3),
            Margin = new Thickness(1, 0, 1, 0),
            Cursor = System.Windows.Input.Cursors.Hand
        };

        var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var icon = UI.VectorIcons.CreateColoredIcon(iconData, 12.5, new SolidColorBrush(Color.FromRgb(226, 232, 240)), 1.75);
        icon.Margin = new Thickness(0, 0, 5, 0);
        sp.Children.Add(icon);
        sp.Children.Add(labelBlock);
        border.Child = sp;

        border.MouseEnter += (s, e) => { if (!active) border.Background = new SolidColorBrush(Color.FromRgb(34, 41, 54)); };
        border.MouseLeave += (s, e) => { if (!active) border.Background = Brushes.Transparent; };
        border.MouseLeftButtonDown += (s, e) => { e.Handled = true; onClick?.Invoke(); };
        border.MouseLeftButtonUp += (s, e) => { e.Handled = true; };

        return border;
    }

    /// <summary>
    /// Fixed 24x24 DIP icon button with a tooltip. It uses the same hover, active and click
    /// handling as the pill buttons.
    /// </summary>
    private static Border CreateToolbarIconButton(string iconData, string tooltip, Action onClick, bool active = false)
    {
        var border = new Border
        {
            Width = 24,
            Height = 24,
            CornerRadius = new CornerRadius(4),
            Background = active ? new SolidColorBrush(Color.FromRgb(59, 130, 246)) : Brushes.Transparent,
            Margin = new Thickness(2, 0, 1, 0),
            ToolTip = tooltip,
            Cursor = System.Windows.Input.Cursors.Hand
        };

        var icon = UI.VectorIcons.CreateColoredIcon(iconData, 12.5, new SolidColorBrush(Color.FromRgb(226, 232, 240)), 1.75);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;
        border.Child = icon;

        border.MouseEnter += (s, e) => { if (!active) border.Background = new SolidColorBrush(Color.FromRgb(34, 41, 54)); };
        border.MouseLeave += (s, e) => { if (!active) border.Background = Brushes.Transparent; };
        border.MouseLeftButtonDown += (s, e) => { e.Handled = true; onClick?.Invoke(); };
        border.MouseLeftButtonUp += (s, e) => { e.Handled = true; };

        return border;
    }

    /// <summary>
    /// In move mode, a press saves the physical cursor and window bounds and captures the mouse, so
    /// moves outside the window still arrive. If the cursor position cannot be read, no drag
    /// starts. Outside move mode, the press closes the overlay when that setting is on.
    /// </summary>
    private void OnWindowMouseDown(object? sender, MouseButtonEventArgs e)
    {
        if (_currentIsMoveMode)
        {
            if (!NativeMethods.GetCursorPos(out _dragStartCursor))
            {
                return;
            }
            _dragStartWindowRect = _currentPhysicalWindowRect;
            _isDraggingWindow = true;
            this.CaptureMouse();
            return;
        }

        if (_hideOnLeftClick)
        {
            _onClose?.Invoke();
        }
    }

    /// <summary>
    /// Moves the window by the cursor delta since the press, applied to the saved bounds. For
    /// example, a cursor moving from (500,300) to (530,290) shifts a window at (100,200) to
    /// (130,190).
    /// </summary>
    private void OnWindowMouseMove(object? sender, MouseEventArgs e)
    {
        if (!_isDraggingWindow) return;
        if (!NativeMethods.GetCursorPos(out var current)) return;

        int dx = current.X - _dragStartCursor.X;
        int dy = current.Y - _dragStartCursor.Y;

        // The toolbar's hit-test rectangle moves by the same step as the window.
        _currentToolbarPhysicalRect.Offset(_dragStartWindowRect.Left + dx - _currentPhysicalWindowRect.Left, _dragStartWindowRect.Top + dy - _currentPhysicalWindowRect.Top);
        _currentPhysicalWindowRect = new Rectangle(
            _dragStartWindowRect.Left + dx,
            _dragStartWindowRect.Top + dy,
            _dragStartWindowRect.Width,
            _dragStartWindowRect.Height);

        ApplyPhysicalPosition();
    }

    /// <summary>
    /// Ends the drag and releases the mouse. The window stays where the last move put it.
    /// </summary>
    private void OnWindowMouseUp(object? sender, MouseButtonEventArgs e)
    {
        if (_isDraggingWindow)
        {
            _isDraggingWindow = false;
            this.ReleaseMouseCapture();
        }
    }

    /// <summary>
    /// Copies the bitmap through a PNG memory stream. OnLoad reads the stream fully during EndInit,
    /// so the stream can be disposed when the method returns. Freeze makes the image read-only and
    /// independent of the source bitmap.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapImage ConvertBitmapToImageSource(System.Drawing.Bitmap bitmap)
    {
        using var ms = new System.IO.MemoryStream();
        bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        ms.Position = 0;
        var image = new System.Windows.Media.Imaging.BitmapImage();
        image.BeginInit();
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        image.StreamSource = ms;
        image.EndInit();
        image.Freeze();
        return image;
    }
}
