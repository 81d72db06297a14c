/*
 * Checks the installation history CSV that CsvWriter keeps in the settings folder and the JSON
 * update file that JSONWriter keeps in the download folder. The CSV tests cover the header,
 * newest-first rows, the 5000-row cap, renaming an old header and a locked file; the JSON test
 * covers creating the file, adding to it and merging a kept older file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Torlalor.UpdateManager;
using Torlalor.UpdateManager.Localization;
using Torlalor.UpdateManager.UpdateModel;
using Xunit;

namespace UpdateLib.Tests
{
    public class HistoryTests : IClassFixture<SettingsFolderFixture>, IDisposable
    {
        private static readonly Encoding Windows1252 = Encoding.GetEncoding(1252);
        private readonly string history = Path.Combine(UpdateManagerConstants.SettingsFolder, UpdateManagerConstants.InstallationHistoryFile);

        /// <summary>
        /// xUnit builds a new instance for each test and calls Dispose after each one, so every
        /// test starts without the history file or the download folder; File.Delete does nothing
        /// when the file is absent.
        /// </summary>
        public void Dispose()
        {
            File.Delete(history);
            if (Directory.Exists(UpdateManagerConstants.DownloadDirectory))
            {
                Directory.Delete(UpdateManagerConstants.DownloadDirectory, true);
            }
        }

        /// <summary>
        /// Rows built from this helper show version 5.3, and UpdateLocation.Other shows as
        /// Alternate Location.
        /// </summary>
        private static Update Installed(string name, UpdateResult result, UpdateType type = UpdateType.MsiBasedUpdate)
        {
            return new Update { Name = name, UpdateResult = result, Type = type, VersionToBeInstalled = "5.3", UpdateLocation = UpdateLocation.Other };
        }

        [Fact]
        public void WriteInstallationHistory_WritesTheHeaderThenNewestRowsFirst()
        {
            var writer = new CsvWriter();

            // Three writes give three lines: the header, then Second and First, with the newest on
            // top, while the rules-type update adds no row. The name with a comma is quoted, and
            // passing true with a failed result shows as Silent Update and Failure.
            writer.WriteInstallationHistory(Installed("First, with comma", UpdateResult.Success), "Viewer", false);
            writer.WriteInstallationHistory(Installed("Second", UpdateResult.FileNotFound), "Viewer", true);
            writer.WriteInstallationHistory(Installed("rules.json", UpdateResult.Success, UpdateType.INSITERulesType), "INSITE", false);

            string[] lines = File.ReadAllLines(history, Windows1252);
            Assert.Equal(3, lines.Length);
            Assert.StartsWith("Date," + Strings.ProductName + "," + Strings.Level + "," + Strings.Action + "," + Strings.ActionType + "," + Strings.Evidence + ",OS,Locale", lines[0]);
            Assert.Matches(@"^\d\d/\d\d/\d{4} \d\d:\d\d:\d\d,Second,5\.3,Failure,Silent Update,Alternate Location,", lines[1]);
            Assert.Matches(@"^\d\d/\d\d/\d{4} \d\d:\d\d:\d\d,""First, with comma"",5\.3,Success,Update,Alternate Location,", lines[2]);
        }

        [Fact]
        public void WriteInstallationHistory_DropsTheOldestRowsPast5000()
        {
            // A header plus 5000 rows are seeded. After one more write the file keeps 5001 lines:
            // the header, Newest, then row1 to row4999, so row5000 at the bottom is dropped.
            File.WriteAllLines(history, new[] { "Date,Product,OS,Locale" }.Concat(Enumerable.Range(1, 5000).Select(i => "row" + i)), Windows1252);

            new CsvWriter().WriteInstallationHistory(Installed("Newest", UpdateResult.Success), "Viewer", false);

            string[] lines = File.ReadAllLines(history, Windows1252);
            Assert.Equal(5001, lines.Length);
            Assert.Equal("Newest", lines[1].Split(',')[1]);
            Assert.Equal("row4999", lines[5000]);
        }

        [Fact]
        public void WriteSpecialHeaderRow_RenamesDateTimeAndAddsColumns()
        {
            // An old header that starts with DateTime becomes Date and gains the OS and Locale
            // columns, while the data rows stay as they are.
            File.WriteAllLines(history, new[] { "DateTime,Product", "old row" }, Windows1252);

            new CsvWriter().WriteSpecialHeaderRow();

            Assert.Equal(new[] { "Date,Product,OS,Locale", "old row" }, File.ReadAllLines(history, Windows1252));
        }

        [Fact]
        public void WriteInstallationHistory_WhileTheFileIsInUse_AsksToCloseIt()
        {
            var writer = new CsvWriter();
            writer.WriteHeaderRow();
            // FileShare.None keeps any other handle from opening the file, so IsFileInUse reports
            // true. The dialog handler releases the file before pressing OK, so the write that
            // follows can succeed and IsFileInUse then reports false.
            var holder = new FileStream(history, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            string message = null;
            Assert.True(writer.IsFileInUse(history));
            TestDialogs.WhenShown<FileInUseDialog>(dialog =>
            {
                message = dialog.lblFileInUse.Text;
                holder.Dispose();
                TestDialogs.Find<Button>(dialog, "btnOk").PerformClick();
            });

            writer.WriteInstallationHistory(Installed("Patch", UpdateResult.Success), "Viewer", false);

            Assert.Equal(Strings.InstallationHistoryFileIsInUse, message);
            Assert.False(writer.IsFileInUse(history));
            Assert.Equal("Patch", File.ReadAllLines(history, Windows1252)[1].Split(',')[1]);
        }

        [Fact]
        public void WriteInfo_CreatesTheJsonFileThenAddsToIt()
        {
            Directory.CreateDirectory(UpdateManagerConstants.DownloadDirectory);
            var writer = new JSONWriter();

            // The padded name is stored trimmed, and the second call adds to the file that the
            // first call created instead of making another one.
            writer.WriteInfo(" Patch 1 ", "Viewer", "5.3", 1, 2, "Silent", "2026-12-10", "Internet");
            string file = Assert.Single(Directory.GetFiles(UpdateManagerConstants.DownloadDirectory));
            writer.WriteInfo("Patch 2", "Viewer", "5.4", 1, 0, "Manual", "2026-12-11", "CD");

            Assert.Equal(file, Assert.Single(Directory.GetFiles(UpdateManagerConstants.DownloadDirectory)));
            Assert.Matches(@"_UMData_\d{8}\.json$", file);
            JSonData data = new JavaScriptSerializer().Deserialize<JSonData>(File.ReadAllText(file));
            Assert.Equal(Environment.MachineName, data.ComputerName);
            Assert.Equal(Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit", data.OSType);
            Assert.Equal("N/A", data.UMNType1);
            Assert.Equal(new[] { "Patch 1", "Patch 2" }, data.JSonUpdateInfo.Select(i => i.UpdateName));
            Assert.Equal("CD", data.JSonUpdateInfo[1].Source);
            Assert.Equal(2, data.JSonUpdateInfo[0].InstallationStatus);

            // A file kept from an earlier write is merged into the new file, and deleted only once that is written.
            string kept = Path.Combine(UpdateManagerConstants.DownloadDirectory, "_UMData_20200101.json.json");
            // Moving the file away and putting folders at its path and at that path plus .json
            // makes the next write fail; the failure is logged with a System exception type and
            // the kept file stays.
            File.Move(file, kept);
            Directory.CreateDirectory(file);
            Directory.CreateDirectory(file + ".json");
            writer.WriteInfo("Patch 3", "Viewer", "5.5", 1, 0, "Manual", "2026-12-12", "CD");
            Assert.True(File.Exists(kept));
            Assert.Contains(TestFiles.DecodedLogLines(Path.Combine(UpdateManagerConstants.SettingsFolder, "UpdateLibTests.log")), l => l.Contains("::JSONWriter::System."));
            // With the folders gone, the same write reads the kept entries into the new file,
            // deletes the kept file and lists all three updates.
            Directory.Delete(file);
            Directory.Delete(file + ".json");
            writer.WriteInfo("Patch 3", "Viewer", "5.5", 1, 0, "Manual", "2026-12-12", "CD");
            Assert.False(File.Exists(kept));
            data = new JavaScriptSerializer().Deserialize<JSonData>(File.ReadAllText(file));
            Assert.Equal(new[] { "Patch 1", "Patch 2", "Patch 3" }, data.JSonUpdateInfo.Select(i => i.UpdateName));
        }
    }
}
