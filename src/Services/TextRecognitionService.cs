/*
 * Runs offline text recognition on screen captures with the Windows.Media.Ocr engines and returns
 * positioned, styled lines. The two capture methods grab the screen between caller-supplied before
 * and after callbacks, then pass the bitmap to RecognizeBitmapAsync. RecognizeBitmapAsync may
 * upscale the image, converts it to a SoftwareBitmap and runs one or more cached language engines.
 * It keeps the best-scoring result and converts its words into lines in capture-local and screen
 * coordinates. Lines on the same baseline are then merged, and cursor captures may be widened once
 * and filtered down to the lines around the pointer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using ScreenTranslator.Models;
using Point = System.Drawing.Point;

namespace ScreenTranslator.Services
{
    /// <summary>
    /// Сервис распознавания текста (OCR) в реальном времени.
    /// Использует системные WinRT-механизмы Windows.Media.Ocr для максимальной скорости оффлайн распознавания.
    /// </summary>
    public sealed class TextRecognitionService
    {
        /// <summary>
        /// The three services are supplied by the constructor and never replaced; the logger is
        /// always called with ?. so it may be null, while settings and capture are dereferenced
        /// directly.
        /// </summary>
        private readonly LoggingService _logger;
        private readonly SettingsService _settings;
        private readonly ScreenCaptureService _capture;

        // Кэш OCR движков для конкретных языков, чтобы избежать тормозов при инициализации под каждый курсор
        private readonly ConcurrentDictionary<string, OcrEngine> _engineCache = new ConcurrentDictionary<string, OcrEngine>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Only stores the dependencies; no engine is created here, since engines are built lazily
        /// by GetOrCreateEngine on first use of each language code.
        /// </summary>
        public TextRecognitionService(LoggingService logger, SettingsService settings, ScreenCaptureService capture)
        {
            _logger = logger;
            _settings = settings;
            _capture = capture;
        }

        /// <summary>
        /// Получает список доступных на компьютере языков для локального OCR.
        /// </summary>
        public IReadOnlyList<string> GetAvailableOcrLanguages()
        {
            try
            {
                // Lists the tags of every recognizer language installed on the machine, in the
                // order the system reports them.
                return OcrEngine.AvailableRecognizerLanguages.Select(l => l.LanguageTag).ToList();
            }
            catch (Exception ex)
            {
                _logger?.Error("TextRecognitionService", "Не удалось получить список языков Windows OCR", ex);
                // If the system query throws, this fixed two-tag list is returned instead, so
                // callers always get a non-empty list.
                return new[] { "en-US", "ru" };
            }
        }

        /// <summary>
        /// Захват и распознавание текста под курсором мыши.
        /// </summary>
        public async Task<OcrRecognitionResult> CaptureAndRecognizeUnderCursorAsync(Point cursorPhysicalPos, Action beforeCaptureAction, Action afterCaptureAction, CancellationToken ct)
        {
            // The configured size is raised to at least 180x60 pixels; for example, a cursor at
            // (1000, 500) with the minimum size gives the rectangle (910, 470, 180, 60) before
            // clamping to the virtual screen.
            int baseW = Math.Max(180, _settings.Current.CursorCaptureWidth);
            int baseH = Math.Max(60, _settings.Current.CursorCaptureHeight);
            Rectangle initialRect = ScreenCaptureService.ClampToVirtualScreen(new Rectangle(
                cursorPhysicalPos.X - (baseW / 2),
                cursorPhysicalPos.Y - (baseH / 2),
                baseW,
                baseH));

            // This stopwatch times only the screen grab; OCR time is recorded separately by
            // RecognizeBitmapAsync.
            var swCapture = System.Diagnostics.Stopwatch.StartNew();
            Bitmap bmp;
            try
            {
                // The before and after callbacks bracket every capture, and the finally block
                // guarantees the after callback runs even when the capture throws.
                beforeCaptureAction?.Invoke();
                bmp = _capture.CaptureScreenRect(initialRect);
            }
            finally
            {
                afterCaptureAction?.Invoke();
            }
            swCapture.Stop();

            // The language is resolved once and reused for the expanded attempt, so both
            // recognitions use the same engine choice.
            string preferredLang = ResolvePreferredOcrLanguage();
            OcrRecognitionResult result = await RecognizeBitmapAsync(bmp, initialRect, preferredLang, ct);
            // The elapsed time is read after RecognizeBitmapAsync has built the result, which
            // overwrites nothing else on it.
            result.CaptureElapsedMs = swCapture.ElapsedMilliseconds;

            // Если текст обрывается по границам захвата и включена автоматическая экспансия — расширяем область
            if (_settings.Current.AutoExpandCursorCapture && ShouldExpandCursorCapture(new Rectangle(0, 0, initialRect.Width, initialRect.Height), result.Lines))
            {
                // Expansion is considered when the lines touch the edges of the local bounds (0,
                // 0, width, height), or when nothing was recognized at all.
                if (ct.IsCancellationRequested) bmp?.Dispose();
                ct.ThrowIfCancellationRequested();
                // Расширение с жестким ограничением по разумным размерам тултипов/панелей (не более 920x280)
                int expandW = Math.Min(920, (int)(baseW * 1.75));
                // Both sides grow by 1.75 and are capped at 920x280; a 180x60 base becomes
                // 315x105, while a 600-pixel base width would give 1050 and is cut to 920.
                int expandH = Math.Min(280, (int)(baseH * 1.75));

                Rectangle expandedRect = ScreenCaptureService.ClampToVirtualScreen(new Rectangle(
                    cursorPhysicalPos.X - (expandW / 2),
                    cursorPhysicalPos.Y - (expandH / 2),
                    expandW,
                    expandH));

                // Clamping to the virtual screen can undo the growth near screen edges, so a
                // second capture happens only if the clamped rectangle is still larger in some
                // direction.
                if (expandedRect.Width > initialRect.Width || expandedRect.Height > initialRect.Height)
                {
                    var swExpCapture = System.Diagnostics.Stopwatch.StartNew();
                    Bitmap expBmp;
                    try
                    {
                        beforeCaptureAction?.Invoke();
                        expBmp = _capture.CaptureScreenRect(expandedRect);
                    }
                    finally
                    {
                        afterCaptureAction?.Invoke();
                    }
                    swExpCapture.Stop();

                    OcrRecognitionResult expResult;
                    try
                    {
                        expResult = await RecognizeBitmapAsync(expBmp, expandedRect, preferredLang, ct);
                    }
                    catch (OperationCanceledException)
                    {
                        // RecognizeBitmapAsync releases the expanded bitmap; the first one is
                        // released here.
                        bmp?.Dispose();
                        throw;
                    }
                    // The reported capture time is the sum of both screen grabs.
                    expResult.CaptureElapsedMs = swCapture.ElapsedMilliseconds + swExpCapture.ElapsedMilliseconds;
                    expResult.WasExpanded = true;
                    
                    // The expanded result wins only if it succeeded and its text is at least as
                    // long; for example, 40 characters against an initial 35 keeps the expanded
                    // result, and the initial bitmap is disposed because it is no longer
                    // referenced by a returned result.
                    if (expResult.Success && expResult.FullText.Length >= result.FullText.Length)
                    {
                        bmp?.Dispose();
                        FilterLinesNearCursor(expResult, cursorPhysicalPos);
                        return expResult;
                    }
                    // When the initial result is kept, the expanded bitmap is disposed and the
                    // code falls through to filter and return the first result.
                    expBmp?.Dispose();
                }
            }

            // Filtering is applied only to successful results, so failed ones keep their empty or
            // partial line list untouched.
            if (result.Success)
            {
                FilterLinesNearCursor(result, cursorPhysicalPos);
            }

            return result;
        }

        /// <summary>
        /// Захват и распознавание текста для произвольной указанной прямоугольной области экрана.
        /// </summary>
        public async Task<OcrRecognitionResult> CaptureAndRecognizeRegionAsync(Rectangle screenRect, Action beforeCaptureAction, Action afterCaptureAction, CancellationToken ct)
        {
            // Unlike the cursor path, region capture never expands and never filters lines; the
            // clamped rectangle is what gets recognized and reported.
            Rectangle r = ScreenCaptureService.ClampToVirtualScreen(screenRect);

            var swCapture = System.Diagnostics.Stopwatch.StartNew();
            Bitmap bmp = null;
            try
            {
                beforeCaptureAction?.Invoke();
                bmp = _capture.CaptureScreenRect(r);
            }
            finally
            {
                afterCaptureAction?.Invoke();
            }
            swCapture.Stop();

            string preferredLang = ResolvePreferredOcrLanguage();
            OcrRecognitionResult result = await RecognizeBitmapAsync(bmp, r, preferredLang, ct);
            result.CaptureElapsedMs = swCapture.ElapsedMilliseconds;
            return result;
        }

        /// <summary>
        /// Проверяет, касаются ли распознанные строки границ локального захвата.
        /// </summary>
        public static bool ShouldExpandCursorCapture(Rectangle localCaptureBounds, IReadOnlyList<RecognizedTextLine> lines)
        {
            if (lines == null || lines.Count == 0) return true; // Если не распознали ничего под курсором — возможно, надпись длинная и обрывается слева
            
            // A line counts as cut off if its box lies within 16 pixels of the left or right edge
            // or within 10 pixels of the top or bottom; for a 180x60 capture, a right edge at 164
            // or more, or a bottom at 50 or more, triggers expansion.
            foreach (RecognizedTextLine l in lines)
            {
                Rectangle r = l.BoundingBox;
                // Если строка упирается в стены краёв окна захвата, значит текст шире/выше.
                if (r.Left <= 16 || r.Right >= localCaptureBounds.Width - 16) return true;
                if (r.Top <= 10 || r.Bottom >= localCaptureBounds.Height - 10) return true;
            }
            // Every line sits well inside the capture, so the text is assumed complete.
            return false;
        }

        /// <summary>
        /// Асинхронное встроенное OCR-распознавание системным движком Windows.Media.Ocr.
        /// Поддерживает оффлайн-выбор языка с автоматическим сравнением результатов для надежности.
        /// </summary>
        public async Task<OcrRecognitionResult> RecognizeBitmapAsync(Bitmap bmp, Rectangle screenRect, string preferredLang, CancellationToken ct)
        {
            // This stopwatch covers upscaling, format conversion and every engine run, up to the
            // point the best result is chosen.
            var swOcr = System.Diagnostics.Stopwatch.StartNew();
            // The result always references the caller's bitmap and screen rectangle, even when
            // recognition fails.
            OcrRecognitionResult output = new OcrRecognitionResult
            {
                CapturedScreenRect = screenRect,
                OriginalCapture = bmp
            };

            // Images smaller than 4 pixels on a side are rejected without touching any engine.
            if (bmp == null || bmp.Width < 4 || bmp.Height < 4)
            {
                output.Success = false;
                output.ErrorMessage = "Выбранная область экрана слишком мала для распознавания.";
                return output;
            }

            try
            {
                ct.ThrowIfCancellationRequested();

                // When upscaling is enabled, a capture under 110 pixels high or 220 pixels wide is
                // doubled, so the default-size cursor capture of 180x60 is always recognized at
                // 360x120.
                int scaleFactor = 1;
                if (_settings.Current.UpscaleSmallRegions)
                {
                    // Увеличиваем маленькие или узкие области для улучшения OCR
                    if (bmp.Height < 110 || bmp.Width < 220) scaleFactor = 2;
                }

                // A clone is used when no upscaling is needed so that the using block disposes
                // only the working copy, never the caller's bitmap kept in OriginalCapture.
                using (Bitmap ocrInputBmp = scaleFactor > 1 ? ScreenCaptureService.CreateUpscaledBitmap(bmp, scaleFactor) : (Bitmap)bmp.Clone())
                using (SoftwareBitmap softwareBmp = await ConvertToSoftwareBitmapAsync(ocrInputBmp))
                {
                    ct.ThrowIfCancellationRequested();

                    // Список приоритетных движков (мгновенно оффлайн, без интернета)
                    List<(string LanguageTag, OcrEngine Engine)> engines = GetCandidateEngines(preferredLang);
                    // bestScore starts at -1 so the first engine's result is always taken, even
                    // with a score of 0 or a negative score.
                    OcrResult bestOcr = null;
                    string bestLang = string.Empty;
                    int bestScore = -1;

                    // Engines run in candidate order on the same SoftwareBitmap; a later engine
                    // replaces the best only with a strictly higher score, so ties keep the
                    // earlier one.
                    foreach ((string langTag, OcrEngine engine) in engines)
                    {
                        if (engine == null) continue;
                        OcrResult res = await engine.RecognizeAsync(softwareBmp).AsTask(ct);
                        int score = ScoreOcrResult(res, langTag);
                        if (score > bestScore)
                        {
                            bestScore = score;
                            bestOcr = res;
                            bestLang = langTag;
                        }

                        // Если язык задан явно или в авто-режиме качество уже высокое, прерываем перебор
                        if (!string.Equals(preferredLang, "auto", StringComparison.OrdinalIgnoreCase) || score >= 18)
                        {
                            // Any preferredLang other than auto stops after the first engine, even
                            // if the candidate list came from the auto branch; in auto mode, a
                            // first score of 18 or more skips the second engine.
                            break;
                        }
                    }

                    swOcr.Stop();
                    output.OcrElapsedMs = swOcr.ElapsedMilliseconds;
                    output.LanguageUsed = bestLang;
                    // The overall style is sampled from the original, unscaled capture before the
                    // empty-text check, so failed results still carry it.
                    output.OverallStyle = ScreenCaptureService.SampleRegionStyle(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));

                    // A missing result, an empty line list or whitespace-only text all end as the
                    // same "not found" failure.
                    if (bestOcr == null || bestOcr.Lines == null || bestOcr.Lines.Count == 0 || string.IsNullOrWhiteSpace(bestOcr.Text))
                    {
                        output.Success = false;
                        output.ErrorMessage = "Текст в выбранной области не обнаружен.";
                        _logger?.Info("TextRecognitionService", $"OCR завершён за {output.OcrElapsedMs} мс: текст не найден.");
                        return output;
                    }

                    // Сбор строк и их координат
                    StringBuilder fullTextSb = new StringBuilder();
                    foreach (OcrLine line in bestOcr.Lines)
                    {
                        // Blank lines are skipped, so every RecognizedTextLine built below has
                        // non-blank text.
                        if (string.IsNullOrWhiteSpace(line.Text)) continue;

                        List<RecognizedWordRect> wordList = new List<RecognizedWordRect>();
                        // The extremes start at opposite sentinels so the first word sets all
                        // four, and the sentinel that survives signals a line without words.
                        int lineX = int.MaxValue;
                        int lineY = int.MaxValue;
                        int lineRight = int.MinValue;
                        int lineBottom = int.MinValue;

                        foreach (OcrWord word in line.Words)
                        {
                            // Приводим координаты обратно к масштабу исходного захвата bmp
                            int wx = (int)Math.Round(word.BoundingRect.X / scaleFactor);
                            // Word boxes are divided by the scale factor to return to original
                            // pixels, and width and height are forced to at least 4; a word at
                            // X=101 in a doubled image maps to 50.5, which rounds to 50 because
                            // Math.Round rounds halves to even.
                            int wy = (int)Math.Round(word.BoundingRect.Y / scaleFactor);
                            int ww = Math.Max(4, (int)Math.Round(word.BoundingRect.Width / scaleFactor));
                            int wh = Math.Max(4, (int)Math.Round(word.BoundingRect.Height / scaleFactor));

                            Rectangle wbox = new Rectangle(wx, wy, ww, wh);
                            wordList.Add(new RecognizedWordRect
                            {
                                Text = word.Text,
                                BoundingBox = wbox
                            });

                            if (wbox.Left < lineX) lineX = wbox.Left;
                            if (wbox.Top < lineY) lineY = wbox.Top;
                            if (wbox.Right > lineRight) lineRight = wbox.Right;
                            if (wbox.Bottom > lineBottom) lineBottom = wbox.Bottom;
                        }

                        // Если слова не собрались, берём за координаты строки всю область захвата
                        if (lineX == int.MaxValue)
                        {
                            // A line with no words is given the whole capture as its box.
                            lineX = 0; lineY = 0; lineRight = bmp.Width; lineBottom = bmp.Height;
                        }

                        // The line box is at least 8x8 and is then intersected with the capture
                        // bounds, so BoundingBox never extends outside the bitmap.
                        Rectangle lineBox = new Rectangle(lineX, lineY, Math.Max(8, lineRight - lineX), Math.Max(8, lineBottom - lineY));
                        Rectangle clampedLocal = Rectangle.Intersect(lineBox, new Rectangle(0, 0, bmp.Width, bmp.Height));
                        
                        // Each line's style is sampled from its own clamped area of the original
                        // bitmap.
                        SampledRegionStyle lineStyle = ScreenCaptureService.SampleRegionStyle(bmp, clampedLocal);

                        // The screen box is the local box shifted by the capture's screen origin;
                        // a local box at (20, 10) inside a capture at (910, 470) becomes (930,
                        // 480).
                        var recognizedLine = new RecognizedTextLine
                        {
                            Text = line.Text.Trim(),
                            BoundingBox = clampedLocal,
                            ScreenBoundingBox = new Rectangle(screenRect.Left + clampedLocal.Left, screenRect.Top + clampedLocal.Top, clampedLocal.Width, clampedLocal.Height),
                            Style = lineStyle,
                            Words = wordList
                        };

                        output.Lines.Add(recognizedLine);
                    }

                    // Merging happens before the full text is built, so FullText reflects the
                    // merged lines and their order.
                    output.Lines = MergeCollinearHorizontalLines(output.Lines, bmp, screenRect);

                    foreach (RecognizedTextLine l in output.Lines)
                    {
                        // Lines are joined with a line break between them, without a trailing one.
                        if (fullTextSb.Length > 0) fullTextSb.AppendLine();
                        fullTextSb.Append(l.Text);
                    }

                    output.FullText = fullTextSb.ToString().Trim();
                    // Success depends on the merged text being non-blank, not just on the engine
                    // having returned lines.
                    output.Success = !string.IsNullOrWhiteSpace(output.FullText);

                    if (!output.Success)
                    {
                        output.ErrorMessage = "Текст в выбранной области не обнаружен.";
                    }

                    _logger?.Info("TextRecognitionService", $"OCR ({output.LanguageUsed}) выполнен за {output.OcrElapsedMs} мс, распознано строк: {output.Lines.Count}.");
                    return output;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation, whether from ThrowIfCancellationRequested or the AsTask token, is
                // rethrown to the caller instead of becoming a failed result. No result takes the
                // bitmap then, so it is released here.
                bmp.Dispose();
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception becomes a failed result with the timing so far and the
                // exception message, so callers get a result object rather than an exception.
                swOcr.Stop();
                output.OcrElapsedMs = swOcr.ElapsedMilliseconds;
                output.Success = false;
                output.ErrorMessage = "Ошибка локального распознавания текста (OCR): " + ex.Message;
                _logger?.Error("TextRecognitionService", "Сбой при распознавании изображения", ex);
                return output;
            }
        }

        /// <summary>
        /// Определяет предпочитаемый язык OCR на основе настроек или авто-режима.
        /// </summary>
        private string ResolvePreferredOcrLanguage()
        {
            // Если пользователь указал конкретный язык в настройках OCR, используем его
            string pref = _settings.Current.PreferredOcrLanguage;
            // An explicit OCR language in the settings, matched case-insensitively against auto,
            // takes precedence over everything else.
            if (!string.IsNullOrWhiteSpace(pref) && !string.Equals(pref, "auto", StringComparison.OrdinalIgnoreCase))
            {
                return pref;
            }

            // Иначе берем из SourceLanguage (если не auto)
            string src = _settings.Current.SourceLanguage;
            // The source translation language is used next, under the same rule that blank values
            // and auto are ignored.
            if (!string.IsNullOrWhiteSpace(src) && !string.Equals(src, "auto", StringComparison.OrdinalIgnoreCase))
            {
                return src;
            }

            // Only when neither setting names a language does the caller get auto, which makes
            // RecognizeBitmapAsync compare engines.
            return "auto";
        }

        /// <summary>
        /// Генерация списка OCR-движков с приоритетом выбранного языка.
        /// </summary>
        private List<(string LanguageTag, OcrEngine Engine)> GetCandidateEngines(string preferredLang)
        {
            // The list holds at most two engines, or a single fixed or profile-language engine.
            var candidates = new List<(string, OcrEngine)>();

            // 1. Фиксированный выбор в настройках
            if (!string.IsNullOrWhiteSpace(preferredLang) && !string.Equals(preferredLang, "auto", StringComparison.OrdinalIgnoreCase))
            {
                // The tag stored is the engine's own recognizer tag, which can differ from the
                // requested code because GetOrCreateEngine matches prefixes and may fall back to a
                // profile language; if no engine results, the code continues into the auto list.
                OcrEngine fixedEngine = GetOrCreateEngine(preferredLang);
                if (fixedEngine != null)
                {
                    candidates.Add((fixedEngine.RecognizerLanguage.LanguageTag, fixedEngine));
                    return candidates;
                }
            }

            // 2. Авто / Перебор для случайных языков на экране:
            // язык, отличный от целевого -> целевой язык -> профиль пользователя
            string target = (_settings.Current.TargetLanguage ?? "ru").ToLowerInvariant();
            // The language not equal to the target is tried first: a target of en-GB gives ru then
            // en-US, while a target of de, or a missing target read as ru, gives en-US then ru.
            string primaryTag = target.StartsWith("en") ? "ru" : "en-US";
            string secondaryTag = target.StartsWith("en") ? "en-US" : "ru";

            // Engines whose language cannot be created are left out, so the list may hold zero,
            // one or two entries.
            OcrEngine engine1 = GetOrCreateEngine(primaryTag);
            if (engine1 != null) candidates.Add((engine1.RecognizerLanguage.LanguageTag, engine1));

            OcrEngine engine2 = GetOrCreateEngine(secondaryTag);
            // Both codes can resolve to the same engine language, for example when both fall back
            // to the user profile language, and the second is added only if its tag differs.
            if (engine2 != null)
            {
                // Только если не дубликат
                if (engine1 == null || !string.Equals(engine1.RecognizerLanguage.LanguageTag, engine2.RecognizerLanguage.LanguageTag, StringComparison.OrdinalIgnoreCase))
                {
                    candidates.Add((engine2.RecognizerLanguage.LanguageTag, engine2));
                }
            }

            if (candidates.Count == 0)
            {
                // The profile-language engine is a last resort used only when neither tag produced
                // an engine.
                OcrEngine profileEngine = OcrEngine.TryCreateFromUserProfileLanguages();
                if (profileEngine != null)
                {
                    candidates.Add((profileEngine.RecognizerLanguage.LanguageTag, profileEngine));
                }
            }

            return candidates;
        }

        /// <summary>
        /// Кэширование OCR движков по коду языка.
        /// </summary>
        private OcrEngine GetOrCreateEngine(string langCode)
        {
            // Blank codes return null without touching the cache.
            if (string.IsNullOrWhiteSpace(langCode)) return null;
            // Whatever the factory returns, including a profile-language engine or null, is stored
            // under the code, matched case-insensitively, and reused on later calls without
            // another attempt.
            return _engineCache.GetOrAdd(langCode, code =>
            {
                try
                {
                    var available = OcrEngine.AvailableRecognizerLanguages;
                    // Matching accepts an exact tag, a bare code against a regional tag such as en
                    // against en-US, or a regional code against a bare tag such as ru-RU against
                    // ru; the first installed language that matches wins.
                    var match = available.FirstOrDefault(l => 
                        string.Equals(l.LanguageTag, code, StringComparison.OrdinalIgnoreCase)
                        || l.LanguageTag.StartsWith(code + "-", StringComparison.OrdinalIgnoreCase)
                        || code.StartsWith(l.LanguageTag + "-", StringComparison.OrdinalIgnoreCase));

                    if (match != null)
                    {
                        return OcrEngine.TryCreateFromLanguage(match);
                    }

                    // When no installed tag matches, the code is tried directly as a Language and
                    // used only if the OCR engine reports it as supported.
                    var langObj = new Windows.Globalization.Language(code);
                    if (OcrEngine.IsLanguageSupported(langObj))
                    {
                        return OcrEngine.TryCreateFromLanguage(langObj);
                    }
                }
                catch (Exception ex)
                {
                    // Failures are logged as warnings and do not stop the lookup, which still
                    // falls through to the profile-language engine.
                    _logger?.Warn("TextRecognitionService", $"Не удалось инициализировать OCR для '{code}': {ex.Message}");
                }

                // Reached both after an exception and when no language matched, so an unknown code
                // yields an engine for the user's profile languages if one exists.
                return OcrEngine.TryCreateFromUserProfileLanguages();
            });
        }

        /// <summary>
        /// Оценка "качества" OCR результата (количество букв и цифр против прочих непробельных символов).
        /// Спасает от ошибки распознавания латиницы системным русским движком.
        /// </summary>
        private static int ScoreOcrResult(OcrResult res, string langTag)
        {
            // Empty or missing text scores 0, the same as text with no non-whitespace characters.
            if (res == null || string.IsNullOrWhiteSpace(res.Text)) return 0;

            // Only non-whitespace characters are counted, and letters or digits count as good.
            int goodChars = 0;
            int totalChars = 0;

            foreach (char c in res.Text)
            {
                if (!char.IsWhiteSpace(c))
                {
                    totalChars++;
                    if (char.IsLetterOrDigit(c))
                    {
                        goodChars++;
                    }
                }
            }

            // The score is three points per good character minus one per other character; for the
            // text Hello 42! there are 8 non-whitespace characters, 7 of them good, giving 21 - 1
            // = 20, which reaches the early-stop threshold of 18.
            if (totalChars == 0) return 0;
            
            // Бонус движку, если количество читаемых литер подавляет мусор
            return (goodChars * 3) - (totalChars - goodChars);
        }

        /// <summary>
        /// Группирует распознанные горизонтальные строки, которые лежат на одной базовой линии (на одном уровне по Y)
        /// и расположены рядом по оси X. Склеивает их в одну строку текста.
        /// </summary>
        public static List<RecognizedTextLine> MergeCollinearHorizontalLines(IReadOnlyList<RecognizedTextLine> rawLines, Bitmap bmp, Rectangle screenRect)
        {
            // Null or empty input yields a new empty list, so callers always receive a list they
            // own.
            if (rawLines == null || rawLines.Count == 0) return new List<RecognizedTextLine>();
            // A single line is copied as is, without the null or blank filtering applied below.
            if (rawLines.Count == 1) return new List<RecognizedTextLine>(rawLines);

            // Null and blank lines are dropped, and the rest are ordered by vertical center and
            // then left edge, so clusters are seeded from top to bottom.
            var validLines = rawLines.Where(l => l != null && !string.IsNullOrWhiteSpace(l.Text))
                                     .OrderBy(l => l.BoundingBox.Top + (l.BoundingBox.Height / 2))
                                     .ThenBy(l => l.BoundingBox.Left)
                                     .ToList();

            // Each cluster collects the lines judged to sit on one row; a line joins the first
            // cluster that accepts it, not the closest one.
            var clusters = new List<List<RecognizedTextLine>>();

            foreach (var line in validLines)
            {
                int cy = line.BoundingBox.Top + (line.BoundingBox.Height / 2);
                List<RecognizedTextLine> bestCluster = null;

                foreach (var cl in clusters)
                {
                    // The cluster's center and height are averaged over its members and recomputed
                    // for each candidate line, so they shift as the cluster grows.
                    double avgCy = cl.Average(r => r.BoundingBox.Top + r.BoundingBox.Height / 2.0);
                    double avgH = cl.Average(r => r.BoundingBox.Height);
                    // With an average height of 20 and a line height of 20, tol is max(10, 20) =
                    // 20, so a center within 11 pixels (tol x 0.55) qualifies.
                    double tol = Math.Max(10.0, (avgH + line.BoundingBox.Height) * 0.5);

                    // The overlap is taken between the cluster's full vertical span and the line's
                    // span, and is clamped to zero when they are disjoint.
                    int ovMin = Math.Max(cl.Min(r => r.BoundingBox.Top), line.BoundingBox.Top);
                    int ovMax = Math.Min(cl.Max(r => r.BoundingBox.Bottom), line.BoundingBox.Bottom);
                    int overlap = Math.Max(0, ovMax - ovMin);
                    int minH = Math.Max(1, Math.Min((int)cl.Average(r => r.BoundingBox.Height), line.BoundingBox.Height));

                    // Either condition is enough; with heights of 20, minH is 20 and 9 pixels of
                    // vertical overlap join the line even if the centers are further apart.
                    if (Math.Abs(cy - avgCy) <= tol * 0.55 || overlap >= minH * 0.45)
                    {
                        bestCluster = cl;
                        break;
                    }
                }

                if (bestCluster != null)
                {
                    bestCluster.Add(line);
                }
                else
                {
                    clusters.Add(new List<RecognizedTextLine> { line });
                }
            }

            var mergedLines = new List<RecognizedTextLine>();
            // Clusters are emitted by their top-most member, so output lines run top to bottom,
            // and pieces within a row run left to right.
            foreach (var cl in clusters.OrderBy(r => r.Min(x => x.BoundingBox.Top)))
            {
                var subs = cl.OrderBy(x => x.BoundingBox.Left).ToList();
                RecognizedTextLine current = subs[0];

                for (int i = 1; i < subs.Count; i++)
                {
                    var next = subs[i];
                    // dx is negative when pieces overlap horizontally, and overlapping pieces
                    // always pass the distance check.
                    int dx = next.BoundingBox.Left - current.BoundingBox.Right;
                    int avgH = Math.Max(12, (current.BoundingBox.Height + next.BoundingBox.Height) / 2);
                    // The allowed gap is 4.2 average heights but never below 52 pixels; heights of
                    // 20 allow 84 pixels, while heights of 10 use the minimum height of 12, giving
                    // 50, which is raised to 52.
                    int minSp = Math.Max(52, (int)Math.Round(avgH * 4.2));

                    if (dx <= minSp)
                    {
                        // The merged box is the union of both boxes, and each comparison after a
                        // merge measures from this growing box's right edge.
                        Rectangle unionRect = Rectangle.Union(current.BoundingBox, next.BoundingBox);
                        var mergedWords = new List<RecognizedWordRect>();
                        if (current.Words != null) mergedWords.AddRange(current.Words);
                        if (next.Words != null) mergedWords.AddRange(next.Words);

                        // Pieces are joined with exactly one space after trimming the facing ends.
                        string mergedText = (current.Text.TrimEnd() + " " + next.Text.TrimStart()).Trim();
                        // Without a bitmap the merged line keeps the left piece's style instead of
                        // sampling the union area.
                        SampledRegionStyle mergedStyle = bmp != null ? ScreenCaptureService.SampleRegionStyle(bmp, unionRect) : current.Style;

                        // A merge always creates a new line object with an empty translation, and
                        // the screen box is derived from the union box and the capture origin in
                        // the same way as for single lines.
                        current = new RecognizedTextLine
                        {
                            Text = mergedText,
                            TranslatedText = string.Empty,
                            BoundingBox = unionRect,
                            ScreenBoundingBox = new Rectangle(screenRect.Left + unionRect.Left, screenRect.Top + unionRect.Top, unionRect.Width, unionRect.Height),
                            Style = mergedStyle,
                            Words = mergedWords
                        };
                    }
                    else
                    {
                        // A gap wider than the limit closes the current line and starts a new one
                        // from the next piece, so one row can produce several output lines.
                        mergedLines.Add(current);
                        current = next;
                    }
                }
                // The last accumulated line of each cluster is always added, so every cluster
                // yields at least one line.
                mergedLines.Add(current);
            }

            return mergedLines;
        }

        /// <summary>
        /// Отфильтровывает строки текста, оставляя ближайшую к курсору по вертикали строку и соседние с ней.
        /// Сохраняет только то, что непосредственно находится возле указателя, предотвращая захват лишнего.
        /// </summary>
        private static void FilterLinesNearCursor(OcrRecognitionResult result, Point cursorPhysicalPos)
        {
            // With zero or one line there is nothing to narrow.
            if (result.Lines.Count <= 1) return;

            // The cursor is converted into the capture's local coordinates, the same space as
            // BoundingBox.
            int localCursorY = cursorPhysicalPos.Y - result.CapturedScreenRect.Top;

            // Находим строку, к которой ближе всего курсор мыши
            RecognizedTextLine nearest = result.Lines
                .OrderBy(l => 
                {
                    int ly = l.BoundingBox.Top + l.BoundingBox.Height / 2;
                    return Math.Abs(ly - localCursorY);
                })
                .First();

            // Строки, упорядоченные сверху вниз
            var sortedLines = result.Lines.OrderBy(l => l.BoundingBox.Top).ToList();
            // The anchor is the line whose vertical center is nearest the cursor, and on a tie the
            // earliest line in the list wins because OrderBy keeps the original order; its index
            // is found in the top-sorted copy.
            int nearestIdx = sortedLines.IndexOf(nearest);

            var closeLines = new List<RecognizedTextLine> { nearest };
            // The block's top and bottom move as lines are added, so each further line is measured
            // against the nearest edge of the block gathered so far.
            int currentTop = nearest.BoundingBox.Top;
            int currentBottom = nearest.BoundingBox.Bottom;
            // The allowed gap is 2.2 times the anchor line's height, with that height taken as at
            // least 14; a 20-pixel anchor allows gaps of up to 44 pixels above and below.
            int h = Math.Max(14, nearest.BoundingBox.Height);

            // Сканируем выше
            for (int i = nearestIdx - 1; i >= 0; i--)
            {
                // The scan stops at the first line that is too far, so lines beyond a large gap
                // are dropped even if later ones would be close again.
                var l = sortedLines[i];
                // Если строка выше находится рядом (зазор не больше 2.2 высоты строки)
                if (currentTop - l.BoundingBox.Bottom <= h * 2.2)
                {
                    closeLines.Insert(0, l);
                    currentTop = l.BoundingBox.Top;
                }
                else break;
            }

            // Сканируем ниже
            for (int i = nearestIdx + 1; i < sortedLines.Count; i++)
            {
                var l = sortedLines[i];
                // The downward scan applies the same gap rule from the bottom of the block.
                if (l.BoundingBox.Top - currentBottom <= h * 2.2)
                {
                    closeLines.Add(l);
                    currentBottom = l.BoundingBox.Bottom;
                }
                else break;
            }

            // Если фильтрация дала результат меньший чем было (то есть не захватило всё), обновляем
            if (closeLines.Count > 0 && closeLines.Count < result.Lines.Count)
            {
                // Lines and FullText are replaced only when some lines were dropped; otherwise the
                // merged text built earlier is left untouched.
                result.Lines = closeLines;
                result.FullText = string.Join(Environment.NewLine, closeLines.Select(l => l.Text));
            }
        }

        private static async Task<SoftwareBitmap> ConvertToSoftwareBitmapAsync(Bitmap bmp)
        {
            // The bitmap is round-tripped through an in-memory PNG so that the WinRT decoder can
            // read it.
            using (MemoryStream ms = new MemoryStream())
            {
                // Сохраняем Bitmap в память по PNG
                bmp.Save(ms, ImageFormat.Png);
                // The stream is rewound after saving, because decoding starts from the current
                // position.
                ms.Position = 0;

                // Читаем через Windows WinRT BitmapDecoder
                BitmapDecoder decoder = await BitmapDecoder.CreateAsync(ms.AsRandomAccessStream());
                // The pixels are decoded into a separate SoftwareBitmap before the using block
                // disposes the stream; the caller owns and disposes the returned bitmap.
                return await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
            }
        }
    }
}
