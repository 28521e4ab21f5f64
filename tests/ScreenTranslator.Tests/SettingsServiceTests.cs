using System.IO;
using ScreenTranslator.Models;
using ScreenTranslator.Services;
using Xunit;

namespace ScreenTranslator.Tests
{
    public sealed class SettingsServiceTests
    {
        [Fact]
        public void MissingFile_IsCreatedWithDefaults()
        {
            using var folder = new TempFolder();
            var settings = new SettingsService(null, folder.File("settings.json"));

            settings.Load();

            Assert.True(File.Exists(settings.SettingsFilePath));
            var reloaded = new SettingsService(null, settings.SettingsFilePath);
            reloaded.Load();
            Assert.Equal("auto", reloaded.Current.SourceLanguage);
            Assert.Equal("ru", reloaded.Current.TargetLanguage);
            Assert.Equal(TranslationProviderType.GoogleGtx, reloaded.Current.Provider);
            Assert.Equal(0.95, reloaded.Current.OverlayOpacity);
            Assert.Equal("Ctrl+Shift+T", reloaded.Current.CursorHotkey.ToReadableString());
            Assert.True(reloaded.Current.MinimizeToTrayOnClose);
        }

        [Fact]
        public void OutOfRangeValues_AreRepairedOnLoad()
        {
            using var folder = new TempFolder();
            string path = folder.File("settings.json");
            File.WriteAllText(path, "{\"SourceLanguage\":\" \",\"OverlayOpacity\":0.1,\"FixedFontSize\":50,\"CursorCaptureWidth\":100,\"CursorCaptureHeight\":900,\"MaxCacheEntries\":3,\"RequestTimeoutSeconds\":0,\"RegionHotkey\":{\"ActionId\":\"TranslateRegion\",\"Modifiers\":2,\"VirtualKey\":0}}");
            var settings = new SettingsService(null, path);

            settings.Load();

            AppSettings s = settings.Current;
            Assert.Equal("auto", s.SourceLanguage);
            Assert.Equal(0.95, s.OverlayOpacity);
            Assert.Equal(15, s.FixedFontSize);
            Assert.Equal(460, s.CursorCaptureWidth);
            Assert.Equal(900, s.CursorCaptureHeight);
            Assert.Equal(500, s.MaxCacheEntries);
            Assert.Equal(8, s.RequestTimeoutSeconds);
            Assert.Equal("Ctrl+Shift+A", s.RegionHotkey.ToReadableString());
            Assert.Equal("Ctrl+Shift+H", s.ToggleOverlayHotkey.ToReadableString());
            Assert.True(s.MinimizeToTrayOnClose);
            Assert.Equal("https://api.openai.com/v1/chat/completions", s.OpenAiEndpoint);
        }

        [Fact]
        public void EnumNamesAndEncryptedKeys_SurviveSaveAndLoad()
        {
            using var folder = new TempFolder();
            var settings = new SettingsService(null, folder.File("settings.json"));
            settings.Load();
            settings.Current.ProviderName = nameof(TranslationProviderType.DeepL);
            settings.Current.Theme = AppTheme.Light;
            settings.Current.OverlayBgModeName = nameof(OverlayBackgroundMode.SolidDark);
            settings.SetDeepLApiKey("  secret-deepl-key:fx ");
            settings.Save();

            var reloaded = new SettingsService(null, settings.SettingsFilePath);
            reloaded.Load();

            Assert.Equal(TranslationProviderType.DeepL, reloaded.Current.Provider);
            Assert.Equal(AppTheme.Light, reloaded.Current.Theme);
            Assert.Equal("Light", reloaded.Current.ThemeName);
            Assert.Equal(OverlayBackgroundMode.SolidDark, reloaded.Current.OverlayBgMode);
            Assert.Equal("secret-deepl-key:fx", reloaded.GetDeepLApiKey());
            Assert.DoesNotContain("secret-deepl-key", File.ReadAllText(settings.SettingsFilePath));
        }

        [Fact]
        public void UnknownEnumName_GivesFirstMember()
        {
            var s = new AppSettings { ProviderName = "Yandex", ThemeName = "7", OverlayBgModeName = null };

            Assert.Equal(TranslationProviderType.GoogleGtx, s.Provider);
            Assert.Equal(AppTheme.Dark, s.Theme);
            Assert.Equal(OverlayBackgroundMode.AutoSample, s.OverlayBgMode);
        }

        [Fact]
        public void UnreadableFile_LeavesDefaultsInMemoryAndFileUntouched()
        {
            using var folder = new TempFolder();
            string path = folder.File("settings.json");
            File.WriteAllText(path, "{ not json");
            var settings = new SettingsService(null, path);

            settings.Load();

            Assert.Equal(TranslationProviderType.GoogleGtx, settings.Current.Provider);
            Assert.Equal(460, settings.Current.CursorCaptureWidth);
            Assert.Equal("{ not json", File.ReadAllText(path));
        }

        [Fact]
        public void DamagedKey_ReadsAsEmpty()
        {
            using var folder = new TempFolder();
            var settings = new SettingsService(null, folder.File("settings.json"));
            settings.SetOpenAiApiKey("sk-abcdef123456");
            byte[] damaged = System.Convert.FromBase64String(settings.Current.EncryptedOpenAiApiKey);
            damaged[damaged.Length - 1] ^= 0xFF;
            settings.Current.EncryptedOpenAiApiKey = System.Convert.ToBase64String(damaged);

            Assert.Equal(string.Empty, settings.GetOpenAiApiKey());
        }
    }
}
