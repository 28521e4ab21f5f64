using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using ScreenTranslator.Models;
using ScreenTranslator.Win32;

namespace ScreenTranslator.Services
{
    /// <summary>
    /// Инкапсулирует программную съёмку произвольного растра экрана.
    /// Реализует геометрический захват и растягивание (upscaling) изображения для улучшения программного распознавания OCR.
    /// </summary>
    public sealed class ScreenCaptureService
    {
        /// <summary>
        /// Optional logger; a null logger only silences the fallback-capture warning.
        /// </summary>
        private readonly LoggingService? _logger;

        /// <summary>
        /// Конструирует изолированный экземпляр сервиса съёмки с системной привязкой внутреннего логгера приложения.
        /// </summary>
        /// <param name="logger">Активный системный журнал событий приложения.</param>
        public ScreenCaptureService(LoggingService logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Корректирует невидимые границы запрошенной прямоугольной области относительно фактических пределов объединённого пространства всех дисплеев системы.
        /// </summary>
        /// <param name="requested">Желаемая пользователем координатная область.</param>
        /// <returns>Пересечённая корректная область видимости дисплея.</returns>
        public static Rectangle ClampToVirtualScreen(Rectangle requested)
        {
            Rectangle vScreen = NativeMethods.GetVirtualScreenBounds();
            Rectangle intersected = Rectangle.Intersect(requested, vScreen);

            // Slivers thinner than 8 pixels are replaced by a small box inside the virtual screen.
            // For example, with a virtual screen of (0,0,1920,1080) and a request of
            // (1915,500,4,40), the intersection is 4 wide, so the result is left = max(0,
            // min(1915, 1888)) = 1888, top = 500, width = max(16, 4) = 16 and height = 40, giving
            // (1888,500,16,40).
            if (intersected.Width < 8 || intersected.Height < 8)
            {
                // Запасной путь — плотно активирует квадратную ячейку под указателем.
                int safeLeft   = Math.Max(vScreen.Left, Math.Min(requested.X, vScreen.Right - 32));
                int safeTop    = Math.Max(vScreen.Top, Math.Min(requested.Y, vScreen.Bottom - 32));
                int safeWidth  = Math.Max(16, Math.Min(requested.Width, vScreen.Width));
                int safeHeight = Math.Max(16, Math.Min(requested.Height, vScreen.Height));
                return new Rectangle(safeLeft, safeTop, safeWidth, safeHeight);
            }

            // When the overlap is large enough it is returned unchanged, so the capture never
            // covers pixels outside the displays.
            return intersected;
        }

        /// <summary>
        /// Копирует пиксели дисплея в рамках прямоугольной координаты средствами GDI+.
        /// </summary>
        /// <param name="screenRect">Запрашиваемый прямоугольник захвата дисплея.</param>
        /// <returns>Прямое растровое изображение захватываемого фрагмента.</returns>
        public Bitmap CaptureScreenRect(Rectangle screenRect)
        {
            // Clamping first guarantees a non-empty bitmap size, because the fallback branch never
            // yields a side under 16.
            Rectangle safeRect = ClampToVirtualScreen(screenRect);
            // The caller owns the returned bitmap and must dispose it, whichever branch produced
            // its pixels.
            var bmp = new Bitmap(safeRect.Width, safeRect.Height, PixelFormat.Format32bppArgb);

            try
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    // This copies screen pixels at safeRect into the bitmap's top-left corner, so
                    // bitmap pixel (0,0) maps to screen point (safeRect.Left, safeRect.Top).
                    g.CopyFromScreen(safeRect.Left, safeRect.Top, 0, 0, safeRect.Size, CopyPixelOperation.SourceCopy);
                }

                return bmp;
            }
            catch (Exception)
            {
                // If the GDI copy throws, the same bitmap is refilled by drawing the application's
                // own windows. The method still returns a bitmap of the requested size rather than
                // propagating the error.
                CaptureFromDesktopWindowsFallback(bmp, safeRect);
                return bmp;
            }
        }

        /// <summary>
        /// Рендерит графическое состояние окон WPF напрямую из внутреннего конвейера фреймворка, если прямой снимок экрана (GDI) завершился ошибкой.
        /// </summary>
        private void CaptureFromDesktopWindowsFallback(Bitmap targetBmp, Rectangle screenRect)
        {
        
            try
            {
                using (var g = Graphics.FromImage(targetBmp))
                {
                    // The bitmap is first filled with a solid colour, so areas not covered by any
                    // of the application's windows come out uniform instead of holding partial or
                    // stale pixels.
                    g.Clear(System.Drawing.Color.FromArgb(18, 20, 26));
                }

                var app = System.Windows.Application.Current;
                // Without a WPF Application only the solid fill remains in the bitmap.
                if (app == null) return;

                // Invoke runs synchronously on the UI thread, because WPF windows and
                // RenderTargetBitmap must be used there. The bitmap is complete when Invoke
                // returns.
                app.Dispatcher.Invoke(() =>
                {
                    using (var g = Graphics.FromImage(targetBmp))
                    {
                        foreach (System.Windows.Window w in app.Windows)
                        {
                            // Hidden or nearly transparent windows are skipped because they would
                            // contribute nothing visible.
                            if (!w.IsVisible || w.Opacity <= 0.01) continue;

                            var h = new System.Windows.Interop.WindowInteropHelper(w).Handle;
                            // A window is skipped only when the affinity query succeeds and
                            // reports this exact value. A failed query still draws the window.
                            if (h != System.IntPtr.Zero && NativeMethods.GetWindowDisplayAffinity(h, out uint affinity) && affinity == NativeMethods.WDA_EXCLUDEFROMCAPTURE)
                            {
                                continue; // Окна, исключённые из захвата, пропускаются.
                            }

                            // Window Left/Top and sizes are used directly as pixel coordinates.
                            // Rendering at 96 DPI below keeps one unit equal to one pixel.
                            int x = (int)Math.Round(w.Left);
                            int y = (int)Math.Round(w.Top);
                            // ActualWidth is zero before layout, so the declared Width is used
                            // instead, and the value never drops below 1 pixel.
                            int width = Math.Max(1, (int)Math.Round(w.ActualWidth > 0 ? w.ActualWidth : w.Width));
                            int height = Math.Max(1, (int)Math.Round(w.ActualHeight > 0 ? w.ActualHeight : w.Height));

                            var wBounds = new System.Drawing.Rectangle(x, y, width, height);
                            // Windows outside the captured area are not rendered at all.
                            if (!wBounds.IntersectsWith(screenRect)) continue;

                            // Синхронный рендер активного WPF-окна.
                            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                            rtb.Render(w);

                            // A PNG round-trip in memory converts the WPF bitmap into a
                            // System.Drawing.Bitmap that GDI+ can draw.
                            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
                            using (var ms = new System.IO.MemoryStream())
                            {
                                encoder.Save(ms);
                                ms.Position = 0;
                                using (var renderedBmp = new System.Drawing.Bitmap(ms))
                                {
                                    // The window is placed relative to the capture origin. For
                                    // example, a window at (300,200) captured with screenRect at
                                    // (250,150) lands at (50,50); parts falling outside the bitmap
                                    // are clipped by GDI+.
                                    g.DrawImage(renderedBmp, new System.Drawing.Rectangle(wBounds.Left - screenRect.Left, wBounds.Top - screenRect.Top, wBounds.Width, wBounds.Height), new System.Drawing.Rectangle(0, 0, renderedBmp.Width, renderedBmp.Height), System.Drawing.GraphicsUnit.Pixel);
                                }
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // Errors are only logged, so the caller still gets whatever was drawn before the
                // failure.
                _logger?.Warn("ScreenCaptureService", "Резервный захват окна завершился с предупреждением: " + ex.Message);
            }
        }

        /// <summary>
        /// Масштабирует снимок в заданное число раз с высококачественной бикубической интерполяцией для улучшения распознавания OCR.
        /// </summary>
        /// <param name="source">Исходный экземпляр растра экрана под указателем.</param>
        /// <param name="scaleFactor">Коэффициент увеличения; при значении 1 и меньше возвращается копия исходника.</param>
        /// <returns>Увеличенное битмап-изображение.</returns>
        public static Bitmap CreateUpscaledBitmap(Bitmap source, int scaleFactor = 2)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));

            // A factor of 1 or less returns a clone rather than the source, so the caller always
            // gets a new bitmap to dispose.
            if (scaleFactor <= 1)
                return (Bitmap)source.Clone();

            // For example, a 230x65 capture at the default factor of 2 becomes 460x130. Large
            // factors multiply memory use quadratically.
            int newWidth = source.Width * scaleFactor;
            int newHeight = source.Height * scaleFactor;
            var upscaled = new Bitmap(newWidth, newHeight, PixelFormat.Format32bppArgb);

            using (var g = Graphics.FromImage(upscaled))
            {
                // High-quality bicubic sampling with half-pixel offset smooths glyph edges instead
                // of producing blocky pixels.
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = SmoothingMode.HighQuality;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.CompositingQuality = CompositingQuality.HighQuality;
                g.DrawImage(source, new Rectangle(0, 0, newWidth, newHeight), new Rectangle(0, 0, source.Width, source.Height), GraphicsUnit.Pixel);
            }

            return upscaled;
        }

        /// <summary>
        /// Семплирует локальный растр пикселей захваченной области, вычисляя оптический доминирующий кластер и контрастирующий оттенок текста.
        /// </summary>
        /// <param name="bmp">Захваченный битмап-изображения.</param>
        /// <param name="rect">Прямоугольная область захвата.</param>
        /// <returns>Проксированный экземпляр стилей с медианным фоном и авто-контрастным текстом.</returns>
        public static ScreenTranslator.Models.SampledRegionStyle SampleRegionStyle(System.Drawing.Bitmap bmp, System.Drawing.Rectangle rect)
        {
            // On any early exit the caller receives this default-constructed style, so the method
            // never returns null.
            var style = new ScreenTranslator.Models.SampledRegionStyle();

            if (bmp == null || bmp.Width == 0 || bmp.Height == 0)
                return style;

            // Ограничиваем область выборки границами снимка!
            System.Drawing.Rectangle fullMap = new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height);
            System.Drawing.Rectangle safeSample = System.Drawing.Rectangle.Intersect(rect, fullMap);
            // A rectangle that misses the bitmap entirely falls back to sampling the whole image.
            if (safeSample.Width <= 0 || safeSample.Height <= 0)
                safeSample = fullMap;

            // Чуть-чуть расширяем семплированную область за пределы OCR-рамки для оценки точной границы текста и подложки.
            System.Drawing.Rectangle samplingRect = System.Drawing.Rectangle.Intersect(
                System.Drawing.Rectangle.Inflate(safeSample, 3, 3),
                fullMap
            );

            // bmpData is declared outside the try so the finally block can unlock it however the
            // method exits.
            System.Drawing.Imaging.BitmapData? bmpData = null;
            try
            {
                // Locking as Format32bppArgb gives 4 bytes per pixel, stored in B, G, R, A order
                // in memory.
                bmpData = bmp.LockBits(samplingRect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                int width = samplingRect.Width;
                int height = samplingRect.Height;
                // The stride can be negative for bottom-up bitmaps, so its absolute value is used
                // as the row length in the copied buffer.
                int stride = System.Math.Abs(bmpData.Stride);
                byte[] pixels = new byte[stride * height];
                System.Runtime.InteropServices.Marshal.Copy(bmpData.Scan0, pixels, 0, pixels.Length);

                // ── Трёхэтапный алгоритм оптической кластеризации цветов ──
                // 1. Сэмплируем пиксели: внешняя кайма шириной 2 пикселя берётся целиком,
                // внутренняя зона — по разреженной сетке.
                var redVals = new System.Collections.Generic.List<byte>(320);
                var greenVals = new System.Collections.Generic.List<byte>(320);
                var blueVals = new System.Collections.Generic.List<byte>(320);
                
                // Расширенный список для сбора вариаций яркости и определения однородности фона.
                var sampleData = new System.Collections.Generic.List<(byte r, byte g, byte b, double luma, bool isEdge)>(320);

                // The grid step is about one 27th of the width and one 13th of the height, with
                // even steps bumped to odd. For example, a width of 466 gives 17, a width of 60
                // gives 2, which becomes 3, and a height of 130 gives 10, which becomes 11.
                int stepX = System.Math.Max(1, width / 27);
                if (stepX > 1 && stepX % 2 == 0) stepX++;

                int stepY = System.Math.Max(1, height / 13);
                if (stepY > 1 && stepY % 2 == 0) stepY++;

                for (int y = 0; y < height; y++)
                {
                    // The two outer rows and columns are sampled in full, because the border
                    // usually shows background rather than text.
                    bool isRowEdge = (y < 2 || y >= height - 2);
                    if (!isRowEdge && (y % stepY != 0))
                        continue;

                    int rowIdx = y * stride;
                    for (int x = 0; x < width; x++)
                    {
                        bool isColEdge = (x < 2 || x >= width - 2);
                        bool isEdgePixel = isRowEdge || isColEdge;

                        if (!isEdgePixel && (x % stepX != 0))
                            continue;

                        int idx = rowIdx + x * 4;
                        // This bounds check keeps the last row's read inside the copied buffer.
                        if (idx + 2 < pixels.Length)
                        {
                            byte b = pixels[idx];
                            byte gr = pixels[idx + 1];
                            byte r = pixels[idx + 2];
                            // Luma uses the BT.709 weights, so green counts most toward perceived
                            // brightness.
                            double luma = 0.2126 * r + 0.7152 * gr + 0.0722 * b;

                            redVals.Add(r);
                            greenVals.Add(gr);
                            blueVals.Add(b);

                            sampleData.Add((r, gr, b, luma, isEdgePixel));
                        }
                    }
                }

                if (sampleData.Count == 0) return style;

                // Each channel is sorted on its own, so the median colour combines independent
                // per-channel medians and may match no single sampled pixel.
                redVals.Sort();
                greenVals.Sort();
                blueVals.Sort();
                // For an even count this picks the upper of the two middle values. For example,
                // 200 samples use index 100.
                int midIdx = redVals.Count / 2;

                byte medR = redVals[midIdx];
                byte medG = greenVals[midIdx];
                byte medB = blueVals[midIdx];

                // ── Этап 2: оптическая фильтрация и доминирующая дельта ──
                byte dominantR = medR;
                byte dominantG = medG;
                byte dominantB = medB;

                long sumR = 0, sumG = 0, sumB = 0;
                var pureLumas = new System.Collections.Generic.List<double>(sampleData.Count);

                foreach (var p in sampleData)
                {
                    // Отбрасываем пиксели, далеко отстоящие от медианного цвета (текст и сглаживание).
                    int colorDiff = System.Math.Max(System.Math.Abs(p.r - medR), System.Math.Max(System.Math.Abs(p.g - medG), System.Math.Abs(p.b - medB)));
                    // A pixel counts as background when every channel is within 55 of the median.
                    // For example, against a median of (30,30,30), a pixel at (80,40,30) is kept,
                    // but (200,200,200) is dropped as text.
                    if (colorDiff <= 55)
                    {
                        sumR += p.r;
                        sumG += p.g;
                        sumB += p.b;
                        pureLumas.Add(p.luma);
                    }
                }

                // The averaged background is used only when at least 65% of samples are close to
                // the median. For example, 200 samples need at least 130 kept pixels; otherwise
                // the median colour stays.
                if (pureLumas.Count >= sampleData.Count * 0.65)
                {
                    dominantR = (byte)System.Math.Round((double)sumR / pureLumas.Count);
                    dominantG = (byte)System.Math.Round((double)sumG / pureLumas.Count);
                    dominantB = (byte)System.Math.Round((double)sumB / pureLumas.Count);

                    // Средняя яркость и стандартное отклонение по однородной выборке фона.
                    double meanLuma = 0;
                    for (int i = 0; i < pureLumas.Count; i++) meanLuma += pureLumas[i];
                    meanLuma /= pureLumas.Count;

                    double sumOfSquares = 0;
                    for (int i = 0; i < pureLumas.Count; i++)
                    {
                        double diff = pureLumas[i] - meanLuma;
                        sumOfSquares += diff * diff;
                    }
                    // This stores the population standard deviation of luma over the kept pixels.
                    style.BackgroundStandardDeviation = System.Math.Sqrt(sumOfSquares / pureLumas.Count);
                }
                else
                {
                    // ── Этап 3: резервный рубеж для неоднородного фона ──
                    // Остаётся медианный цвет, разброс яркости считается по всей выборке.
                    double meanLuma = 0;
                    for (int i = 0; i < sampleData.Count; i++) meanLuma += sampleData[i].luma;
                    meanLuma /= sampleData.Count;

                    double sumOfSquares = 0;
                    for (int i = 0; i < sampleData.Count; i++)
                    {
                        double diff = sampleData[i].luma - meanLuma;
                        sumOfSquares += diff * diff;
                    }
                    // In this branch the spread covers all samples, including text pixels, so it
                    // is larger for busy regions.
                    style.BackgroundStandardDeviation = System.Math.Sqrt(sumOfSquares / sampleData.Count);
                }

                System.Drawing.Color bg = System.Drawing.Color.FromArgb(dominantR, dominantG, dominantB);
                double dLuma = 0.2126 * dominantR + 0.7152 * dominantG + 0.0722 * dominantB;
                // Backgrounds with luma below 145 get near-white text and brighter ones get
                // near-black. For example, (30,30,30) gives luma 30 and light text, while
                // (240,240,240) gives dark text.
                System.Drawing.Color fg = (dLuma < 145.0) ? System.Drawing.Color.FromArgb(245, 248, 255) : System.Drawing.Color.FromArgb(15, 23, 42);

                style.BackgroundColor = bg;
                style.ForegroundColor = fg;

                return style;
            }
            catch (Exception)
            {
                // OCR должен завершиться даже при временной невозможности прочитать пиксели.
                return style;
            }
            finally
            {
                if (bmpData != null)
                {
                    // Unlocking is always attempted, and any error from it is swallowed so it
                    // cannot replace the method's result.
                    try { bmp.UnlockBits(bmpData); } catch { }
                }
            }
        }
    }
}
