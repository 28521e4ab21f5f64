/*
 * Turns hotkey and overlay events into translation runs: text under the cursor, a region chosen in
 * a modal selector, or a repeat of the last area. Each run cancels the previous one through the
 * shared _activeCts, runs capture and OCR on the thread pool with callbacks that hide and restore
 * the overlay, shows a loading state, then translates. On success it may copy the text to the
 * clipboard, adds a session history entry, and shows the result. _isSelectingRegion, IsBusy and
 * overlay visibility together decide whether the Escape hook is on, so UpdateEscapeHookState is
 * called after each change to them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using ScreenTranslator.Models;
using ScreenTranslator.UI;
using ScreenTranslator.Win32;

namespace ScreenTranslator.Services
{
    /// <summary>
    /// Координатор всего процесса перевода:
    /// Обрабатывает горячие клавиши, управляет отменами, выполняет конвейер:
    /// Pre-overlay Cleanup -> Screen Capture -> OCR -> Show Loading -> Translate -> Display Result.
    /// </summary>
    public sealed class TranslationCoordinator : IDisposable
    {
        private readonly LoggingService _logger;
        private readonly SettingsService _settings;
        private readonly TranslationCache _cache;
        private readonly ScreenCaptureService _capture;
        private readonly TextRecognitionService _ocr;
        private readonly TranslationService _translator;
        private readonly OverlayService _overlay;
        private readonly HotkeyService _hotkeys;

        // Управление асинхронными операциями
        private CancellationTokenSource? _activeCts;
        /// <summary>
        /// Set only while the modal selector is open, so Escape can cancel that selection.
        /// </summary>
        private RegionSelectorWindow? _activeSelector;

        /// <summary>
        /// Blocks a second selection and any cursor translation while the selector is open.
        /// </summary>
        private bool _isSelectingRegion = false;
        /// <summary>
        /// The last captured or selected area, reused by RepeatLastTranslationAsync when
        /// _hasLastRegion is set.
        /// </summary>
        private Rectangle _lastRegionRect = Rectangle.Empty;
        private bool _hasLastRegion = false;

        // Тайминги последней операции для обновления UI
        public long LastCaptureMs { get; private set; }
        public long LastOcrMs { get; private set; }
        public long LastTranslateMs { get; private set; }
        /// <summary>
        /// One of the three conditions that keep the Escape hook enabled.
        /// </summary>
        public bool IsBusy { get; private set; }
        public string LastStatusMessage { get; private set; } = "Готов к работе";

        /// <summary>
        /// Newest entry first, capped at 30 entries.
        /// </summary>
        private readonly List<TranslationHistoryEntry> _history = new List<TranslationHistoryEntry>();
        /// <summary>
        /// Exposes the same list the coordinator changes, not a snapshot.
        /// </summary>
        public IReadOnlyList<TranslationHistoryEntry> History => _history;

        // События для синхронизации состояния с элементами управления окон Settings/Tray
        public event Action? StateChanged;
        /// <summary>
        /// The bool is true for errors.
        /// </summary>
        public event Action<string, bool>? NotificationMessage; // (Message, IsError)

        public TranslationCoordinator(
            LoggingService logger,
            SettingsService settings,
            TranslationCache cache,
            ScreenCaptureService capture,
            TextRecognitionService ocr,
            TranslationService translator,
            OverlayService overlay,
            HotkeyService hotkeys)
        {
            _logger = logger;
            _settings = settings;
            _cache = cache;
            _capture = capture;
            _ocr = ocr;
            _translator = translator;
            _overlay = overlay;
            _hotkeys = hotkeys;

            // 1. Подключаемся к горячим клавишам
            _hotkeys.TranslateCursorRequested += () => _ = TranslateUnderCursorAsync();
            // Region selection runs directly in the handler because it shows a modal dialog; the
            // cursor and repeat handlers discard their tasks, and those methods catch their own
            // exceptions.
            _hotkeys.TranslateRegionRequested += () => StartRegionSelection();
            _hotkeys.ToggleOverlayRequested += () => _overlay.ToggleOverlayVisibility();
            _hotkeys.EscapePressed += OnEscapePressed;
            _hotkeys.LeftMouseButtonDown += (pt) => _overlay.HandleGlobalLeftMouseDown(pt);
            _hotkeys.HotkeyConflictDetected += (msg) => NotificationMessage?.Invoke(msg, true);

            // 2. Подключаемся к кнопкам оверлея
            _overlay.RepeatTranslationRequested += () => _ = RepeatLastTranslationAsync();
            _overlay.SelectNewRegionRequested += () => StartRegionSelection();
            // Showing or hiding the overlay can enable or disable the Escape hook.
            _overlay.OverlayVisibilityChanged += UpdateEscapeHookState;
            _overlay.ToolbarSettingChanged += () => StateChanged?.Invoke();
        }

        /// <summary>
        /// Локальная отмена / закрытие оверлеев при нажатии ESC
        /// </summary>
        private void OnEscapePressed()
        {
            // While the selector is open, Escape only cancels the selection. Otherwise it cancels
            // the running operation and closes the overlay, and one press may do both.
            if (_isSelectingRegion && _activeSelector != null)
            {
                try { _activeSelector.CancelSelection(); } catch { }
                return;
            }

            if (_activeCts != null)
            {
                try { _activeCts.Cancel(); } catch { }
            }

            if (_overlay.IsOverlayVisible)
            {
                _overlay.CloseOverlay();
            }
        }

        private void UpdateEscapeHookState()
        {
            // The global Escape hook stays on only while there is something for Escape to act on.
            bool shouldEnableEsc = _isSelectingRegion || _overlay.IsOverlayVisible || IsBusy;
            _hotkeys.SetEscapeHookEnabled(shouldEnableEsc);
            StateChanged?.Invoke();
        }

        /// <summary>
        /// Горячая клавиша 1: Перевести текст под курсором мыши
        /// </summary>
        public async Task TranslateUnderCursorAsync()
        {
            if (_isSelectingRegion) return;

            // If the cursor position cannot be read, the method returns before touching any state.
            if (!NativeMethods.GetCursorPos(out NativeMethods.POINT pt)) return;
            Point cursorPos = new Point(pt.X, pt.Y);

            // Cancels and disposes any previous run's token source. The token is read at once,
            // since a newer run may dispose this run's source before the method ends.
            CancellationTokenSource cts = ResetActiveOperation();
            CancellationToken token = cts.Token;
            IsBusy = true;
            LastStatusMessage = "Распознавание текста под курсором...";
            UpdateEscapeHookState();

            // Рассчитка зоны захвата вокруг курсора
            int capWidth = Math.Max(180, _settings.Current.CursorCaptureWidth);
            int capHeight = Math.Max(60, _settings.Current.CursorCaptureHeight);
            // This rectangle only places error overlays; the OCR call gets the cursor position
            // instead.
            Rectangle captureRect = ScreenCaptureService.ClampToVirtualScreen(new Rectangle(
                cursorPos.X - (capWidth / 2),
                cursorPos.Y - (capHeight / 2),
                capWidth,
                capHeight));

            // Capture and OCR run on the thread pool. The token is passed to Task.Run and to the
            // OCR call, and the two overlay callbacks are given to the OCR service.
            try
            {
                // Захват и распознавание
                OcrRecognitionResult ocrRes = await Task.Run(() => _ocr.CaptureAndRecognizeUnderCursorAsync(
                    cursorPos,
                    () => _overlay.PrepareForScreenCapture(),
                    () => _overlay.RestoreAfterScreenCapture(),
                    token), token);

                // Stored before the success check, so a repeat reuses this area even after a
                // failed OCR.
                _lastRegionRect = ocrRes.CapturedScreenRect;
                _hasLastRegion = true;

                LastCaptureMs = ocrRes.CaptureElapsedMs;
                LastOcrMs = ocrRes.OcrElapsedMs;

                // An OCR failure is shown as an overlay error and also raised as an error
                // notification.
                if (!ocrRes.Success)
                {
                    LastStatusMessage = ocrRes.ErrorMessage;
                    _overlay.ShowErrorState(captureRect, ocrRes.ErrorMessage, true);
                    NotificationMessage?.Invoke(ocrRes.ErrorMessage, true);
                    return;
                }

                // Оверлей загрузки
                _overlay.ShowLoadingState(ocrRes.CapturedScreenRect, "Перевод распознанного текста...");

                // Перевод
                await CompleteTranslationAndShowOverlayAsync(ocrRes, token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation only updates the status; the overlay is left as it is.
                LastStatusMessage = "Операция отменена";
                _logger?.Info("TranslationCoordinator", "Перевод под курсором отменён.");
            }
            catch (Exception ex)
            {
                LastStatusMessage = "Ошибка: " + ex.Message;
                _logger?.Error("TranslationCoordinator", "Сбой при переводе под курсором", ex);
                _overlay.ShowErrorState(captureRect, "Ошибка перевода: " + ex.Message, true);
            }
            finally
            {
                // Runs on every exit, including the early return after a failed OCR, so IsBusy
                // never stays set. A run replaced by a newer one leaves both to the newer run.
                if (_activeCts == null || _activeCts == cts)
                {
                    IsBusy = false;
                    UpdateEscapeHookState();
                }
            }
        }

        /// <summary>
        /// Горячая клавиша 2: Запустить интерактивное выделение области экрана
        /// </summary>
        public void StartRegionSelection()
        {
            if (_isSelectingRegion) return;

            // Starting a selection cancels any translation still running.
            CancelActiveOperation();
            _isSelectingRegion = true;

            // Временно скрываем компоненты перед открытием полноэкранного окна-селектора
            _overlay.PrepareForScreenCapture();
            // The hook has to be on before the dialog opens so Escape can reach CancelSelection.
            UpdateEscapeHookState();

            try
            {
                _activeSelector = new RegionSelectorWindow();
                
                // Открываем как модальное окно
                bool? result = _activeSelector.ShowDialog();
                // ShowDialog blocks until the selector closes, so the region is read only after
                // the user finishes or cancels.
                Rectangle? selectedPhysical = _activeSelector.SelectedPhysicalRegion;

                // Cleared before the translation starts, so Escape then cancels the translation
                // instead of a closed selector.
                _activeSelector = null;
                _isSelectingRegion = false;

                // The overlay is not restored here, because the region translation passes
                // RestoreAfterScreenCapture to OCR as a callback.
                if (result == true && selectedPhysical.HasValue)
                {
                    // Процесс перевода выделенной области
                    _ = TranslateRegionRectAsync(selectedPhysical.Value);
                }
                else
                {
                    // Cancelled or empty selection: restore what PrepareForScreenCapture hid and
                    // recompute the hook.
                    _overlay.RestoreAfterScreenCapture();
                    UpdateEscapeHookState();
                }
            }
            catch (Exception ex)
            {
                // The same cleanup as a cancelled selection, so the selection flag cannot stay
                // stuck.
                _isSelectingRegion = false;
                _activeSelector = null;
                _overlay.RestoreAfterScreenCapture();
                UpdateEscapeHookState();
                _logger?.Error("TranslationCoordinator", "Ошибка выделения области", ex);
            }
        }

        public async Task TranslateRegionRectAsync(Rectangle physicalRect)
        {
            // Uses the same cancel-then-replace step as the cursor path, so a newer run always
            // stops an older one.
            CancellationTokenSource cts = ResetActiveOperation();
            CancellationToken token = cts.Token;
            IsBusy = true;
            // Recorded before capture, so a repeat reuses this area even if OCR fails.
            _lastRegionRect = physicalRect;
            _hasLastRegion = true;

            LastStatusMessage = "Распознавание выделенной области...";
            UpdateEscapeHookState();

            try
            {
                // Выполняем захват и распознавание
                OcrRecognitionResult ocrRes = await Task.Run(() => _ocr.CaptureAndRecognizeRegionAsync(
                    physicalRect,
                    () => _overlay.PrepareForScreenCapture(),
                    () => _overlay.RestoreAfterScreenCapture(),
                    token), token);

                LastCaptureMs = ocrRes.CaptureElapsedMs;
                LastOcrMs = ocrRes.OcrElapsedMs;

                if (!ocrRes.Success)
                {
                    LastStatusMessage = ocrRes.ErrorMessage;
                    _overlay.ShowErrorState(physicalRect, ocrRes.ErrorMessage, true);
                    NotificationMessage?.Invoke(ocrRes.ErrorMessage, true);
                    return;
                }

                _overlay.ShowLoadingState(ocrRes.CapturedScreenRect, "Перевод распознанного текста...");

                // Переводим и выводим результат
                await CompleteTranslationAndShowOverlayAsync(ocrRes, token);
            }
            catch (OperationCanceledException)
            {
                // The status reports a cancelled translation; nothing is logged or shown.
                LastStatusMessage = "Перевод отменён";
            }
            catch (Exception ex)
            {
                LastStatusMessage = "Ошибка: " + ex.Message;
                _logger?.Error("TranslationCoordinator", "Сбой при переводе выделенной области", ex);
                _overlay.ShowErrorState(physicalRect, "Ошибка перевода: " + ex.Message, true);
            }
            finally
            {
                if (_activeCts == null || _activeCts == cts)
                {
                    IsBusy = false;
                    UpdateEscapeHookState();
                }
            }
        }

        /// <summary>
        /// Повторить перевод (либо для последней фиксированной области, либо под курсором)
        /// </summary>
        public async Task RepeatLastTranslationAsync()
        {
            // A stored area is reused only if it is wider and taller than 8 pixels; 8 by 100 falls
            // back to the cursor.
            if (_hasLastRegion && _lastRegionRect.Width > 8 && _lastRegionRect.Height > 8)
            {
                await TranslateRegionRectAsync(_lastRegionRect);
            }
            else
            {
                await TranslateUnderCursorAsync();
            }
        }

        /// <summary>
        /// Вспомогательный метод обработки перевода и отображения в оверлее
        /// </summary>
        private async Task CompleteTranslationAndShowOverlayAsync(OcrRecognitionResult ocrRes, CancellationToken ct)
        {
            TranslationResult transRes = await _translator.TranslateRecognitionAsync(ocrRes, ct);

            // Recorded before the success check, so failed runs also update the timing.
            LastTranslateMs = transRes.ElapsedMs;

            // A translation failure is reported the same way as an OCR failure, at the captured
            // area.
            if (!transRes.Success)
            {
                LastStatusMessage = transRes.ErrorMessage;
                _overlay.ShowErrorState(ocrRes.CapturedScreenRect, transRes.ErrorMessage, true);
                NotificationMessage?.Invoke(transRes.ErrorMessage, true);
                return;
            }

            // Копируем перевод в буфер обмена, если включено
            if (_settings.Current.AutoCopyTranslation && !string.IsNullOrWhiteSpace(transRes.TranslatedText))
            {
                // Clipboard errors are ignored, so a copy failure never hides the translation.
                try { System.Windows.Clipboard.SetText(transRes.TranslatedText); } catch { }
            }

            // Пишем историю (новые записи в начале)
            if (_settings.Current.SaveSessionHistory)
            {
                // At 30 entries the oldest, at the end, is removed first, so the count stays at
                // 30.
                if (_history.Count >= 30) _history.RemoveAt(_history.Count - 1);
                // The source language falls back to the OCR language when the translator reports
                // none.
                _history.Insert(0, new TranslationHistoryEntry
                {
                    Timestamp = DateTime.Now,
                    SourceLanguage = string.IsNullOrWhiteSpace(transRes.DetectedSourceLanguage) ? ocrRes.LanguageUsed : transRes.DetectedSourceLanguage,
                    TargetLanguage = transRes.TargetLanguage,
                    SourceText = ocrRes.FullText,
                    TranslatedText = transRes.TranslatedText,
                    Provider = transRes.Provider,
                    CaptureMs = ocrRes.CaptureElapsedMs,
                    OcrMs = ocrRes.OcrElapsedMs,
                    TranslateMs = transRes.ElapsedMs,
                    FromCache = transRes.FromCache
                });
            }

            // A cached result reports only OCR time; otherwise the total is shown, e.g. 120 + 340
            // + 560 gives 1020 ms.
            LastStatusMessage = transRes.FromCache
                ? $"Переведено (из кэша) — OCR: {ocrRes.OcrElapsedMs} мс"
                : $"Переведено за {ocrRes.CaptureElapsedMs + ocrRes.OcrElapsedMs + transRes.ElapsedMs} мс";

            _overlay.ShowTranslation(ocrRes, transRes);
            // Raised after the overlay is updated, so listeners see the new status, history and
            // timings.
            StateChanged?.Invoke();
        }

        /// <summary>
        /// Очистка истории перевода
        /// </summary>
        public void ClearHistory()
        {
            // Clears the history even when history saving is turned off.
            _history.Clear();
            StateChanged?.Invoke();
        }

        private CancellationTokenSource ResetActiveOperation()
        {
            CancelActiveOperation();
            // Stored as the active source so Escape and the next run can cancel it.
            _activeCts = new CancellationTokenSource();
            return _activeCts;
        }

        private void CancelActiveOperation()
        {
            if (_activeCts != null)
            {
                // Cancel and Dispose errors are ignored, and the field is cleared, so a second
                // call does nothing.
                try { _activeCts.Cancel(); } catch { }
                try { _activeCts.Dispose(); } catch { }
                _activeCts = null;
            }
        }

        public void Dispose()
        {
            // Cancels and releases only the active token source.
            CancelActiveOperation();
        }
    }
}
