/*
 * Sends recognized text to the provider chosen in the settings (Google GTX, MyMemory, DeepL or an
 * OpenAI-compatible chat endpoint) and turns the reply into a TranslationResult. With the cache on,
 * the translation runs (TranslateRecognitionAsync) take a cached copy without a request and store
 * every success; TranslateAsync always asks the provider, so the settings' check reaches it with
 * the values just entered. Each request runs under the caller's token linked with the configured
 * timeout: the caller's cancellation is thrown, while a timeout, an HTTP error, a network error or
 * an unreadable reply become a failed result with a readable message. Only the provider, the
 * outcome and the time are logged, never the text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ScreenTranslator.Constants;
using ScreenTranslator.Models;

namespace ScreenTranslator.Services
{
    public sealed class TranslationService
    {
        private readonly LoggingService _logger;
        private readonly SettingsService _settings;
        private readonly TranslationCache _cache;
        /// <summary>
        /// One client for the program's lifetime; the timeout is applied per request from the
        /// settings, so the client's own timeout is switched off.
        /// </summary>
        private readonly HttpClient _http;

        /// <summary>
        /// The program passes no handler and reaches the real services; the tests pass a stand-in.
        /// </summary>
        public TranslationService(LoggingService logger, SettingsService settings, TranslationCache cache, HttpMessageHandler? handler = null)
        {
            _logger = logger;
            _settings = settings;
            _cache = cache;
            _http = handler != null ? new HttpClient(handler) : new HttpClient();
            _http.Timeout = Timeout.InfiniteTimeSpan;
        }

        /// <summary>
        /// Translates the recognized text from the source to the target language of the settings.
        /// When the translation has as many lines as the recognition, each line gets its own
        /// translation, so the overlay can draw it in place.
        /// </summary>
        public async Task<TranslationResult> TranslateRecognitionAsync(OcrRecognitionResult ocr, CancellationToken ct)
        {
            TranslationProviderType provider = _settings.Current.Provider;
            string sourceLang = _settings.Current.SourceLanguage;
            string targetLang = _settings.Current.TargetLanguage;
            bool useCache = _settings.Current.EnableTranslationCache;
            TranslationResult result;
            if (useCache && _cache.TryGet(provider, sourceLang, targetLang, ocr.FullText, out TranslationResult? cached))
            {
                _logger?.Info("TranslationService", $"{provider}: перевод взят из кэша.");
                result = cached!;
            }
            else
            {
                result = await TranslateAsync(ocr.FullText, sourceLang, targetLang, ct);
                if (useCache) _cache.Put(provider, sourceLang, targetLang, ocr.FullText, result);
            }
            if (result.Success && result.TranslatedLines.Count == ocr.Lines.Count)
            {
                for (int i = 0; i < ocr.Lines.Count; i++)
                {
                    ocr.Lines[i].TranslatedText = result.TranslatedLines[i];
                }
            }
            return result;
        }

        public async Task<TranslationResult> TranslateAsync(string text, string sourceLang, string targetLang, CancellationToken ct)
        {
            TranslationProviderType provider = _settings.Current.Provider;
            if (string.IsNullOrWhiteSpace(text))
            {
                return Failure(provider, text, "Нет текста для перевода.");
            }

            int timeoutSeconds = _settings.Current.RequestTimeoutSeconds;
            var sw = Stopwatch.StartNew();

            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));

            TranslationResult result;
            try
            {
                (string translated, string detected) = provider switch
                {
                    TranslationProviderType.MyMemory => await TranslateMyMemoryAsync(text, sourceLang, targetLang, timeoutCts.Token),
                    TranslationProviderType.DeepL => await TranslateDeepLAsync(text, sourceLang, targetLang, timeoutCts.Token),
                    TranslationProviderType.OpenAiCompatible => await TranslateOpenAiAsync(text, sourceLang, targetLang, timeoutCts.Token),
                    _ => await TranslateGoogleGtxAsync(text, sourceLang, targetLang, timeoutCts.Token)
                };

                translated = translated.Trim();
                result = new TranslationResult
                {
                    Success = true,
                    SourceText = text,
                    TranslatedText = translated,
                    TranslatedLines = translated.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).ToList(),
                    DetectedSourceLanguage = detected,
                    TargetLanguage = targetLang,
                    Provider = provider
                };
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (OperationCanceledException)
            {
                result = Failure(provider, text, $"Сервис перевода не ответил за {timeoutSeconds} с. Проверьте подключение или увеличьте тайм-аут в разделе «Производительность».");
            }
            catch (TranslationFailedException ex)
            {
                result = Failure(provider, text, ex.Message);
            }
            catch (Exception ex)
            {
                result = Failure(provider, text, "Не удалось выполнить запрос к сервису перевода: " + ex.Message);
            }

            result.ElapsedMs = sw.ElapsedMilliseconds;
            if (result.Success)
            {
                _logger?.Info("TranslationService", $"{provider}: перевод выполнен за {result.ElapsedMs} мс.");
            }
            else
            {
                _logger?.Warn("TranslationService", $"{provider}: перевод не выполнен за {result.ElapsedMs} мс: {result.ErrorMessage}");
            }
            return result;
        }

        private async Task<(string Translated, string Detected)> TranslateGoogleGtxAsync(string text, string src, string tgt, CancellationToken ct)
        {
            string url = $"{ProviderEndpoints.GoogleGtx}?client=gtx&sl={Uri.EscapeDataString(src)}&tl={Uri.EscapeDataString(tgt)}&dt=t&q={Uri.EscapeDataString(text)}";
            // [[["перевод","source",...],...],null,"en",...]: the pieces of item 0 are joined in
            // order, and item 2 is the detected source language.
            return await SendAsync(new HttpRequestMessage(HttpMethod.Get, url), "Google", root =>
            {
                var sb = new StringBuilder();
                foreach (JsonElement segment in root[0].EnumerateArray())
                {
                    sb.Append(segment[0].GetString());
                }
                return (sb.ToString(), root[2].ValueKind == JsonValueKind.String ? root[2].GetString()! : src);
            }, ct);
        }

        private async Task<(string Translated, string Detected)> TranslateMyMemoryAsync(string text, string src, string tgt, CancellationToken ct)
        {
            // MyMemory has no automatic detection: the same choice as the OCR's auto mode is made,
            // English, or Russian when the target is English.
            if (string.Equals(src, "auto", StringComparison.OrdinalIgnoreCase))
            {
                src = tgt.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? "ru" : "en";
            }

            string url = $"{ProviderEndpoints.MyMemory}?q={Uri.EscapeDataString(text)}&langpair={Uri.EscapeDataString(src + "|" + tgt)}";
            string email = _settings.Current.MyMemoryEmail;
            if (!string.IsNullOrWhiteSpace(email))
            {
                url += "&de=" + Uri.EscapeDataString(email.Trim());
            }

            return await SendAsync(new HttpRequestMessage(HttpMethod.Get, url), "MyMemory", root =>
            {
                // responseStatus comes as a number or as a string.
                string status = root.GetProperty("responseStatus").ToString();
                if (status != "200")
                {
                    string details = root.TryGetProperty("responseDetails", out JsonElement d) ? d.ToString() : string.Empty;
                    throw new TranslationFailedException($"MyMemory отклонил запрос (код {status}): {details}");
                }
                return (root.GetProperty("responseData").GetProperty("translatedText").GetString()!, src);
            }, ct);
        }

        private async Task<(string Translated, string Detected)> TranslateDeepLAsync(string text, string src, string tgt, CancellationToken ct)
        {
            string key = _settings.GetDeepLApiKey();
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new TranslationFailedException("Не задан API-ключ DeepL. Укажите его в разделе «Перевод» или выберите другой провайдер.");
            }

            var body = new Dictionary<string, object>
            {
                ["text"] = new[] { text },
                ["target_lang"] = ToDeepLCode(tgt)
            };
            if (!string.Equals(src, "auto", StringComparison.OrdinalIgnoreCase))
            {
                body["source_lang"] = ToDeepLCode(src);
            }

            string url = _settings.Current.DeepLUseFreeEndpoint ? ProviderEndpoints.DeepLFree : ProviderEndpoints.DeepLPro;
            var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
            };
            request.Headers.TryAddWithoutValidation("Authorization", "DeepL-Auth-Key " + key);

            return await SendAsync(request, "DeepL", root =>
            {
                JsonElement translation = root.GetProperty("translations")[0];
                string detected = translation.TryGetProperty("detected_source_language", out JsonElement d) ? d.GetString()!.ToLowerInvariant() : src;
                return (translation.GetProperty("text").GetString()!, detected);
            }, ct);
        }

        private async Task<(string Translated, string Detected)> TranslateOpenAiAsync(string text, string src, string tgt, CancellationToken ct)
        {
            var body = new Dictionary<string, object>
            {
                ["model"] = _settings.Current.OpenAiModel,
                ["messages"] = new[]
                {
                    new Dictionary<string, string>
                    {
                        ["role"] = "system",
                        ["content"] = $"Translate the user's text into the language with the code \"{tgt}\". Reply with the translation only, without comments, and keep the line breaks."
                    },
                    new Dictionary<string, string> { ["role"] = "user", ["content"] = text }
                },
                ["temperature"] = 0
            };

            var request = new HttpRequestMessage(HttpMethod.Post, _settings.Current.OpenAiEndpoint)
            {
                Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
            };
            // A local server such as Ollama needs no key, so the header is sent only with one.
            string key = _settings.GetOpenAiApiKey();
            if (!string.IsNullOrWhiteSpace(key))
            {
                request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + key);
            }

            return await SendAsync(request, "OpenAI", root => (
                root.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString()!,
                string.Equals(src, "auto", StringComparison.OrdinalIgnoreCase) ? string.Empty : src), ct);
        }

        /// <summary>
        /// Sends the request and reads the JSON reply with the provider's reader. An error status
        /// or a reply of another shape becomes a TranslationFailedException with a message for the
        /// user.
        /// </summary>
        private async Task<(string Translated, string Detected)> SendAsync(HttpRequestMessage request, string serviceName, Func<JsonElement, (string, string)> read, CancellationToken ct)
        {
            using (request)
            using (HttpResponseMessage response = await _http.SendAsync(request, ct))
            {
                string body = await response.Content.ReadAsStringAsync(ct);
                if (!response.IsSuccessStatusCode)
                {
                    int code = (int)response.StatusCode;
                    string message = code switch
                    {
                        401 or 403 => $"{serviceName} отклонил API-ключ (HTTP {code}). Проверьте ключ и адрес в разделе «Перевод».",
                        456 => $"Исчерпан лимит символов {serviceName} (HTTP 456).",
                        _ => $"{serviceName} вернул ошибку HTTP {code}."
                    };
                    throw new TranslationFailedException(message);
                }
                try
                {
                    using JsonDocument doc = JsonDocument.Parse(body);
                    return read(doc.RootElement);
                }
                catch (Exception ex) when (ex is JsonException || ex is InvalidOperationException || ex is KeyNotFoundException || ex is IndexOutOfRangeException)
                {
                    throw new TranslationFailedException($"Не удалось разобрать ответ {serviceName}.");
                }
            }
        }

        /// <summary>
        /// DeepL takes upper-case codes and names Chinese ZH.
        /// </summary>
        private static string ToDeepLCode(string lang)
        {
            return string.Equals(lang, "zh-CN", StringComparison.OrdinalIgnoreCase) ? "ZH" : lang.ToUpperInvariant();
        }

        private static TranslationResult Failure(TranslationProviderType provider, string text, string message)
        {
            return new TranslationResult
            {
                Success = false,
                ErrorMessage = message,
                SourceText = text ?? string.Empty,
                Provider = provider
            };
        }

        /// <summary>
        /// A provider's refusal whose message is shown to the user as it is.
        /// </summary>
        private sealed class TranslationFailedException : Exception
        {
            public TranslationFailedException(string message) : base(message)
            {
            }
        }
    }
}
