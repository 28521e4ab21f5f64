/*
 * Shows a floating overlay window over a captured screen rectangle, with loading, error and
 * translation states. Each public method marshals its work onto the WPF dispatcher through
 * EnsureOnUiThread. Every show path creates or reuses one TranslationOverlayWindow through
 * EnsureOverlayWindow and then raises OverlayVisibilityChanged. The last OCR and translation
 * results are cached so the overlay can be re-rendered for style changes, the original view and
 * move mode. A single DispatcherTimer handles auto-hide, and callers around a screen capture
 * should pair PrepareForScreenCapture with RestoreAfterScreenCapture.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using ScreenTranslator.Models;
using ScreenTranslator.Win32;

namespace ScreenTranslator.Services
{
    public sealed class OverlayService : IDisposable
    {
        private readonly LoggingService _logger;
        private readonly SettingsService _settings;
        private TranslationOverlayWindow _overlayWindow;
        private DispatcherTimer _autoHideTimer;
        private Rectangle _lastTargetPhysicalRect;
        /// <summary>
        /// Together with _lastTranslationResult, this is set only by ShowTranslation and is never
        /// cleared, so loading, error and close states keep the previous pair for later re-renders.
        /// </summary>
        private OcrRecognitionResult _lastOcrResult;
        private TranslationResult _lastTranslationResult;
        private bool _showingOriginalBitmap;
        private bool _isMoveMode = false;
        /// <summary>
        /// Written through the out parameter of UpdateExcludeFromCapture; PrepareForScreenCapture
        /// reads it to decide whether it must blank the window itself.
        /// </summary>
        private bool _affinityApplied;

        /// <summary>
        /// Tracked separately from the window's Visibility, so IsOverlayVisible needs both to be
        /// true.
        /// </summary>
        private bool _isTranslationVisible = true;
        /// <summary>
        /// Set while the window shows a loading or error status instead of the last translation.
        /// </summary>
        private bool _isStatusShown;
        /// <summary>
        /// Set only by ShowTranslation; the left-click handler compares against it to ignore clicks
        /// that arrive right after a translation appears.
        /// </summary>
        private DateTime _lastShownUtc = DateTime.MinValue;


        public event Action RepeatTranslationRequested;
        public event Action SelectNewRegionRequested;
        public event Action OverlayVisibilityChanged;
        public event Action ToolbarSettingChanged;

        public bool HasActiveOverlay => _overlayWindow != null && _overlayWindow.IsLoaded;
        public bool IsOverlayVisible => HasActiveOverlay && _overlayWindow.Visibility == System.Windows.Visibility.Visible && _isTranslationVisible;
        public Rectangle LastTargetPhysicalRect => _lastTargetPhysicalRect;

        public OverlayService(LoggingService logger, SettingsService settings)
        {
            _logger = logger;
            _settings = settings;
        }

                /// <summary>
                /// The cheap checks run on the calling thread, and the visibility check is repeated
                /// inside the dispatcher call because the overlay may close in between.
                /// </summary>
                public void HandleGlobalLeftMouseDown(NativeMethods.POINT pt)
        {
            if (!_settings.Current.HideOverlayOnLeftClick)
            {
                return;
            }

            if (!IsOverlayVisible)
            {
                return;
            }

            // Не закрываем overlay по клику, если он только что показан.
            if ((DateTime.UtcNow - _lastShownUtc).TotalMilliseconds < 240)
            {
                return;
            }

            // Clicks on the toolbar never close the overlay, and in move mode neither do clicks
            // inside the window; any other click hides it through CloseOverlay.
            EnsureOnUiThread(() =>
            {
                if (!IsOverlayVisible || _overlayWindow == null)
                {
                    return;
                }

                if (_overlayWindow.IsPhysicalPointOnToolbar(pt.X, pt.Y))
                {
                    return;
                }

                if (_isMoveMode && _overlayWindow.IsPhysicalPointInsideWindow(pt.X, pt.Y))
                {
                    return;
                }

                CloseOverlay();
            });
        }

        // Расчет эффективных цветов на основе сэмплов + ручная прозрачность пользователя
        public static (System.Windows.Media.Color BackgroundColor, System.Windows.Media.Color ForegroundColor) ComputeAutoSampleColors(SampledRegionStyle sampled, byte userAlpha)
        {
            // With no sample, userAlpha is used as given, without the clamping applied below.
            if (sampled == null)
            {
                // Фоллбэк на стандартный профессиональный цветовой стиль
                return (System.Windows.Media.Color.FromArgb(userAlpha, 24, 28, 36), System.Windows.Media.Color.FromRgb(245, 248, 255));
            }

            byte bgR = sampled.BackgroundColor.R;
            byte bgG = sampled.BackgroundColor.G;
            byte bgB = sampled.BackgroundColor.B;

            // Если основной цвет фона критически близок к среднему серому (115–165 Luminance), 
            // затемняем его на ~22%, чтобы обеспечить максимальный контраст для белого или черного текста.
            double bgLum = (0.2126 * bgR) + (0.7152 * bgG) + (0.0722 * bgB);
            // After darkening, the luminance is at most 0.78 × 165 ≈ 128.7, which is below 145, so
            // a darkened background always gets the light text colour.
            if (sampled.IsComplexBackground && bgLum >= 115.0 && bgLum <= 165.0)
            {
                bgR = (byte)(bgR * 0.78); // Затемняем на ~22%
                bgG = (byte)(bgG * 0.78);
                bgB = (byte)(bgB * 0.78);
                bgLum = (0.2126 * bgR) + (0.7152 * bgG) + (0.0722 * bgB);
            }

            if (sampled.IsComplexBackground)
            {
                // Для сложных фонов жестко фиксируем строгую четкость контраста:
                // 1. Непрозрачность TextPanel: userAlpha * 0.90 жестко зафиксирован в диапазоне [185-238]
                byte textPanelAlpha = (byte)Math.Max(185, Math.Min(238, (int)Math.Round(userAlpha * 0.90)));
                
                // 2. TextColor берем из строгого порога яркости (<145 светлый текст/ >=145 темный).
                System.Windows.Media.Color textColor = bgLum < 145.0
                    ? System.Windows.Media.Color.FromRgb(245, 248, 255) // Светлый текст
                    : System.Windows.Media.Color.FromRgb(15, 23, 42);   // Темный текст
                
                return (System.Windows.Media.Color.FromArgb(textPanelAlpha, bgR, bgG, bgB), textColor);
            }
            else
            {
                // Для однородных простых фонов:
                // 1. Непрозрачность TextPanel: userAlpha * 0.96, жестко привязанный к диапазону [205-246]
                byte textPanelAlpha = (byte)Math.Max(205, Math.Min(246, (int)Math.Round(userAlpha * 0.96)));
                
                // 2. TextColor берем из sampled.ForegroundColor.
                return (System.Windows.Media.Color.FromArgb(textPanelAlpha, bgR, bgG, bgB), 
                        System.Windows.Media.Color.FromRgb(sampled.ForegroundColor.R, sampled.ForegroundColor.G, sampled.ForegroundColor.B));
            }
        }
        public void ShowLoadingState(Rectangle targetPhysicalRect, string statusMessage = "Распознавание и перевод...")
        {
            // Unlike ShowTranslation, this neither starts auto-hide nor updates _lastShownUtc, so
            // the status stays until replaced or closed.
            EnsureOnUiThread(() =>
            {
                StopAutoHideTimer();
                _lastTargetPhysicalRect = targetPhysicalRect;
                EnsureOverlayWindow();
                _overlayWindow.RenderStatusState(targetPhysicalRect, statusMessage, false, false);
                _isStatusShown = true;
                _isTranslationVisible = true;
                OverlayVisibilityChanged?.Invoke();
            });
        }

        /// <summary>
        /// When allowRetry is false, the error is rendered through the same status path with that
        /// flag passed on.
        /// </summary>
        public void ShowErrorState(Rectangle targetPhysicalRect, string errorMessage, bool allowRetry = true)
        {
            EnsureOnUiThread(() =>
            {
                StopAutoHideTimer();
                _lastTargetPhysicalRect = targetPhysicalRect;
                EnsureOverlayWindow();
                _overlayWindow.RenderStatusState(targetPhysicalRect, errorMessage, true, allowRetry);
                _isStatusShown = true;
                _isTranslationVisible = true;
                OverlayVisibilityChanged?.Invoke();
            });
        }

        public void ShowTranslation(OcrRecognitionResult ocr, TranslationResult translation)
        {
            // Returns silently on null input and leaves the current overlay as it is.
            if (ocr == null || translation == null) return;

            EnsureOnUiThread(() =>
            {
                StopAutoHideTimer();
                _lastOcrResult = ocr;
                _lastTranslationResult = translation;
                _lastTargetPhysicalRect = ocr.CapturedScreenRect;
                _isTranslationVisible = true;
                // Each new translation starts in the translated view, but _isMoveMode carries over
                // from before.
                _showingOriginalBitmap = false;

                EnsureOverlayWindow();
                _lastShownUtc = DateTime.UtcNow;
                _overlayWindow.RenderTranslation(ocr, translation, _settings.Current, _showingOriginalBitmap, _isMoveMode);
                _isStatusShown = false;

                // A value of zero or less disables auto-hide, and StartAutoHideTimer raises any
                // positive value below 2 to 2 seconds.
                if (_settings.Current.AutoHideOverlaySeconds > 0)
                {
                    StartAutoHideTimer(_settings.Current.AutoHideOverlaySeconds);
                }

                OverlayVisibilityChanged?.Invoke();
            });
        }

        public void RefreshCurrentOverlayStyle()
        {
            EnsureOnUiThread(() =>
            {
                // Does nothing until a translation has been shown in a loaded window; the
                // capture-exclusion setting is reapplied before re-rendering, so setting changes
                // take effect here. A loading or error status is not drawn over.
                if (HasActiveOverlay && _lastOcrResult != null && _lastTranslationResult != null)
                {
                    _overlayWindow.UpdateExcludeFromCapture(_settings.Current.ExcludeOverlayFromCapture, out _affinityApplied);
                    if (!_isStatusShown) _overlayWindow.RenderTranslation(_lastOcrResult, _lastTranslationResult, _settings.Current, _showingOriginalBitmap, _isMoveMode);
                }
            });
        }

        public void ToggleOverlayVisibility()
        {
            EnsureOnUiThread(() =>
            {
                // If the window is gone, the cached results are shown again as a fresh
                // translation, which also restarts auto-hide; with nothing cached, the call does
                // nothing.
                if (!HasActiveOverlay)
                {
                    if (_lastOcrResult != null && _lastTranslationResult != null)
                    {
                        ShowTranslation(_lastOcrResult, _lastTranslationResult);
                    }
                    return;
                }

                if (_overlayWindow.Visibility == System.Windows.Visibility.Visible)
                {
                    // Hiding here does not stop the auto-hide timer, and showing again does not
                    // restart it.
                    _overlayWindow.Hide();
                    _isTranslationVisible = false;
                    _logger?.Info("OverlayService", "Overlay скрыт пользователем.");
                }
                else
                {
                    _overlayWindow.Show();
                    _overlayWindow.ApplyPhysicalPosition();
                    _isTranslationVisible = true;
                    _logger?.Info("OverlayService", "Overlay повторно показан.");
                }
                OverlayVisibilityChanged?.Invoke();
            });
        }

        public void ToggleOriginalView()
        {
            EnsureOnUiThread(() =>
            {
                if (!HasActiveOverlay || _lastOcrResult == null || _lastTranslationResult == null) return;
                // Both views are rendered from the cached results, with no new OCR or translation.
                _showingOriginalBitmap = !_showingOriginalBitmap;
                _overlayWindow.RenderTranslation(_lastOcrResult, _lastTranslationResult, _settings.Current, _showingOriginalBitmap, _isMoveMode);
            });
        }

        public void ToggleMoveMode()
        {
            EnsureOnUiThread(() =>
            {
                if (!HasActiveOverlay || _lastOcrResult == null || _lastTranslationResult == null) return;
                _isMoveMode = !_isMoveMode;
                _overlayWindow.RenderTranslation(_lastOcrResult, _lastTranslationResult, _settings.Current, _showingOriginalBitmap, _isMoveMode);
            });
        }

        /// <summary>
        /// Hides the window but keeps it, so EnsureOverlayWindow can show it again without
        /// rebuilding it.
        /// </summary>
        public void CloseOverlay()
        {
            EnsureOnUiThread(() =>
            {
                StopAutoHideTimer();
                if (_overlayWindow != null)
                {
                    _overlayWindow.Hide();
                    _isTranslationVisible = false;
                    OverlayVisibilityChanged?.Invoke();
                }
            });
        }


        public void PrepareForScreenCapture()
        {
            EnsureOnUiThread(() =>
            {
                // When the window is hidden, nothing is changed.
                if (_overlayWindow != null && _overlayWindow.Visibility == System.Windows.Visibility.Visible)
                {
                    // Если оверлей НЕ исключен из захвата или исключение не применилось,
                    // полностью скрываем его окно (Opacity = 0) перед захватом экрана.
                    if (!_settings.Current.ExcludeOverlayFromCapture || !_affinityApplied)
                    {
                        // Opacity stays at 0 until RestoreAfterScreenCapture runs.
                        _overlayWindow.Opacity = 0.0;
                    }
                }
            });
        }

        public void RestoreAfterScreenCapture()
        {
            EnsureOnUiThread(() =>
            {
                if (_overlayWindow != null)
                {
                    // Sets Opacity to 1 even if Prepare left it unchanged or the window was hidden
                    // in between, so a later show never reuses an invisible window.
                    _overlayWindow.Opacity = 1.0;
                }
            });
        }

        public void DisableOverlayToolbar()
        {
            EnsureOnUiThread(() =>
            {
                // The toolbar setting is saved before re-rendering, so the overlay redraws without
                // it, and listeners are told only afterwards.
                _settings.Current.ShowOverlayToolbar = false;
                _settings.Save();
                RefreshCurrentOverlayStyle();
                ToolbarSettingChanged?.Invoke();
            });
        }

        private void EnsureOverlayWindow()
        {
            // A new window is built when none exists or the old one is no longer loaded. Its
            // toolbar callbacks point back to this service's methods and events.
            if (_overlayWindow == null || !_overlayWindow.IsLoaded)
            {
                _overlayWindow = new TranslationOverlayWindow(
                    ToggleOriginalView,
                    () => RepeatTranslationRequested?.Invoke(),
                    () => SelectNewRegionRequested?.Invoke(),
                    ToggleMoveMode,
                    DisableOverlayToolbar,
                    CloseOverlay
                );
                _overlayWindow.Show();
                // Capture exclusion is applied only when the window is created; later setting
                // changes reach the window through RefreshCurrentOverlayStyle.
                _overlayWindow.UpdateExcludeFromCapture(_settings.Current.ExcludeOverlayFromCapture, out _affinityApplied);
            }
            else
            {
                if (_overlayWindow.Visibility != System.Windows.Visibility.Visible)
                {
                    _overlayWindow.Show();
                }
            }
        }

        private void StartAutoHideTimer(int seconds)
        {
            // Any running timer is dropped first, so at most one auto-hide timer exists.
            StopAutoHideTimer();
            _autoHideTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(Math.Max(2, seconds))
            };
            // The timer fires only once, because it stops and clears itself before closing the
            // overlay.
            _autoHideTimer.Tick += (s, e) =>
            {
                StopAutoHideTimer();
                CloseOverlay();
            };
            _autoHideTimer.Start();
        }

        private void StopAutoHideTimer()
        {
            if (_autoHideTimer != null)
            {
                _autoHideTimer.Stop();
                _autoHideTimer = null;
            }
        }

        private static void EnsureOnUiThread(Action action)
        {
            var app = System.Windows.Application.Current;
            // With no Application, the action runs on the caller's thread. Dispatcher.Invoke is
            // synchronous, so the caller blocks until the action finishes and sees any exception
            // it throws.
            if (app == null || app.Dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                app.Dispatcher.Invoke(action);
            }
        }

        public void Dispose()
        {
            EnsureOnUiThread(() =>
            {
                StopAutoHideTimer();
                if (_overlayWindow != null)
                {
                    // Exceptions from Close are swallowed and the reference is cleared anyway, so
                    // a later show builds a new window.
                    try
                    {
                        _overlayWindow.Close();
                    }
                    catch
                    {
                    }
                    _overlayWindow = null;
                }
            });
        }
    }
}
