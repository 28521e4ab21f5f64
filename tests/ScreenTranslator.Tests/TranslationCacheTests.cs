using System;
using System.Threading;
using ScreenTranslator.Models;
using ScreenTranslator.Services;
using Xunit;

namespace ScreenTranslator.Tests
{
    public sealed class TranslationCacheTests
    {
        private static TranslationResult Result(string translated)
        {
            return new TranslationResult { Success = true, SourceText = "src", TranslatedText = translated, TranslatedLines = { translated }, Provider = TranslationProviderType.GoogleGtx };
        }

        [Fact]
        public void Full_EvictsTheLeastRecentlyUsedEntry()
        {
            var cache = new TranslationCache(2);
            cache.Put(TranslationProviderType.GoogleGtx, "auto", "ru", "one", Result("один"));
            cache.Put(TranslationProviderType.GoogleGtx, "auto", "ru", "two", Result("два"));
            Assert.True(cache.TryGet(TranslationProviderType.GoogleGtx, "auto", "ru", "one", out _));

            cache.Put(TranslationProviderType.GoogleGtx, "auto", "ru", "three", Result("три"));

            Assert.Equal(2, cache.Count);
            Assert.True(cache.TryGet(TranslationProviderType.GoogleGtx, "auto", "ru", "one", out _));
            Assert.False(cache.TryGet(TranslationProviderType.GoogleGtx, "auto", "ru", "two", out _));
            Assert.True(cache.TryGet(TranslationProviderType.GoogleGtx, "auto", "ru", "three", out _));
        }

        [Fact]
        public void ExpiredEntry_IsAMissAndIsRemoved()
        {
            var cache = new TranslationCache(10, TimeSpan.FromMilliseconds(20));
            cache.Put(TranslationProviderType.DeepL, "en", "ru", "hello", Result("привет"));
            Thread.Sleep(60);

            Assert.False(cache.TryGet(TranslationProviderType.DeepL, "en", "ru", "hello", out _));
            Assert.Equal(0, cache.Count);
            Assert.Equal(1, cache.MissCount);
        }

        [Fact]
        public void Key_FoldsWhitespaceAndLanguageCaseButNotTextCaseOrProvider()
        {
            var cache = new TranslationCache();
            cache.Put(TranslationProviderType.GoogleGtx, " EN ", "RU", "  Hello \n  world ", Result("Привет мир"));

            Assert.True(cache.TryGet(TranslationProviderType.GoogleGtx, "en", "ru", "Hello world", out _));
            Assert.False(cache.TryGet(TranslationProviderType.GoogleGtx, "en", "ru", "hello world", out _));
            Assert.False(cache.TryGet(TranslationProviderType.MyMemory, "en", "ru", "Hello world", out _));
        }

        [Fact]
        public void Hit_ReturnsADetachedCopyMarkedFromCache()
        {
            var cache = new TranslationCache();
            cache.Put(TranslationProviderType.GoogleGtx, "auto", "ru", "file", Result("файл"));

            cache.TryGet(TranslationProviderType.GoogleGtx, "auto", "ru", "file", out TranslationResult? first);
            first!.TranslatedLines.Add("changed");
            first.TranslatedText = "changed";
            cache.TryGet(TranslationProviderType.GoogleGtx, "auto", "ru", "file", out TranslationResult? second);

            Assert.True(first.FromCache);
            Assert.Equal("файл", second!.TranslatedText);
            Assert.Single(second.TranslatedLines);
            Assert.Equal(0, second.ElapsedMs);
        }

        [Fact]
        public void FailedResult_IsNotCached()
        {
            var cache = new TranslationCache();
            cache.Put(TranslationProviderType.GoogleGtx, "auto", "ru", "file", new TranslationResult { Success = false });

            Assert.False(cache.TryGet(TranslationProviderType.GoogleGtx, "auto", "ru", "file", out _));
        }
    }
}
