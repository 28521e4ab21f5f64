using System.IO;
using System.Linq;
using ScreenTranslator.Services;
using Xunit;

namespace ScreenTranslator.Tests
{
    public sealed class LoggingServiceTests
    {
        [Fact]
        public void Secrets_AreMaskedInMemoryAndFile()
        {
            using var folder = new TempFolder();
            var logger = new LoggingService(folder.Path);

            logger.Info("Test", "Authorization: Bearer abc.def-123 | DeepL-Auth-Key 0f1e:fx | url?api_key = XYZ&x=1 | key sk-abcdef123456");

            string line = logger.GetRecentLogs().Single();
            Assert.Contains("Bearer [REDACTED]", line);
            Assert.Contains("DeepL-Auth-Key [REDACTED]", line);
            Assert.Contains("api_key=[REDACTED]&x=1", line);
            Assert.DoesNotContain("abc.def", line);
            Assert.DoesNotContain("0f1e", line);
            Assert.DoesNotContain("XYZ", line);
            Assert.DoesNotContain("abcdef123456", line);
            Assert.Contains(line, File.ReadAllText(logger.LogFilePath));
        }

        [Fact]
        public void Memory_KeepsTheLatest250Lines()
        {
            using var folder = new TempFolder();
            var logger = new LoggingService(folder.Path);

            for (int i = 0; i < 260; i++) logger.Warn("Test", "line " + i);

            var lines = logger.GetRecentLogs();
            Assert.Equal(250, lines.Count);
            Assert.EndsWith("line 10", lines[0]);
            Assert.EndsWith("line 259", lines[249]);
        }

        [Fact]
        public void FilePast2MB_IsRotatedToOld()
        {
            using var folder = new TempFolder();
            var logger = new LoggingService(folder.Path);
            File.WriteAllText(logger.LogFilePath, new string('x', 2 * 1024 * 1024 + 1));
            File.WriteAllText(logger.LogFilePath + ".old", "previous");

            logger.Error("Test", "after rotation");

            Assert.Equal(2 * 1024 * 1024 + 1, new FileInfo(logger.LogFilePath + ".old").Length);
            Assert.Contains("after rotation", File.ReadAllText(logger.LogFilePath));
            Assert.True(new FileInfo(logger.LogFilePath).Length < 1024);
        }
    }
}
