/*
 * Caches successful translation results in memory under a key built from provider, languages and
 * whitespace-normalized text. A dictionary gives direct access to nodes of a linked list whose
 * front is the most recently used entry and whose tail is evicted first once MaxEntries is
 * reached. Expired entries are dropped lazily when TryGet finds them, not by a timer. Every read
 * and write of the dictionary, the list and the counters happens under one lock, and results are
 * copied both when stored and when returned.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using ScreenTranslator.Models;

namespace ScreenTranslator.Services
{
    /// <summary>
    /// Потокобезопасный кэш переведённого текста с реализацией LRU (Least Recently Used)
    /// Поддерживает срок годности записей (TTL), метод нормализации текста и O(1) производительность.
    /// </summary>
    public sealed class TranslationCache
    {
        /// <summary>
        /// Values are the list nodes themselves, so a hit can be moved to the front without
        /// searching the list.
        /// </summary>
        private readonly Dictionary<string, LinkedListNode<CacheNode>> _map;
        /// <summary>
        /// First node is the most recently used entry; Last is the next one to be evicted.
        /// </summary>
        private readonly LinkedList<CacheNode> _lruList;
        /// <summary>
        /// Age is measured from CreatedUtc, which only Put sets, so a cache hit does not extend an
        /// entry's lifetime.
        /// </summary>
        private readonly TimeSpan _ttl;
        /// <summary>
        /// The dictionary and the list must always be changed together under this lock, or an entry
        /// could exist in one but not the other.
        /// </summary>
        private readonly object _sync = new object();

        /// <summary>
        /// Matches any run of whitespace, including line breaks, so multi-line OCR text collapses
        /// to single spaces.
        /// </summary>
        private static readonly Regex WhitespaceRegex = new Regex(@"\s+", RegexOptions.Compiled);

        /// <summary>
        /// Максимальное количество записей в памяти
        /// </summary>
        public int MaxEntries { get; set; }

        /// <summary>
        /// Кэш-попадания (успешные извлечения)
        /// </summary>
        public int HitCount { get; private set; }

        /// <summary>
        /// Кэш-промахи
        /// </summary>
        public int MissCount { get; private set; }

        /// <summary>
        /// Количество текущих записей в памяти
        /// </summary>
        public int Count
        {
            get
            {
                lock (_sync)
                {
                    return _map.Count;
                }
            }
        }

        public TranslationCache(int maxEntries = 500, TimeSpan? ttl = null)
        {
            // Values below 1 become 1, e.g. 0 gives a one-entry cache.
            MaxEntries = Math.Max(1, maxEntries);
            _ttl = ttl ?? TimeSpan.FromHours(6);
            // Ordinal comparison, so text that differs only in letter case produces different
            // keys; only the language codes are lowercased.
            _map = new Dictionary<string, LinkedListNode<CacheNode>>(StringComparer.Ordinal);
            _lruList = new LinkedList<CacheNode>();
        }

        /// <summary>
        /// Нормализованный генератор ключа кэша (снимает аккуратно различия по регистрам и лишним пробелам)
        /// </summary>
        public static string BuildNormalizedKey(TranslationProviderType provider, string? sourceLang, string targetLang, string text)
        {
            // Example: "  Hello \n  world " becomes "Hello world", giving a key such as
            // "<provider>|auto|ru|Hello world".
            string normalizedText = WhitespaceRegex.Replace((text ?? string.Empty).Trim(), " ");
            // A null source becomes "auto" and a null target becomes "ru", and both are
            // lowercased, so " EN " and "en" share a key.
            string src = (sourceLang ?? "auto").Trim().ToLowerInvariant();
            string tgt = (targetLang ?? "ru").Trim().ToLowerInvariant();
            return $"{provider}|{src}|{tgt}|{normalizedText}";
        }

        /// <summary>
        /// Попытка извлечь запись из кэша. Освобождает устаревшие записи по TTL
        /// </summary>
        public bool TryGet(TranslationProviderType provider, string? sourceLang, string targetLang, string? text, out TranslationResult? result)
        {
            result = null;
            // Blank text is rejected before locking and counts as neither a hit nor a miss.
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string key = BuildNormalizedKey(provider, sourceLang, targetLang, text);
            lock (_sync)
            {
                if (_map.TryGetValue(key, out var node))
                {
                    // TTL проверка
                    if (DateTime.UtcNow - node.Value.CreatedUtc > _ttl)
                    {
                        // An expired entry is removed when it is looked up and counted as a miss;
                        // entries nobody asks for stay until evicted or cleared.
                        _lruList.Remove(node);
                        _map.Remove(key);
                        MissCount++;
                        return false;
                    }

                    // Перемещаем узел в начало списка (Most Recently Used)
                    _lruList.Remove(node);
                    // Moving the node to the front protects it from the next eviction.
                    _lruList.AddFirst(node);

                    HitCount++;
                    // Возвращаем копию результата, помеченную как FromCache = true
                    var cached = node.Value.Value!;
                    // A fresh object with its own line list is returned, so the caller cannot
                    // change the cached entry; ElapsedMs is 0 because no translation work was
                    // done.
                    result = new TranslationResult
                    {
                        Success = cached.Success,
                        SourceText = cached.SourceText,
                        TranslatedText = cached.TranslatedText,
                        TranslatedLines = new List<string>(cached.TranslatedLines),
                        DetectedSourceLanguage = cached.DetectedSourceLanguage,
                        TargetLanguage = cached.TargetLanguage,
                        Provider = cached.Provider,
                        FromCache = true,
                        ElapsedMs = 0
                    };
                    return true;
                }

                MissCount++;
                return false;
            }
        }

        /// <summary>
        /// Добавить запись в кэш, удаляя наименее недавно использованные записи при переполнении
        /// </summary>
        public void Put(TranslationProviderType provider, string? sourceLang, string targetLang, string? text, TranslationResult result)
        {
            // Failed results and blank text are never cached, so a failing request is retried on
            // the next call.
            if (string.IsNullOrWhiteSpace(text) || result == null || !result.Success)
            {
                return;
            }

            string key = BuildNormalizedKey(provider, sourceLang, targetLang, text);
            lock (_sync)
            {
                // Если уже существует, обновляем значение
                if (_map.TryGetValue(key, out var existing))
                {
                    // Overwriting stores a new clone and resets CreatedUtc, which restarts the
                    // TTL; the count is unchanged, so nothing is evicted.
                    existing.Value.Value = CloneResult(result);
                    existing.Value.CreatedUtc = DateTime.UtcNow;
                    _lruList.Remove(existing);
                    _lruList.AddFirst(existing);
                    return;
                }

                // Вытесняем лишние записи
                while (_map.Count >= MaxEntries && _lruList.Last != null)
                {
                    // Evicts from the tail until there is room for one more entry; with MaxEntries
                    // 500 and 500 entries, one is removed. The Last check ends the loop even if
                    // MaxEntries was later set to 0 or below.
                    var evicted = _lruList.Last!;
                    _lruList.RemoveLast();
                    // The key stored in the node is what lets a list eviction remove the matching
                    // dictionary entry.
                    _map.Remove(evicted.Value.Key!);
                }

                var node = new CacheNode
                {
                    Key = key,
                    Value = CloneResult(result),
                    CreatedUtc = DateTime.UtcNow
                };

                var newNode = new LinkedListNode<CacheNode>(node);
                // The new node goes to the front and the dictionary points at that same node
                // object.
                _lruList.AddFirst(newNode);
                _map[key] = newNode;
            }
        }

        public void Clear()
        {
            lock (_sync)
            {
                _map.Clear();
                _lruList.Clear();
                // The hit and miss statistics are reset together with the entries.
                HitCount = 0;
                MissCount = 0;
            }
        }

        /// <summary>
        /// Stores a detached copy with FromCache false; a null line list becomes an empty list, so
        /// TryGet can always copy it.
        /// </summary>
        private static TranslationResult CloneResult(TranslationResult r)
        {
            return new TranslationResult
            {
                Success = r.Success,
                SourceText = r.SourceText,
                TranslatedText = r.TranslatedText,
                TranslatedLines = r.TranslatedLines != null ? new List<string>(r.TranslatedLines) : new List<string>(),
                DetectedSourceLanguage = r.DetectedSourceLanguage,
                TargetLanguage = r.TargetLanguage,
                Provider = r.Provider,
                FromCache = false,
                ElapsedMs = r.ElapsedMs
            };
        }

        private sealed class CacheNode
        {
            public string? Key { get; set; }
            public TranslationResult? Value { get; set; }
            public DateTime CreatedUtc { get; set; }
        }
    }
}
