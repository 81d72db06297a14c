/*
 * Tests how updates are prepared and cleaned up around installation. The cases cover unzipping a
 * package whose password sits coded in the update file, creating the setup-log folder, deleting
 * downloaded files afterwards, and turning installer return codes or setup-log result codes into
 * an UpdateResult. Helpers build an update either by parsing a small update XML through
 * XmlParserManager or by setting properties directly. They point LocalDirectory at a fresh
 * TestFiles folder, so each case works on its own files. Further cases cover placeholder
 * replacement in install arguments, target-version matching with lists, ranges and wildcards, file
 * hashing, and update equality.
 */
using System.IO;
using System.Linq;
using Ionic.Zip;
using Torlalor.UpdateManager;
using Torlalor.UpdateManager.Errors;
using Torlalor.UpdateManager.UpdateModel;
using Torlalor.UpdateManager.UpdateModel.Xml;
using Torlalor.UpdateManager.Utilities;
using Xunit;

namespace UpdateLib.Tests
{
    public class InstallTests : IClassFixture<SettingsFolderFixture>
    {
        /// <summary>
        /// An update with a zip package, as the update file describes it and a provider places it.
        /// </summary>
        private static Update ZipUpdate(string folder, string codedPassword)
        {
            // The password attribute is built with SecurityElement.Escape, so quotes, ampersands
            // or angle brackets in the coded password cannot break the XML. The ZipPrimaryFile
            // element names setup.exe as the file inside the archive that the update should end up
            // pointing at.
            string xml = @"<Package><Update type=""GenericProduct"" product=""{V}""><UpdateItem id=""Z""><UpdateType>10</UpdateType>
  <Files><ZipFile><ZipPrimaryFile file=""setup.exe"" password=""" + System.Security.SecurityElement.Escape(codedPassword) + @"""/><Size>1</Size><Location>pkg/package.zip</Location></ZipFile></Files>
</UpdateItem></Update></Package>";
            // Single() makes the helper fail unless the XML yields exactly one update.
            Update update = XmlParserManager.ParseUpdates(xml).Single();
            // Renamed to package.zip so OnInstalling looks for the archive that WriteZip writes
            // into the same folder. After a successful unzip the first test expects this name to
            // read setup.exe.
            update.PrimaryFile.FileName = "package.zip";
            // The trailing slash matters because the library joins LocalDirectory to file names by
            // plain concatenation, as %LOCALFOLDER%setup.exe becoming /dl/setup.exe shows further
            // down.
            update.LocalDirectory = folder + "/";
            return update;
        }

        /// <summary>
        /// Writes a one-entry archive holding setup.exe with the text payload, protected by the
        /// given password and algorithm. The using block disposes the ZipFile once Save has written
        /// it.
        /// </summary>
        private static void WriteZip(string path, string password, EncryptionAlgorithm encryption)
        {
            using (var zip = new ZipFile())
            {
                zip.Password = password;
                zip.Encryption = encryption;
                zip.AddEntry("setup.exe", "payload");
                zip.Save(path);
            }
        }

        [Fact]
        public void OnInstalling_UnzipsThePackageWithTheDecodedPassword()
        {
            string folder = TestFiles.NewFolder();
            // The archive is locked with the plain password, while the update carries it coded
            // with Cryption.Crypt. Reading back the payload therefore proves that OnInstalling
            // decodes the password before opening the archive.
            WriteZip(Path.Combine(folder, "package.zip"), "s3cret", EncryptionAlgorithm.PkzipWeak);
            Update update = ZipUpdate(folder, Cryption.Crypt("s3cret", 15));

            update.OnInstalling();

            Assert.Equal("payload", File.ReadAllText(Path.Combine(folder, "setup.exe")));
            // After extraction the primary file is the entry named in ZipPrimaryFile rather than
            // the archive itself.
            Assert.Equal("setup.exe", update.PrimaryFile.FileName);
        }

        [Fact]
        public void OnInstalling_AesArchiveOpens_MissingOrDamagedArchiveIsExecutionNotCompleted()
        {
            // Three separate folders: one holding an AES-256 archive, one with no package at all,
            // and one where package.zip is plain text.
            string aesFolder = TestFiles.NewFolder(), missingFolder = TestFiles.NewFolder(), damagedFolder = TestFiles.NewFolder();
            WriteZip(Path.Combine(aesFolder, "package.zip"), "s3cret", EncryptionAlgorithm.WinZipAes256);
            File.WriteAllText(Path.Combine(damagedFolder, "package.zip"), "not a zip");

            // AES archives open through the same decoded-password path as the weak pkzip one.
            ZipUpdate(aesFolder, Cryption.Crypt("s3cret", 15)).OnInstalling();

            Assert.Equal("payload", File.ReadAllText(Path.Combine(aesFolder, "setup.exe")));
            // A missing archive, an unreadable one and a wrong password all surface as
            // ExecutionNotCompleted rather than as the underlying zip or IO exception.
            Assert.Throws<ExecutionNotCompleted>(() => ZipUpdate(missingFolder, "").OnInstalling());
            Assert.Throws<ExecutionNotCompleted>(() => ZipUpdate(damagedFolder, "").OnInstalling());
            // This call reuses aesFolder, where setup.exe was already extracted, and still throws.
            // An extracted file left from before does not count as a successful unzip.
            Assert.Throws<ExecutionNotCompleted>(() => ZipUpdate(aesFolder, Cryption.Crypt("wrong", 15)).OnInstalling());
        }

        [Fact]
        public void InstallScriptUpdate_OnInstalling_CreatesTheSetupLogFolder()
        {
            // The logs subfolder does not exist yet. OnInstalling must create the directory part
            // of SetupLogFilename.
            string logFolder = Path.Combine(TestFiles.NewFolder(), "logs");
            var update = new InstallScriptUpdate { SetupLogFilename = Path.Combine(logFolder, "setup.log") };

            update.OnInstalling();

            Assert.True(Directory.Exists(logFolder));
        }

        /// <summary>
        /// Makes an update look as if its one file had been downloaded: it writes file.bin, lists
        /// it in Files, and sets the result and DeleteAfterInstall that OnInstalled reads. It
        /// returns the same instance so calls can chain.
        /// </summary>
        private static Update Downloaded(Update update, string folder, UpdateResult result, bool deleteAfterInstall = true)
        {
            File.WriteAllText(Path.Combine(folder, "file.bin"), "data");
            update.Files.Add(new FileInformation { FileName = "file.bin" });
            update.LocalDirectory = folder + "/";
            update.DeleteAfterInstall = deleteAfterInstall;
            update.UpdateResult = result;
            return update;
        }

        [Fact]
        public void OnInstalled_DeletesDownloadedFilesOnlyAfterASuccessfulInstall()
        {
            string success = TestFiles.NewFolder(), failure = TestFiles.NewFolder(), keep = TestFiles.NewFolder(), copiedFailure = TestFiles.NewFolder();

            // A successful result deletes the file, while a failed result keeps it.
            // DeleteAfterInstall set to false also keeps it.
            Downloaded(new Update(), success, UpdateResult.Success).OnInstalled();
            Downloaded(new Update(), failure, UpdateResult.FileNotFound).OnInstalled();
            Downloaded(new Update(), keep, UpdateResult.Success, false).OnInstalled();
            // An Update constructed from a failed one must keep the file as well, so the values
            // OnInstalled relies on reach the new instance.
            new Update(Downloaded(new Update(), copiedFailure, UpdateResult.FileNotFound)).OnInstalled();

            Assert.False(File.Exists(Path.Combine(success, "file.bin")));
            Assert.True(File.Exists(Path.Combine(failure, "file.bin")));
            Assert.True(File.Exists(Path.Combine(keep, "file.bin")));
            Assert.True(File.Exists(Path.Combine(copiedFailure, "file.bin")));
        }

        [Fact]
        public void OnInstalled_ExecutableUpdateDeletesItsFolder_FileUpdateCleansUpAfterFailure()
        {
            string executableFolder = TestFiles.NewFolder(), fileFolder = TestFiles.NewFolder();

            // ExecutableUpdate removes its whole download folder after success. FileUpdate deletes
            // its file even after an IOError, unlike the plain Update above.
            Downloaded(new ExecutableUpdate(), executableFolder, UpdateResult.Success).OnInstalled();
            Downloaded(new FileUpdate(), fileFolder, UpdateResult.IOError).OnInstalled();

            Assert.False(Directory.Exists(executableFolder));
            Assert.False(File.Exists(Path.Combine(fileFolder, "file.bin")));
        }

        /// <summary>
        /// Runs MsiUpdate.OnInstalled for one installer return code and reports the UpdateResult
        /// left behind. DeleteAfterInstall is off so no files are touched.
        /// </summary>
        private static UpdateResult MsiResult(int returnCode, string productId = "{V}")
        {
            var update = new MsiUpdate { ProductId = productId, ReturnCode = returnCode, UpdateResult = UpdateResult.ExecutionCompleted, DeleteAfterInstall = false };
            update.OnInstalled();
            return update.UpdateResult;
        }

        [Fact]
        public void MsiUpdate_OnInstalled_TurnsTheReturnCodeIntoTheResult()
        {
            // Return code 0 becomes Success and 103 becomes FileNotFound. 3010 passes through as a
            // raw enum value, except for the product ID in RStabilizerTrimProductID, where the
            // same code counts as Success.
            Assert.Equal(UpdateResult.Success, MsiResult(0));
            Assert.Equal(UpdateResult.FileNotFound, MsiResult(103));
            Assert.Equal((UpdateResult)3010, MsiResult(3010));
            Assert.Equal(UpdateResult.Success, MsiResult(3010, UpdateManagerConstants.RStabilizerTrimProductID));
        }

        [Fact]
        public void InstallScriptUpdate_OnInstalled_ReadsTheResultCodeFromTheSetupLog()
        {
            string log = Path.Combine(TestFiles.NewFolder(), "setup.log");
            // A setup log in INI form whose ResponseResult section carries ResultCode=-3. The test
            // expects that value to become RequiredDataNotFound.
            File.WriteAllText(log, "[InstallShield Silent]\r\n[ResponseResult]\r\nResultCode=-3\r\n");
            var update = new InstallScriptUpdate { SetupLogFilename = log, UpdateResult = UpdateResult.ExecutionCompleted, DeleteAfterInstall = false };
            // missingLog shares the same path. update runs first and its OnInstalled removes the
            // log even with DeleteAfterInstall off, so missingLog then finds no file and throws
            // ParsingSetupLogFileFailed.
            var missingLog = new InstallScriptUpdate { SetupLogFilename = log, UpdateResult = UpdateResult.ExecutionCompleted };
            var noLog = new InstallScriptUpdate { UpdateResult = UpdateResult.ExecutionCompleted, DeleteAfterInstall = false };

            update.OnInstalled();
            var error = Assert.Throws<ErrorException>(() => missingLog.OnInstalled());
            // With no SetupLogFilename at all, OnInstalled neither throws nor changes the
            // ExecutionCompleted result.
            noLog.OnInstalled();

            Assert.Equal(UpdateResult.RequiredDataNotFound, update.UpdateResult);
            Assert.False(File.Exists(log));
            Assert.Equal((int)ModelErrors.ParsingSetupLogFileFailed, error.ErrorNumber);
            Assert.Equal(UpdateResult.ExecutionCompleted, noLog.UpdateResult);
        }

        [Fact]
        public void CommandLineProcesser_ReplacesTheFolderLanguageAndSetupLogPlaceholders()
        {
            var script = new InstallScriptUpdate { LocalDirectory = "/dl/", SetupLogFilename = "/logs/setup.log", InstallArguments = "%LOCALFOLDER%setup.exe /l%LANGUAGE% /f2%SETUPLOG%" };
            var executable = new ExecutableUpdate { LocalDirectory = "/dl/", InstallArguments = "%LOCALFOLDER%a.exe /l%LANGUAGE% /f2%SETUPLOG%" };

            // With a language, InstallScriptUpdate replaces %LOCALFOLDER% with LocalDirectory,
            // %LANGUAGE% with that language and %SETUPLOG% with SetupLogFilename. An
            // ExecutableUpdate processed without a language gets an empty %LANGUAGE% and keeps
            // %SETUPLOG% as written.
            CommandLineProcesser.Process(script, "1031");
            CommandLineProcesser.Process(executable);

            Assert.Equal("/dl/setup.exe /l1031 /f2/logs/setup.log", script.InstallArguments);
            Assert.Equal("/dl/a.exe /l /f2%SETUPLOG%", executable.InstallArguments);
        }

        [Fact]
        public void TargetProductUpdateApplies_ListsRangesAndWildcards()
        {
            var update = new Update();
            // Comma-separated targets: one exact version, a range whose two ends carry wildcards,
            // and a wildcard prefix.
            const string targets = "2.0.0.0,3.0.*-3.2.*,4.1.*";

            // An empty target list matches the installed version 9.9.9.9.
            Assert.True(update.TargetProductUpdateApplies("", "9.9.9.9"));
            Assert.True(update.TargetProductUpdateApplies(targets, "2.0.0.0"));
            Assert.True(update.TargetProductUpdateApplies(targets, "3.1.5.0"));
            Assert.True(update.TargetProductUpdateApplies(targets, "4.1.7.3"));
            Assert.False(update.TargetProductUpdateApplies(targets, "3.3.0.0"));
            Assert.False(update.TargetProductUpdateApplies(targets, "4.2.0.0"));
            Assert.False(update.TargetProductUpdateApplies("12.0.0.0", "2.0.0.0"));
            Assert.False(update.TargetProductUpdateApplies("4.1.2.*", "4.1"));
        }

        [Fact]
        public void Hashes_OfAFileAndOfAMissingFile()
        {
            string file = Path.Combine(TestFiles.NewFolder(), "a.txt");
            File.WriteAllText(file, "abc");
            string missing = file + ".missing";

            // Each generator returns the upper-case hex digest of the file's contents, abc. Only
            // the start of the longer SHA-2 digest is checked. A missing file gives null instead
            // of an exception.
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", MD5Generator.DefaultInstance.GenerateMD5Hash(file));
            Assert.Equal("A9993E364706816ABA3E25717850C26C9CD0D89D", SHA1Generator.DefaultInstance.GenerateSHA1Hash(file));
            Assert.StartsWith("DDAF35A193617ABACC417349AE204131", SHA2Generator.DefaultInstance.GenerateSHA2Hash(file));
            Assert.Null(MD5Generator.DefaultInstance.GenerateMD5Hash(missing));
            Assert.Null(SHA1Generator.DefaultInstance.GenerateSHA1Hash(missing));
            Assert.Null(SHA2Generator.DefaultInstance.GenerateSHA2Hash(missing));
        }

        /// <summary>
        /// Builds an update whose single file is also its primary file. Two results of this helper
        /// differ only in the MD5 passed in.
        /// </summary>
        private static Update WithFile(string md5)
        {
            var update = new Update { Name = "U", Description = "D" };
            update.PrimaryFile = new FileInformation { MD5Hash = md5, Size = 10, Location = "a.msi" };
            update.Files.Add(update.PrimaryFile);
            return update;
        }

        [Fact]
        public void Equals_AndGetHashCode_TellUpdatesApartByFileHash()
        {
            // Same hash means equal updates with equal hash codes. A different hash makes both
            // differ.
            Assert.Equal(WithFile("AAA"), WithFile("AAA"));
            Assert.Equal(WithFile("AAA").GetHashCode(), WithFile("AAA").GetHashCode());
            Assert.NotEqual(WithFile("AAA"), WithFile("BBB"));
            Assert.NotEqual(WithFile("AAA").GetHashCode(), WithFile("BBB").GetHashCode());

            // Both updates list the same two files, but second's primary file is the other one.
            // They stay equal with equal hash codes, so which file is primary does not enter
            // either comparison.
            Update first = WithFile("AAA"), second = WithFile("AAA");
            first.Files.Add(new FileInformation { MD5Hash = "CCC", Size = 3, Location = "b.txt" });
            second.Files.Add(new FileInformation { MD5Hash = "CCC", Size = 3, Location = "b.txt" });
            second.PrimaryFile = second.Files[1];
            Assert.Equal(first, second);
            Assert.Equal(first.GetHashCode(), second.GetHashCode());
            // A null Description must not stop two otherwise empty updates from hashing alike.
            Assert.Equal(new Update { Description = null }.GetHashCode(), new Update { Description = null }.GetHashCode());
            // ParentUpdate equality follows its children. PushInformation instances with the same
            // PostponeLimit hash alike.
            Assert.Equal(new ParentUpdate { ChildUpdates = { WithFile("AAA") } }, new ParentUpdate { ChildUpdates = { WithFile("AAA") } });
            Assert.NotEqual(new ParentUpdate { ChildUpdates = { WithFile("AAA") } }, new ParentUpdate { ChildUpdates = { WithFile("BBB") } });
            Assert.Equal(new PushInformation { PostponeLimit = 2 }.GetHashCode(), new PushInformation { PostponeLimit = 2 }.GetHashCode());
        }
    }
}
