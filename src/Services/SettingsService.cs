using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using ScreenTranslator.Constants;
using ScreenTranslator.Models;

namespace ScreenTranslator.Services
{
    /// <summary>
    /// Управляет безопасным хранением, загрузкой и параметризацией пользовательских настроек приложения. 
    /// API-токены шифруются в профиле Windows через Win32 DPAPI.
    /// </summary>
    public sealed class SettingsService
    {
        /// <summary>
        /// Optional logger; every log call is skipped when it is null.
        /// </summary>
        private readonly LoggingService? _logger;
        private readonly string _settingsFilePath;
        private const string StartupRegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string StartupValueName = "ScreenTranslator";

        /// <summary>
        /// Рассчитанный абсолютный путь к файлу профиля пользовательских настроек.
        /// </summary>
        public string SettingsFilePath => _settingsFilePath;


        /// <summary>
        /// Текущий активный экземпляр сериализуемого пользовательского профиля настроек.
        /// </summary>
        public AppSettings Current { get; private set; } = new AppSettings();

        /// <summary>
        /// Конструирует сервис настроек с указанием системной или пользовательской директории размещения конфига.
        /// </summary>
        /// <param name="logger">Системный журнал событий ошибки и успехов записи.</param>
        /// <param name="customFilePath">Абсолютное целевое расположение файла профиля.</param>
        public SettingsService(LoggingService? logger, string? customFilePath = null)
        {
            _logger = logger;
            if (string.IsNullOrWhiteSpace(customFilePath))
            {
                // With no custom path, the profile lives in a "ScreenTranslator" folder under
                // LocalApplicationData. The folder name reuses the autostart value name.
                string appDataDir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), StartupValueName);
                Directory.CreateDirectory(appDataDir);
                _settingsFilePath = Path.Combine(appDataDir, "settings.json");
            }
            else
            {
                string? dir = Path.GetDirectoryName(customFilePath);
                // A custom path's directory is created up front. A bare file name has no directory
                // and is used relative to the working directory.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                _settingsFilePath = customFilePath;
            }
        }

        /// <summary>
        /// Load and Save serialize on this lock. The key setters and getters do not take it.
        /// </summary>
        private readonly object _sync = new object();

        /// <summary>
        /// Загружает настройки из локального JSON-файла профиля. При отсутствии файла создаёт профиль по умолчанию.
        /// </summary>
        public void Load()
        {
            lock (_sync)
            {
                try
                {
                    // When the file is missing, defaults are written straight away. SaveInternal
                    // is called directly because the lock is already held.
                    if (!File.Exists(_settingsFilePath))
                    {
                        Current = new AppSettings();
                        SaveInternal();
                        return;
                    }

                    byte[] bytes = File.ReadAllBytes(_settingsFilePath);
                    using (var ms = new MemoryStream(bytes))
                    {
                        var serializer = new DataContractJsonSerializer(typeof(AppSettings));
                        // If the JSON deserializes to something other than AppSettings, Current
                        // keeps its previous value.
                        if (serializer.ReadObject(ms) is AppSettings loaded)
                        {
                            // Values that are missing or out of range in the file are repaired
                            // before the profile becomes current.
                            EnsureDefaults(loaded);
                            Current = loaded;
                            _logger?.Info("SettingsService", "Настройки успешно загружены.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger?.Error("SettingsService", "Не удалось загрузить настройки, используются значения по умолчанию", ex);
                    // Read or parse failures leave defaults only in memory. The broken file is not
                    // overwritten until the next Save.
                    Current = new AppSettings();
                }
            }
        }

        /// <summary>
        /// Сериализует и безопасно сохраняет текущие настройки профиля на твердый диск.
        /// </summary>
        public void Save()
        {
            lock (_sync)
            {
                SaveInternal();
            }
        }

        private void SaveInternal()
        {
            try
            {
                string? dir = Path.GetDirectoryName(_settingsFilePath);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // The JSON is built in memory first, so the file is written with a single
                // WriteAllBytes call.
                using (var ms = new MemoryStream())
                {
                    var serializer = new DataContractJsonSerializer(typeof(AppSettings));
                    serializer.WriteObject(ms, Current);
                    File.WriteAllBytes(_settingsFilePath, ms.ToArray());
                    _logger?.Info("SettingsService", "Настройки сохранены на диск.");
                }
            }
            catch (Exception ex)
            {
                // Save failures are only logged, so callers cannot tell whether the write
                // succeeded.
                _logger?.Error("SettingsService", "Ошибка сохранения настроек", ex);
            }
        }

        /// <summary>
        /// Шифрует DeepL-ключ через DPAPI и записывает его в профиль.
        /// </summary>
        public void SetDeepLApiKey(string? plainKey)
        {
            // The key is changed only in memory and persists only after Save is called.
            Current.EncryptedDeepLApiKey = EncryptSecret(plainKey);
        }

        /// <summary>
        /// Извлекает и расшифровывает API-ключ DeepL из текущего профиля.
        /// </summary>
        public string GetDeepLApiKey()
        {
            // Returns an empty string both when no key is stored and when decryption fails.
            return DecryptSecret(Current.EncryptedDeepLApiKey);
        }

        /// <summary>
        /// Шифрует OpenAI-ключ через DPAPI и записывает его в профиль.
        /// </summary>
        public void SetOpenAiApiKey(string? plainKey)
        {
            Current.EncryptedOpenAiApiKey = EncryptSecret(plainKey);
        }

        /// <summary>
        /// Извлекает и расшифровывает API-ключ OpenAI из текущего профиля.
        /// </summary>
        public string GetOpenAiApiKey()
        {
            return DecryptSecret(Current.EncryptedOpenAiApiKey);
        }

        /// <summary>
        /// Регистрирует или удаляет запись в реестре Windows Autostart (HKCU), запуская приложение с флагом --minimized.
        /// </summary>
        public void ApplyStartupSetting(bool enable)
        {
            try
            {
                // The value is written to the per-user Run key, so no elevation is needed. If the
                // key cannot be opened, nothing changes.
                using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(StartupRegistryPath, writable: true))
                {
                    if (key == null) return;

                    if (enable)
                    {
                        // The process's own executable is used, because the entry assembly is a
                        // .dll that Windows cannot start. When its path is null, the main module
                        // path is used instead. If both are unavailable, no value is written.
                        string? exePath = System.Environment.ProcessPath
                                          ?? ProcessExecutablePath();
                        if (!string.IsNullOrEmpty(exePath))
                        {
                            // The path is quoted so that folders with spaces still launch
                            // correctly, and the --minimized argument follows it.
                            key.SetValue(StartupValueName, $"\"{exePath}\" --minimized");
                            _logger?.Info("SettingsService", "Автозапуск с Windows включён.");
                        }
                    }
                    else
                    {
                        // The value is deleted only if present, so disabling an already disabled
                        // autostart logs nothing.
                        if (key.GetValue(StartupValueName) != null)
                        {
                            key.DeleteValue(StartupValueName, throwOnMissingValue: false);
                            _logger?.Info("SettingsService", "Автозапуск с Windows отключён.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.Error("SettingsService", "Не удалось обновить настройку автозапуска в реестре", ex);
            }
        }

        private static string ProcessExecutablePath()
        {
            try
            {
                // Reading MainModule can throw, for example when access is denied, so any failure
                // becomes an empty path.
                return System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        // ── Приватные утилиты шифрования и валидации ──

        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ScreenTranslator.DPAPI.v1");

        /// <summary>
        /// Blank input is stored as an empty string, which clears the key. Other input is trimmed,
        /// encrypted with DPAPI for the current Windows user using the fixed entropy, and
        /// Base64-encoded. Any failure also yields an empty string.
        /// </summary>
        private static string EncryptSecret(string? plainText)
        {
            if (string.IsNullOrWhiteSpace(plainText)) return string.Empty;
            try
            {
                byte[] plainBytes = Encoding.UTF8.GetBytes(plainText.Trim());
                byte[] cipherBytes = ProtectedData.Protect(plainBytes, Entropy, DataProtectionScope.CurrentUser);
                return System.Convert.ToBase64String(cipherBytes);
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string DecryptSecret(string? encryptedBase64)
        {
            if (string.IsNullOrWhiteSpace(encryptedBase64)) return string.Empty;
            try
            {
                byte[] cipherBytes = System.Convert.FromBase64String(encryptedBase64);
                // Decryption needs the same Windows user and the same entropy bytes. Bad Base64 or
                // data from another profile throws and yields an empty string.
                byte[] plainBytes = ProtectedData.Unprotect(cipherBytes, Entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plainBytes);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Each setting is replaced only when it is missing or outside its accepted range. For
        /// example, an opacity of 0.1 becomes 0.95, a font size of 50 becomes 15, and a capture
        /// width of 100 becomes 460.
        /// </summary>
        private static void EnsureDefaults(AppSettings s)
        {
            if (string.IsNullOrWhiteSpace(s.SourceLanguage)) s.SourceLanguage = "auto";
            if (string.IsNullOrWhiteSpace(s.TargetLanguage)) s.TargetLanguage = "ru";
            if (string.IsNullOrWhiteSpace(s.OverlayFontFamily)) s.OverlayFontFamily = "Segoe UI";
            if (s.OverlayOpacity < 0.25 || s.OverlayOpacity > 1.0) s.OverlayOpacity = 0.95;
            if (s.FixedFontSize < 8 || s.FixedFontSize > 48) s.FixedFontSize = 15;
            // Capture sizes, cache size and timeout are checked only against a lower bound, so
            // large values are kept.
            if (s.CursorCaptureWidth < 120) s.CursorCaptureWidth = 460;
            if (s.CursorCaptureHeight < 50) s.CursorCaptureHeight = 130;
            if (s.MaxCacheEntries < 10) s.MaxCacheEntries = 500;
            if (s.RequestTimeoutSeconds < 2) s.RequestTimeoutSeconds = 8;

            // A hotkey is regenerated when it is absent or has virtual key 0. All three defaults
            // share the same modifier combination.
            if (s.CursorHotkey == null || s.CursorHotkey.VirtualKey == 0)
                s.CursorHotkey = new HotkeyConfig { ActionId = "TranslateCursor", DisplayName = "Перевести текст под курсором", Modifiers = 0x0002 | 0x0004, VirtualKey = 0x54 };

            if (s.RegionHotkey == null || s.RegionHotkey.VirtualKey == 0)
                s.RegionHotkey = new HotkeyConfig { ActionId = "TranslateRegion", DisplayName = "Выделить область для перевода", Modifiers = 0x0002 | 0x0004, VirtualKey = 0x41 };

            if (s.ToggleOverlayHotkey == null || s.ToggleOverlayHotkey.VirtualKey == 0)
                s.ToggleOverlayHotkey = new HotkeyConfig { ActionId = "ToggleOverlay", DisplayName = "Показать или скрыть текущий перевод", Modifiers = 0x0002 | 0x0004, VirtualKey = 0x48 };
        }
    }
}
