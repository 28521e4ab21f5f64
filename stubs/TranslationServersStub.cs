/*
 * Stand-in for the four remote translation services (Google GTX, MyMemory, DeepL and an
 * OpenAI-compatible chat endpoint), used by the tests as TranslationService's HttpMessageHandler so
 * that nothing reaches the internet. Each request is answered in its service's format from what it
 * carries (query, JSON body, headers): the text is translated word by word between English and
 * Russian with a small word list, unknown words are kept, and the source language is detected from
 * the script. It checks what the real services check: DeepL wants a DeepL-Auth-Key header, a Free
 * key (ending in ":fx") only at the free address and any other key only at the Pro address;
 * MyMemory refuses "auto" as a source; api.openai.com wants a Bearer key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace ScreenTranslator.Stubs
{
    public sealed class TranslationServersStub : HttpMessageHandler
    {
        private static readonly Dictionary<string, string> EnglishToRussian = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["hello"] = "привет",
            ["world"] = "мир",
            ["open"] = "открыть",
            ["save"] = "сохранить",
            ["file"] = "файл",
            ["settings"] = "настройки",
            ["screen"] = "экран",
            ["text"] = "текст",
            ["translation"] = "перевод",
            ["visual"] = "визуальный",
            ["works"] = "работает",
            ["accurately"] = "точно"
        };

        private static readonly Dictionary<string, string> RussianToEnglish = EnglishToRussian
            .ToDictionary(p => p.Value, p => p.Key, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Every request that reached the stand-in, so a test can tell whether one was sent.
        /// </summary>
        public int RequestCount { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            RequestCount++;
            Uri uri = request.RequestUri!;
            string body = request.Content != null ? await request.Content.ReadAsStringAsync(cancellationToken) : string.Empty;

            switch (uri.Host)
            {
                case "translate.googleapis.com":
                    return AnswerGoogle(HttpUtility.ParseQueryString(uri.Query));
                case "api.mymemory.translated.net":
                    return AnswerMyMemory(HttpUtility.ParseQueryString(uri.Query));
                case "api-free.deepl.com":
                case "api.deepl.com":
                    return AnswerDeepL(request, uri, JsonNode.Parse(body)!);
            }
            if (uri.AbsolutePath.EndsWith("/chat/completions", StringComparison.Ordinal))
            {
                return AnswerOpenAi(request, uri, JsonNode.Parse(body)!);
            }
            return new HttpResponseMessage(HttpStatusCode.NotFound);
        }

        /// <summary>
        /// [[[translated line, source line, null, null, 1], ...], null, detected language]
        /// </summary>
        private static HttpResponseMessage AnswerGoogle(System.Collections.Specialized.NameValueCollection query)
        {
            string text = query["q"] ?? string.Empty;
            var segments = new JsonArray();
            foreach (string line in Regex.Split(text, @"(?<=\n)"))
            {
                if (line.Length == 0) continue;
                segments.Add(new JsonArray(Translate(line, query["tl"]!), line, null, null, 1));
            }
            return Json(HttpStatusCode.OK, new JsonArray(segments, null, Detect(text)));
        }

        private static HttpResponseMessage AnswerMyMemory(System.Collections.Specialized.NameValueCollection query)
        {
            string text = query["q"] ?? string.Empty;
            string[] pair = (query["langpair"] ?? string.Empty).Split('|');
            if (pair.Length != 2 || pair[0].Length < 2 || pair[0].Equals("auto", StringComparison.OrdinalIgnoreCase))
            {
                return Json(HttpStatusCode.OK, new JsonObject
                {
                    ["responseData"] = new JsonObject { ["translatedText"] = "INVALID SOURCE LANGUAGE" },
                    ["responseStatus"] = "403",
                    ["responseDetails"] = "INVALID SOURCE LANGUAGE"
                });
            }
            return Json(HttpStatusCode.OK, new JsonObject
            {
                ["responseData"] = new JsonObject { ["translatedText"] = Translate(text, pair[1]) },
                ["responseStatus"] = 200,
                ["responseDetails"] = ""
            });
        }

        private static HttpResponseMessage AnswerDeepL(HttpRequestMessage request, Uri uri, JsonNode body)
        {
            string auth = request.Headers.TryGetValues("Authorization", out var values) ? values.First() : string.Empty;
            if (!auth.StartsWith("DeepL-Auth-Key ", StringComparison.Ordinal))
            {
                return Json(HttpStatusCode.Forbidden, new JsonObject { ["message"] = "Missing authentication" });
            }
            bool freeKey = auth.EndsWith(":fx", StringComparison.Ordinal);
            bool freeHost = uri.Host == "api-free.deepl.com";
            if (freeKey != freeHost)
            {
                return Json(HttpStatusCode.Forbidden, new JsonObject { ["message"] = "Wrong endpoint for this key" });
            }

            string target = body["target_lang"]!.GetValue<string>();
            var translations = new JsonArray();
            foreach (JsonNode? text in body["text"]!.AsArray())
            {
                string source = text!.GetValue<string>();
                translations.Add(new JsonObject
                {
                    ["detected_source_language"] = Detect(source).ToUpperInvariant(),
                    ["text"] = Translate(source, target)
                });
            }
            return Json(HttpStatusCode.OK, new JsonObject { ["translations"] = translations });
        }

        /// <summary>
        /// The target language is the quoted code in the system message; the text is the user
        /// message.
        /// </summary>
        private static HttpResponseMessage AnswerOpenAi(HttpRequestMessage request, Uri uri, JsonNode body)
        {
            string auth = request.Headers.TryGetValues("Authorization", out var values) ? values.First() : string.Empty;
            if (uri.Host == "api.openai.com" && !auth.StartsWith("Bearer ", StringComparison.Ordinal))
            {
                return Json(HttpStatusCode.Unauthorized, new JsonObject { ["error"] = new JsonObject { ["message"] = "No API key provided." } });
            }

            string system = string.Empty;
            string user = string.Empty;
            foreach (JsonNode? message in body["messages"]!.AsArray())
            {
                string content = message!["content"]!.GetValue<string>();
                if (message["role"]!.GetValue<string>() == "system") system = content;
                else user = content;
            }
            string target = Regex.Match(system, "\"([A-Za-z-]+)\"").Groups[1].Value;

            return Json(HttpStatusCode.OK, new JsonObject
            {
                ["model"] = body["model"]!.GetValue<string>(),
                ["choices"] = new JsonArray(new JsonObject
                {
                    ["index"] = 0,
                    ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = Translate(user, target) },
                    ["finish_reason"] = "stop"
                })
            });
        }

        /// <summary>
        /// Replaces each known word, keeping a leading capital; spaces, punctuation and line breaks
        /// stay as they are.
        /// </summary>
        private static string Translate(string text, string targetLang)
        {
            Dictionary<string, string> words = targetLang.StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? EnglishToRussian
                : targetLang.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? RussianToEnglish
                : new Dictionary<string, string>();

            return Regex.Replace(text, @"\p{L}+", m =>
            {
                if (!words.TryGetValue(m.Value, out string? word)) return m.Value;
                return char.IsUpper(m.Value[0]) ? char.ToUpperInvariant(word[0]) + word.Substring(1) : word;
            });
        }

        private static string Detect(string text)
        {
            return Regex.IsMatch(text, @"\p{IsCyrillic}") ? "ru" : "en";
        }

        private static HttpResponseMessage Json(HttpStatusCode status, JsonNode body)
        {
            return new HttpResponseMessage(status)
            {
                Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
            };
        }
    }
}
