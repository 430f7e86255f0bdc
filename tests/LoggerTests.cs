using System;
using System.Globalization;
using System.IO;
using Microsoft.Win32;
using Utility;
using Xunit;

namespace Tests
{
    public class LoggerTests : IDisposable
    {
        private readonly string app = "Test" + Guid.NewGuid().ToString("N");
        private string Key => @"SOFTWARE\SollaNo\" + app;
        private string Folder => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\PenPower\" + app + @"\";
        private string LogFile => Folder + "test" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".txt";

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(Key, false);
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        }

        [Fact]
        public void DefaultLevelIsStoredAndMoreVerboseMessagesAreDropped()
        {
            var logger = new Logger(app);
            using (var key = Registry.CurrentUser.OpenSubKey(Key))
            {
                Assert.Equal(2, key.GetValue("LogLevel"));
            }

            logger.WriteLog("test.txt", LOG_LEVEL.ERROR, "first message");
            logger.WriteLog("test.txt", LOG_LEVEL.WARN, "second message");
            logger.WriteLog("test.txt", LOG_LEVEL.INFO, "third message");

            var text = File.ReadAllText(LogFile);
            Assert.Contains("first message", text);
            Assert.Contains("second message", text);
            Assert.DoesNotContain("third message", text);
            Assert.Equal(LOG_LEVEL.WARN, logger.GetLogLevelNow());
        }

        [Fact]
        public void StoredLevelIsKept()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(Key))
            {
                key.SetValue("LogLevel", 4, RegistryValueKind.DWord);
            }

            new Logger(app).WriteLog("test.txt", LOG_LEVEL.DEBUG, "trace message");

            Assert.Contains("trace message", File.ReadAllText(LogFile));
        }
    }
}
