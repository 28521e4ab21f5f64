/*
 * Tests TranslationService against an in-process HTTP stub instead of real servers, checking
 * results, errors and request counts. xUnit builds a new instance for each test, so each test gets
 * its own temp folder, settings loaded from it and a translator over the stub. Tests change the
 * provider, keys, endpoint and timeout on _settings.Current after the translator exists, and rely
 * on it reading them at call time. The stub's RequestCount shows whether a call reached a server
 * or ended earlier in validation or the cache.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ScreenTranslator.Models;
using ScreenTranslator.Services;
using ScreenTranslator.Stubs;
using Xunit;

namespace ScreenTranslator.Tests
{
    public sealed class TranslationServiceTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the temp folder exists when the
        /// settings path is built from it.
        /// </summary>
        private readonly TempFolder _folder = new TempFolder();
        private readonly SettingsService _settings;
        private readonly TranslationServersStub _servers = new TranslationServersStub();
        private readonly TranslationService _translator;

        public TranslationServiceTests()
        {
            // Load must come before CreateTranslator, which reads MaxCacheEntries from
            // _settings.Current.
            _settings = new SettingsService(null, _folder.File("settings.json"));
            _settings.Load();
            _translator = CreateTranslator(_servers);
        }

        public void Dispose() => _folder.Dispose();

        /// <summary>
        /// Every translator shares _settings but gets a new cache, so one built here never sees
        /// entries cached by _translator; the handler parameter lets a test swap the stub for
        /// SilentHandler.
        /// </summary>
        private TranslationService CreateTranslator(HttpMessageHandler handler)
        {
            return new TranslationService(new LoggingService(_folder.Path), _settings, new TranslationCache(_settings.Current.MaxCacheEntries), handler);
        }

        [Fact]
        public async Task GoogleGtx_TranslatesAndReportsDetectedLanguage()
        {
            TranslationResult res = await _translator.TranslateAsync("Hello world", "auto", "ru", CancellationToken.None);

            // Passing ErrorMessage as the message makes a failed run show why the service reported
            // failure.
            Assert.True(res.Success, res.ErrorMessage);
            Assert.Equal("Привет мир", res.TranslatedText);
            Assert.Equal("en", res.DetectedSourceLanguage);
            Assert.Equal(TranslationProviderType.GoogleGtx, res.Provider);
        }

        [Fact]
        public async Task MyMemory_ReplacesAutoSourceWithTheOcrChoice()
        {
            // The provider is chosen by the enum member's name as a string.
            _settings.Current.ProviderName = nameof(TranslationProviderType.MyMemory);

            // Both calls pass "auto", yet each is expected in the right direction and the first
            // reports "en", so the service must pick a concrete source language before calling
            // MyMemory.
            TranslationResult toRussian = await _translator.TranslateAsync("Open file", "auto", "ru", CancellationToken.None);
            TranslationResult toEnglish = await _translator.TranslateAsync("Открыть файл", "auto", "en", CancellationToken.None);

            Assert.True(toRussian.Success, toRussian.ErrorMessage);
            Assert.Equal("Открыть файл", toRussian.TranslatedText);
            Assert.Equal("en", toRussian.DetectedSourceLanguage);
            Assert.True(toEnglish.Success, toEnglish.ErrorMessage);
            Assert.Equal("Open file", toEnglish.TranslatedText);
        }

        [Fact]
        public async Task DeepL_FreeKeyIsAcceptedOnlyAtTheFreeEndpoint()
        {
            _settings.Current.ProviderName = nameof(TranslationProviderType.DeepL);
            // Save then Load sends the key through settings.json, so the test covers the stored
            // key rather than only the in-memory value.
            _settings.SetDeepLApiKey("0f1e2d3c-test:fx");
            _settings.Save();
            _settings.Load();

            _settings.Current.DeepLUseFreeEndpoint = true;
            TranslationResult free = await _translator.TranslateAsync("Save settings", "en", "ru", CancellationToken.None);
            _settings.Current.DeepLUseFreeEndpoint = false;
            TranslationResult pro = await _translator.TranslateAsync("Open settings", "en", "ru", CancellationToken.None);

            Assert.True(free.Success, free.ErrorMessage);
            Assert.Equal("Сохранить настройки", free.TranslatedText);
            Assert.Equal("en", free.DetectedSourceLanguage);
            // The stub answers the same key with HTTP 403 once the free endpoint is off, and the
            // service must surface that status in its message.
            Assert.False(pro.Success);
            Assert.Contains("HTTP 403", pro.ErrorMessage);
        }

        [Fact]
        public async Task DeepL_WithoutKey_FailsWithoutRequest()
        {
            _settings.Current.ProviderName = nameof(TranslationProviderType.DeepL);

            TranslationResult res = await _translator.TranslateAsync("Hello", "auto", "ru", CancellationToken.None);

            Assert.False(res.Success);
            Assert.Contains("DeepL", res.ErrorMessage);
            // A count of zero shows the missing key is rejected before any HTTP call.
            Assert.Equal(0, _servers.RequestCount);
        }

        [Fact]
        public async Task OpenAiCompatible_UsesSavedKeyAndTargetLanguage()
        {
            _settings.Current.ProviderName = nameof(TranslationProviderType.OpenAiCompatible);
            // Here the source language is explicit rather than "auto".
            _settings.SetOpenAiApiKey("sk-test-0123456789");
            _settings.Save();
            _settings.Load();

            TranslationResult res = await _translator.TranslateAsync("Привет, мир!", "ru", "en", CancellationToken.None);

            Assert.True(res.Success, res.ErrorMessage);
            Assert.Equal("Hello, world!", res.TranslatedText);
        }

        [Fact]
        public async Task TranslateRecognition_FillsPerLineTranslations()
        {
            var ocr = new OcrRecognitionResult
            {
                Success = true,
                FullText = "Open file" + Environment.NewLine + "Save settings",
                Lines = new List<RecognizedTextLine>
                {
                    new RecognizedTextLine { Text = "Open file" },
                    new RecognizedTextLine { Text = "Save settings" }
                }
            };

            // The call passes no languages, so they come from settings; the assertions below show
            // it also writes each line's translation back into the OCR lines it was given.
            TranslationResult res = await _translator.TranslateRecognitionAsync(ocr, CancellationToken.None);

            Assert.True(res.Success, res.ErrorMessage);
            Assert.Equal(new[] { "Открыть файл", "Сохранить настройки" }, res.TranslatedLines);
            Assert.Equal("Открыть файл", ocr.Lines[0].TranslatedText);
            Assert.Equal("Сохранить настройки", ocr.Lines[1].TranslatedText);
        }

        [Fact]
        public async Task RepeatedRequest_IsAnsweredFromCacheWithoutRequest()
        {
            var ocr = new OcrRecognitionResult { Success = true, FullText = "Screen text", Lines = new List<RecognizedTextLine> { new RecognizedTextLine { Text = "Screen text" } } };

            TranslationResult first = await _translator.TranslateRecognitionAsync(ocr, CancellationToken.None);
            // Identical input on the same translator should hit the cache, leaving exactly one
            // request on the stub.
            TranslationResult second = await _translator.TranslateRecognitionAsync(ocr, CancellationToken.None);

            Assert.False(first.FromCache);
            Assert.True(second.FromCache);
            Assert.Equal(first.TranslatedText, second.TranslatedText);
            Assert.Equal(1, _servers.RequestCount);
        }

        [Fact]
        public async Task ProviderCheck_SendsEveryRequestDespiteCache()
        {
            _settings.Current.ProviderName = nameof(TranslationProviderType.DeepL);
            // The key is set without Save and Load, so the in-memory value must be enough.
            _settings.SetDeepLApiKey("0f1e2d3c-test:fx");

            TranslationResult first = await _translator.TranslateAsync("Save settings", "en", "ru", CancellationToken.None);
            _settings.Current.DeepLUseFreeEndpoint = false;
            // Text and languages match the first call, so a cache hit would make this succeed; the
            // 403 and a count of 2 show the endpoint change leads to a new request.
            TranslationResult second = await _translator.TranslateAsync("Save settings", "en", "ru", CancellationToken.None);

            Assert.True(first.Success, first.ErrorMessage);
            Assert.Contains("HTTP 403", second.ErrorMessage);
            Assert.Equal(2, _servers.RequestCount);
        }

        [Fact]
        public async Task BlankText_FailsWithoutRequest()
        {
            // Whitespace-only input, newline included, counts as blank and is rejected before any
            // request.
            TranslationResult res = await _translator.TranslateAsync("  \n ", "auto", "ru", CancellationToken.None);

            Assert.False(res.Success);
            Assert.False(string.IsNullOrEmpty(res.ErrorMessage));
            Assert.Equal(0, _servers.RequestCount);
        }

        [Fact]
        public async Task SilentServer_TimesOutAsFailedResult()
        {
            // The timeout is set before the translator is created; the expected text must include
            // the 1-second value, and a timeout ends as a failed result, not an exception.
            _settings.Current.RequestTimeoutSeconds = 1;
            TranslationService translator = CreateTranslator(new SilentHandler());

            TranslationResult res = await translator.TranslateAsync("Hello", "auto", "ru", CancellationToken.None);

            Assert.False(res.Success);
            Assert.Contains("1 с", res.ErrorMessage);
        }

        [Fact]
        public async Task CallerCancellation_IsThrown()
        {
            TranslationService translator = CreateTranslator(new SilentHandler());
            // Unlike the timeout, cancellation from the caller's token after 100 ms must
            // propagate; ThrowsAnyAsync also accepts derived types such as TaskCanceledException.
            using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(100));

            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => translator.TranslateAsync("Hello", "auto", "ru", cts.Token));
        }

        /// <summary>
        /// A server that never answers.
        /// </summary>
        private sealed class SilentHandler : HttpMessageHandler
        {
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // An infinite delay ends only when the token is cancelled, which throws, so the
                // return below only satisfies the signature.
                await Task.Delay(Timeout.Infinite, cancellationToken);
                return new HttpResponseMessage();
            }
        }
    }
}
