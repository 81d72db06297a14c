/*
 * Checks the Logger's file output together with the log-message and locale lookups. Each test
 * calls TestFiles.SetSettingsFolderAside when constructed and passes its result to
 * RestoreSettingsFolder in Dispose. A test therefore has no settings file unless it writes one, as
 * the settings-file test does. The log name carries a fresh GUID so runs never share a file. Log
 * files are written coded and read back through TestFiles.DecodedLogLines.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Torlalor.UpdateManager;
using Torlalor.UpdateManager.Errors;
using Torlalor.UpdateManager.Utilities;
using Xunit;

namespace UpdateLib.Tests
{
    public class LoggerTests : IDisposable
    {
        private readonly string missingSettingsFolder = TestFiles.SetSettingsFolderAside();
        private readonly string logName = "LoggerTest" + Guid.NewGuid().ToString("N");

        public void Dispose()
        {
            TestFiles.RestoreSettingsFolder(missingSettingsFolder);
        }

        [Fact]
        public void Logger_WritesCodedLinesIntoTheSettingsFolderWhileOpen()
        {
            var logger = new Logger();

            // TryLog returns false and writes nothing before OpenLogger and after CloseLogger.
            // While the logger is open, a null sender is written as No Sender Specified and an
            // ErrorException by its error number.
            Assert.False(logger.TryLog(this, "before opening"));
            logger.OpenLogger(logName);
            logger.Log(this, "checked {0} products", 3);
            Assert.True(logger.TryLog(null, new ErrorException(ModelErrors.CDIsNotFound)));
            logger.CloseLogger();
            Assert.False(logger.TryLog(this, "after closing"));

            // Without a settings file the log goes into the settings folder as the name plus .log.
            // The regex below fixes the line format: a millisecond timestamp, the sender's class
            // name and the message, joined by double colons.
            string logFile = Path.Combine(UpdateManagerConstants.SettingsFolder, logName + ".log");
            Assert.Equal(logName + ".log", logger.LogFilename);
            string[] lines = TestFiles.DecodedLogLines(logFile);
            Assert.Contains("* SOFTWARE UPDATE MANAGER - DEBUG LOG", lines);
            Assert.Contains(lines, l => Regex.IsMatch(l, @"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}::LoggerTests::checked 3 products$"));
            Assert.Contains(lines, l => l.Contains("::No Sender Specified::Error Number: 3023"));
            Assert.DoesNotContain(lines, l => l.Contains("before opening") || l.Contains("after closing"));
        }

        [Fact]
        public void Logger_ObeysTheLoggerSettingsFile()
        {
            // A settings file with TimeStampedFileName makes OpenLogger put the current date, as
            // yyyy_MM_dd, between the name and .log.
            Directory.CreateDirectory(UpdateManagerConstants.SettingsFolder);
            using (var settings = File.Create(UpdateManagerConstants.SettingsFilePath))
            {
                new XmlSerializer(typeof(LoggerSettings)).Serialize(settings, new LoggerSettings { LogToFile = true, TimeStampedFileName = true });
            }
            var logger = new Logger();

            logger.OpenLogger(logName);
            logger.Log(this, "stamped");
            logger.CloseLogger();

            string expected = logName + "." + DateTime.Now.ToString("yyyy_MM_dd", CultureInfo.InvariantCulture) + ".log";
            Assert.Equal(expected, logger.LogFilename);
            Assert.Contains(TestFiles.DecodedLogLines(Path.Combine(UpdateManagerConstants.SettingsFolder, expected)), l => l.EndsWith("::stamped"));
        }

        [Fact]
        public void GetLogMessage_GivesTheTextOfAKey()
        {
            // A message can be looked up by LogEventId or by its plain number.
            Assert.Equal("Update definitions received.", LogMessages.GetLogMessage(LogEventId.UpdateListReceieveSuccess));
            Assert.Equal("The zip package to extract does not exist.", LogMessages.GetLogMessage(135));
        }

        [Fact]
        public void LocaleManager_PersistsTheCultureAndGivesErrorTexts()
        {
            // The reflected field is LocaleManager's static culture cache. Clearing it forces
            // CurrentCulture to be read from file again. The finally block clears it once more so
            // other tests do not keep de.
            FieldInfo cached = typeof(LocaleManager).GetField("currentCulture", BindingFlags.NonPublic | BindingFlags.Static);
            string written = UpdateManagerConstants.ApplicationBase + @"\Culture.xml";
            // read starts equal to written, so the finally deletes valid paths even if the copy
            // never happens.
            string read = written;
            try
            {
                LocaleManager.CurrentCulture = new CultureInfo("de-DE");
                // Setting CurrentCulture to de-DE writes Culture.xml under ApplicationBase holding
                // only the language part, de.
                Assert.Equal("<Culture>de</Culture>", File.ReadAllText(written));
                read = TestFiles.CopyToUrlPath(written);
                cached.SetValue(null, null);

                Assert.Equal("de", LocaleManager.CurrentCulture.Name);
            }
            finally
            {
                cached.SetValue(null, null);
                File.Delete(written);
                File.Delete(read);
            }
            // Error texts are found by error number, whether passed as a ModelErrors value or as
            // an int.
            Assert.Equal("No CD with updates was found.", LocaleManager.GetErrorDescription(ModelErrors.CDIsNotFound));
            Assert.StartsWith("Insert the update CD", LocaleManager.GetErrorDetails(3023));
            Assert.Equal("The update service is not running.", LocaleManager.GetErrorDescription(5000));
        }
    }
}
