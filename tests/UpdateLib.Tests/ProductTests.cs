/*
 * Covers how the product classes decide whether a product is installed, its installed version,
 * which updates apply, the update list they build and whether the product is running.
 * GenericProduct is built from product definitions XML whose registration part says where the
 * version comes from: a registry value, or the file version of an executable under an environment
 * folder. Registry values and install folders are created for one using block through
 * TestRegistryKey and INSITEInstall. Mutex checks run on other threads through TestThreads,
 * because a mutex is reentrant for the thread that owns it. HoldMutexes keeps named mutexes taken
 * for its using block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Torlalor.UpdateManager;
using Torlalor.UpdateManager.Errors;
using Torlalor.UpdateManager.Localization;
using Torlalor.UpdateManager.UpdateModel;
using Torlalor.UpdateManager.UpdateModel.Xml;
using Xunit;

namespace UpdateLib.Tests
{
    public class ProductTests : IClassFixture<SettingsFolderFixture>
    {
        /// <summary>
        /// The registry path RegistryViewer reads. Tests set its Version value for one using block
        /// through TestRegistryKey.
        /// </summary>
        private const string ViewerKey = @"SOFTWARE\Torlalor Inc.\TestViewer";
        private const string ViewerId = "{0D1E2F30-4152-6374-8596-A7B8C9D0E1F2}";

        /// <summary>
        /// A generic product as the product definitions file describes it.
        /// </summary>
        private static GenericProduct Viewer(string registration, string runningIdentifiers = "")
        {
            // The Update element, ShowHistory and the surrounding markup are fixed. registration
            // and runningIdentifiers are spliced in raw, so callers pass XML fragments or a plain
            // name list.
            string xml = "<ProductDefinitions><Product product=\"Viewer\" id=\"" + ViewerId + "\"><Update lang=\"en\" showError=\"true\">u.xml</Update>" +
                "<ShowHistory>true</ShowHistory><ProductRegistrationInformation>" + registration + "</ProductRegistrationInformation>" +
                "<ProgramRunningIdentifiers>" + runningIdentifiers + "</ProgramRunningIdentifiers></Product></ProductDefinitions>";
            // Single() requires exactly one Product in the parsed definitions.
            return new GenericProduct(ProductDefinitionsXMLParser.GetProductDefinitions(xml).Single());
        }

        private static GenericProduct RegistryViewer(string runningIdentifiers = "")
        {
            // The installed version is read from the Version value under ViewerKey, as the first
            // registry test shows.
            return Viewer("<ProductRegistryPath><KeyPath>" + ViewerKey + "</KeyPath></ProductRegistryPath><ProductPathKeyName>Version</ProductPathKeyName>" +
                "<ExecutableName>Viewer.exe</ExecutableName><ProductVersionDetection>1</ProductVersionDetection>", runningIdentifiers);
        }

        private static Update ViewerUpdate(string currentVersion = "", string targetVersion = "")
        {
            return new Update { Product = ProductTypes.GenericProduct, ProductId = ViewerId, CurrentProductVersion = currentVersion, TargetProductVersion = targetVersion };
        }

        [Fact]
        public void GenericProduct_RegistryKey_GivesInstalledVersionAndWhichUpdatesApply()
        {
            GenericProduct product = RegistryViewer();
            // Without the key the product counts as not installed and reports 0.0.0.0.
            Assert.False(product.IsInstalled());
            Assert.Equal("0.0.0.0", product.GetInstalledVersion());

            using (new TestRegistryKey(ViewerKey, "Version", "5.2.1.0"))
            {
                Assert.True(product.IsInstalled());
                Assert.Equal("5.2.1.0", product.GetInstalledVersion());
                Assert.True(product.UpdateApplies(ViewerUpdate("5.3")));
                Assert.False(product.UpdateApplies(ViewerUpdate("5.2.1.0")));
                Assert.True(product.UpdateApplies(ViewerUpdate(targetVersion: "5.2.*")));
                Assert.False(product.UpdateApplies(ViewerUpdate(targetVersion: "6.*")));
                Assert.False(product.UpdateApplies(ViewerUpdate()));
            }
        }

        [Fact]
        public void GenericProduct_BuildUpdateList_MakesMsiAndInstallScriptUpdatesWithTheirArguments()
        {
            // msi and script bring versions above the installed 5.2.1.0. old, at 5.0, must be left
            // out of the result.
            var msi = new ExecutableUpdate(ViewerUpdate("5.3")) { Type = UpdateType.MsiBasedUpdate, InstallArguments = "/i \"%LOCALFOLDER%viewer.msi\"", LocalDirectory = "/dl/" };
            msi.PushInformation = new PushInformation { CompletelySilent = true, PushOnly = true, ActiveDate = new DateTime(2026, 1, 2) };
            var script = new ExecutableUpdate(ViewerUpdate("5.4")) { Type = UpdateType.InstallScriptUpdate, InstallArguments = "/s /f2\"%SETUPLOG%\"" };
            var old = new ExecutableUpdate(ViewerUpdate("5.0")) { Type = UpdateType.MsiBasedUpdate };

            List<Update> list;
            using (new TestRegistryKey(ViewerKey, "Version", "5.2.1.0"))
            {
                // BuildUpdateList turns each ExecutableUpdate into the subclass for its Type and
                // keeps the input order.
                list = RegistryViewer().BuildUpdateList(new[] { msi, script, old }, UpdateLocation.Other).ToList();
            }

            Assert.Equal(2, list.Count);
            var msiUpdate = Assert.IsType<MsiUpdate>(list[0]);
            // %LOCALFOLDER% becomes LocalDirectory. The MSI update is marked for all users and
            // carries push information equal to the source's, with its values kept.
            Assert.Equal("/i \"/dl/viewer.msi\"", msiUpdate.InstallArguments);
            Assert.True(msiUpdate.IsInstallForAllUsers);
            Assert.Equal(msi.PushInformation, msiUpdate.PushInformation);
            Assert.True(msiUpdate.PushInformation.PushOnly);
            Assert.Equal(new DateTime(2026, 1, 2), msiUpdate.PushInformation.ActiveDate);
            var scriptUpdate = Assert.IsType<InstallScriptUpdate>(list[1]);
            // For InstallScript updates the setup log path is DownloadDirectory plus
            // ProductSetupLogFilename. The same path replaces %SETUPLOG% inside the quoted
            // argument.
            string setupLog = UpdateManagerConstants.DownloadDirectory + UpdateManagerConstants.ProductSetupLogFilename;
            Assert.Equal(setupLog, scriptUpdate.SetupLogFilename);
            Assert.Equal("/s /f2\"" + setupLog + "\"", scriptUpdate.InstallArguments);
        }

        [Fact]
        public void GenericProduct_EnvironmentFolder_ReadsFileVersionAndBuildsFileUpdates()
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorlalorTest");
            string executable = Path.Combine(root, "ETS", "Viewer.exe");
            Directory.CreateDirectory(Path.Combine(root, "ETS", "plugins"));
            // Copies the runtime's core assembly as Viewer.exe so the file has a real product
            // version to read.
            File.Copy(typeof(object).Assembly.Location, executable, true);
            File.WriteAllText(Path.Combine(root, "ETS", "plugins", "same.bin"), "12345");
            try
            {
                GenericProduct product = Viewer("<ProductVersionDetection>2</ProductVersionDetection><EnvironmentVariable>2</EnvironmentVariable><RelativeFilePath>TorlalorTest/ETS/Viewer.exe</RelativeFilePath>");
                // changed is a file not yet installed, and same matches the installed file's MD5
                // and size. patched has the same name as same but a different hash.
                Update changed = NewFileUpdate("new.bin", 5, "ABC"), same = NewFileUpdate("same.bin", 5, HashOf("12345")), patched = NewFileUpdate("same.bin", 5, HashOf("54321"));

                Assert.True(product.IsInstalled());
                Assert.Equal(FileVersionInfo.GetVersionInfo(executable).ProductVersion, product.GetInstalledVersion());
                // An update whose file is already identical on disk is skipped, and the rest keep
                // their input order. A FileUpdate's destination is the executable's folder, then
                // RelativeFilePath, then the file name.
                Assert.Equal(new[] { changed, patched }, product.BuildUpdateList(new[] { changed, same, patched }, UpdateLocation.Other));
                Assert.Equal(Path.Combine(root, "ETS") + "/plugins/new.bin", ((FileUpdate)changed).DestinationFilename);
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        private static string HashOf(string text)
        {
            // Upper-case hex MD5 of the UTF-8 text, the form the updates carry in MD5Hash.
            return string.Concat(System.Security.Cryptography.MD5.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("X2")));
        }

        private static Update NewFileUpdate(string fileName, long size, string md5)
        {
            var file = new FileInformation { FileName = fileName, Size = size, MD5Hash = md5 };
            // The leading and trailing slashes of /plugins/ appear unchanged in the destination
            // path checked above.
            return new FileUpdate(ViewerUpdate()) { Type = UpdateType.FileUpdateType, RelativeFilePath = "/plugins/", PrimaryFile = file, Files = new List<FileInformation> { file } };
        }

        [Fact]
        public void GenericProduct_LockUnlockRunning_UseTheRunningIdentifiers()
        {
            string mutex = "ViewerMutex-" + Guid.NewGuid();
            // Running identifiers are a comma-separated list of mutex names. Holding only the
            // first one is enough for the product to count as running.
            GenericProduct product = RegistryViewer(mutex + ",Helper-" + Guid.NewGuid());

            using (TestThreads.HoldMutexes(mutex))
            {
                // While another thread holds the mutex, the product reports running and Lock
                // fails.
                Assert.True(TestThreads.Run(() => product.Running));
                Assert.False(TestThreads.Run(() => product.Lock()));
            }
            Assert.False(TestThreads.Run(() => product.Running));
            // Lock takes the mutexes on this thread, and a new product instance checked from yet
            // another thread then reports running. After Unlock, a fresh check sees the product
            // stopped again.
            Assert.True(TestThreads.Run(() =>
            {
                bool locked = product.Lock();
                bool seen = TestThreads.Run(() => RegistryViewer(mutex).Running);
                product.Unlock();
                return locked && seen;
            }));
            Assert.False(TestThreads.Run(() => RegistryViewer(mutex).Running));
        }

        private const string INSITEKey = @"SOFTWARE\Torlalor Inc.\INSITE";

        /// <summary>
        /// Creates a fresh install folder, optionally with a coded Version.xml, plus registry
        /// values for InstallPath and for Settings\Language. A null argument leaves that part out.
        /// Dispose removes the language value before the folder value.
        /// </summary>
        private sealed class INSITEInstall : IDisposable
        {
            private readonly TestRegistryKey folderKey;
            private readonly TestRegistryKey languageKey;

            public INSITEInstall(string versionXml, string language = "EN")
            {
                Folder = TestFiles.NewFolder();
                if (versionXml != null)
                {
                    TestFiles.WriteCoded(Folder + @"\Version.xml", versionXml);
                }
                folderKey = new TestRegistryKey(INSITEKey, "InstallPath", Folder);
                if (language != null)
                {
                    languageKey = new TestRegistryKey(INSITEKey + @"\Settings", "Language", language);
                }
            }

            public string Folder { get; }

            public void Dispose()
            {
                languageKey?.Dispose();
                folderKey.Dispose();
            }
        }

        /// <summary>
        /// The entry keyed 103 ends in a line break that must be trimmed to give 8.1.0.0. The entry
        /// keyed 102 holds 2, which the sub-version checks below match against.
        /// </summary>
        private const string INSITEVersion = "<Versions><Version key=\"103\">8.1.0.0\r\n</Version><Version key=\"102\">2</Version></Versions>";

        private static Update INSITEUpdate(UpdateType type, string targetVersion = "", string subVersion = "")
        {
            return new Update { Product = ProductTypes.INSITE, ProductId = UpdateManagerConstants.INSITEProductID, Type = type, TargetProductVersion = targetVersion, ProductSubVersion = subVersion };
        }

        [Fact]
        public void INSITEProduct_InstallFolderLanguageAndVersion_DecideWhichUpdatesApply()
        {
            var product = new INSITEProduct(true);
            Assert.False(product.IsInstalled());

            using (new INSITEInstall(INSITEVersion))
            {
                Assert.True(product.IsInstalled());
                Assert.Equal("8.1.0.0", product.GetInstalledVersion());
                // The registry language EN comes back as the lower-case list en.
                Assert.Equal(new[] { "en" }, product.GetApplicableLanguages());
                // An MSI update needs a matching ProductSubVersion as well as a matching target: 2
                // applies and 3 does not. A FIS update with sub-version 3 still applies, and an
                // update for a generic product does not.
                Assert.True(product.UpdateApplies(INSITEUpdate(UpdateType.MsiBasedUpdate, "8.1.*", "2")));
                Assert.False(product.UpdateApplies(INSITEUpdate(UpdateType.MsiBasedUpdate, "8.1.*", "3")));
                Assert.True(product.UpdateApplies(INSITEUpdate(UpdateType.FISType, "8.1.*", "3")));
                Assert.False(product.UpdateApplies(INSITEUpdate(UpdateType.MsiBasedUpdate, "7.*")));
                Assert.False(product.UpdateApplies(new Update { Product = ProductTypes.GenericProduct }));
            }
            using (new INSITEInstall("<Versions><Version key=\"101\">7.0.0.0</Version></Versions>"))
            {
                // A Version.xml holding only an entry keyed 101 gives its version, 7.0.0.0.
                Assert.Equal("7.0.0.0", product.GetInstalledVersion());
            }
            using (new INSITEInstall(null))
            {
                // With no Version.xml in the install folder, GetInstalledVersion throws
                // ParsingINSITEVersionError.
                var error = Assert.Throws<ErrorException>(() => product.GetInstalledVersion());
                Assert.Equal((int)ModelErrors.ParsingINSITEVersionError, error.ErrorNumber);
            }
        }

        [Fact]
        public void INSITEProduct_RulesUpdate_AppliesUntilTheRulesFileIsInTheFIRSTFolder()
        {
            // A rules update applies until a file with its primary file's name exists in
            // FIRSTFolder.
            var rules = INSITEUpdate(UpdateType.INSITERulesType);
            rules.PrimaryFile = new FileInformation { FileName = "INSITE_Rules_7.json" };
            string rulesFile = Path.Combine(UpdateManagerConstants.FIRSTFolder, "INSITE_Rules_7.json");

            Assert.True(new INSITEProduct().UpdateApplies(rules));
            Directory.CreateDirectory(UpdateManagerConstants.FIRSTFolder);
            File.WriteAllText(rulesFile, "{}");
            try
            {
                Assert.False(new INSITEProduct().UpdateApplies(rules));
            }
            finally
            {
                File.Delete(rulesFile);
            }
        }

        [Fact]
        public void INSITEProduct_BuildUpdateList_GroupsFileUpdatesAndSetsInstallArguments()
        {
            // marketing shares the FIS file's name and supplies its description. fis ends up as
            // the only child of a group, while script and patched stand alone in the list.
            var marketing = new Update { Product = ProductTypes.INSITE, Type = UpdateType.MarketingNamesType, Name = "fis.dat", Description = "Fuel system" };
            var fis = new MetadataFileUpdate(INSITEUpdate(UpdateType.FISType)) { Name = "fis.dat", CreatedDate = new DateTime(2099, 1, 1) };
            fis.PrimaryFile = new FileInformation { FileName = "fis.dat" };
            var script = new ExecutableUpdate(INSITEUpdate(UpdateType.InstallScriptUpdate, "8.1.*")) { InstallArguments = "/l%LANGUAGE% /f2%SETUPLOG%" };
            var patched = new FileUpdate(INSITEUpdate(UpdateType.FileUpdateType, "8.1.*")) { PrimaryFile = new FileInformation { FileName = "patched.dat", Size = 5, MD5Hash = HashOf("12345") } };
            var msi = new ExecutableUpdate(INSITEUpdate(UpdateType.MsiBasedUpdate, "8.1.*")) { InstallArguments = "TRANSFORMS=:%LANGUAGE%.mst" };
            // Expected MSI arguments: verbose logging to the setup log is put in front, and with
            // the language value PO the transform still reads 1033.
            string msiArguments = " /l*v \"" + UpdateManagerConstants.DownloadDirectory + UpdateManagerConstants.ProductSetupLogFilename + "\" TRANSFORMS=:1033.mst";

            List<Update> list, noLanguage, polish;
            string installedFile, patchedFile;
            using (INSITEInstall install = new INSITEInstall(INSITEVersion))
            {
                installedFile = install.Folder + @"\fis.dat";
                // patched.dat sits in the parent of the install folder, where BuildUpdateList sets
                // its destination. Its content differs from the update's hash, so the update stays
                // in the list.
                patchedFile = Path.GetDirectoryName(install.Folder) + @"\patched.dat";
                File.WriteAllText(installedFile, "old");
                File.WriteAllText(patchedFile, "54321");
                try
                {
                    list = new INSITEProduct().BuildUpdateList(new Update[] { marketing, fis, script, patched }, UpdateLocation.Internet).ToList();
                }
                finally
                {
                    File.Delete(patchedFile);
                }
            }
            using (new INSITEInstall(INSITEVersion, null))
            {
                noLanguage = new INSITEProduct().BuildUpdateList(new Update[] { script }, UpdateLocation.Internet).ToList();
            }
            using (new INSITEInstall(INSITEVersion, "PO"))
            {
                polish = new INSITEProduct().BuildUpdateList(new Update[] { msi }, UpdateLocation.Internet).ToList();
            }

            // The list order is script, patched, then the group. With language EN, %LANGUAGE%
            // becomes 1033 and %SETUPLOG% the download-folder Setup.log.
            var scriptUpdate = Assert.IsType<InstallScriptUpdate>(list[0]);
            Assert.Equal("/l1033 /f2" + UpdateManagerConstants.DownloadDirectory + "Setup.log", scriptUpdate.InstallArguments);
            Assert.Same(patched, list[1]);
            Assert.Equal(patchedFile, patched.DestinationFilename);
            var group = Assert.IsType<ParentUpdate>(list[2]);
            Assert.Equal(UpdateType.GroupType, group.Type);
            Assert.Equal(Strings.INSITEFISFilesTitle, group.Name);
            Assert.Equal(UpdateManagerConstants.INSITEProductID, group.ProductId);
            // The child's destination is the file of the same name in the install folder. Its
            // Description is RTF text containing the marketing description.
            var child = Assert.IsType<MetadataFileUpdate>(Assert.Single(group.ChildUpdates));
            Assert.Equal(installedFile, child.DestinationFilename);
            Assert.Contains("Fuel system", child.Description);
            Assert.StartsWith("{\\rtf", child.Description);
            // With no language value in the registry, the script's arguments come out the same as
            // with EN.
            Assert.Equal(scriptUpdate.InstallArguments, Assert.IsType<InstallScriptUpdate>(Assert.Single(noLanguage)).InstallArguments);
            Assert.Equal(msiArguments, Assert.IsType<MsiUpdate>(Assert.Single(polish)).InstallArguments);
        }

        [Fact]
        public void INSITEProduct_RunningAndLock_FollowTheINSITEMutexes()
        {
            var product = new INSITEProduct();

            // Running and Lock follow GlobalMutexName in the same way GenericProduct follows its
            // identifiers.
            Assert.False(TestThreads.Run(() => product.Running));
            using (TestThreads.HoldMutexes(UpdateManagerConstants.GlobalMutexName))
            {
                Assert.True(TestThreads.Run(() => product.Running));
                Assert.False(TestThreads.Run(() => product.Lock()));
            }
            Assert.True(TestThreads.Run(() => { bool locked = product.Lock(); product.Unlock(); return locked; }));
        }

        private static ExecutableUpdate SelfUpdate(string version)
        {
            return new ExecutableUpdate { Product = ProductTypes.UpdateManager, CurrentProductVersion = version, InstallArguments = "/i %LOCALFOLDER%um.msi", LocalDirectory = "/dl/" };
        }

        [Fact]
        public void UpdateManagerProduct_BuildUpdateList_TakesTheFirstUpdateNewerThanTheLibrary()
        {
            var product = new UpdateManagerProduct(true);

            // Of three self-updates, 0.5 is dropped as older than the library. The test expects
            // 99.0, listed before 100.0, as the only result, built as an MsiUpdate with
            // %LOCALFOLDER% replaced.
            var update = Assert.IsType<MsiUpdate>(Assert.Single(product.BuildUpdateList(new[] { SelfUpdate("0.5"), SelfUpdate("99.0"), SelfUpdate("100.0") }, UpdateLocation.Internet)));

            Assert.Equal("99.0", update.CurrentProductVersion);
            Assert.Equal("/i /dl/um.msi", update.InstallArguments);
            // The installed version is the library assembly's own version.
            Assert.Equal(typeof(UpdateManagerProduct).Assembly.GetName().Version.ToString(), product.GetInstalledVersion());
            Assert.True(product.IsInstalled() && product.IsShowHistoryEnabled());
            Assert.Equal(Strings.UpdateManagerTitle, product.DisplayName);
        }

        [Fact]
        public void UpdateManagerProduct_LockRunningUnlock_UseTheProcessMutex()
        {
            var product = new UpdateManagerProduct(false);

            Assert.False(TestThreads.Run(() => product.Running));
            using (TestThreads.HoldMutexes(UpdateManagerConstants.UpdateManagerMutexString))
            {
                Assert.True(TestThreads.Run(() => product.Running));
                Assert.False(TestThreads.Run(() => product.Lock()));
            }
            Assert.True(TestThreads.Run(() =>
            {
                // Locking twice from one thread succeeds, and the thread holding the lock does not
                // see the product as running.
                bool locked = product.Lock() && product.Lock() && !product.Running;
                product.Unlock();
                return locked;
            }));
            // Unlock called on a thread that never locked must return without throwing.
            Assert.True(TestThreads.Run(() => { Mutex.OpenExisting(UpdateManagerConstants.UpdateManagerMutexString).Close(); product.Unlock(); return true; }));
        }

        [Fact]
        public void ProductController_CallsTheRegisteredProduct()
        {
            string mutex = "ViewerMutex-" + Guid.NewGuid();
            // ProductController looks products up by ID in the static UpdateProvider.ProductList,
            // which this test replaces. An unknown ID throws ArgumentException.
            UpdateProvider.ProductList = new Dictionary<string, Product> { { ViewerId, RegistryViewer(mutex) } };

            using (new TestRegistryKey(ViewerKey, "Version", "5.2.1.0"))
            {
                Assert.Equal("Viewer", ProductController.GetProductName(ViewerId));
                Assert.True(ProductController.IsShowHistoryEnabled(ViewerId));
                Assert.Equal("5.2.1.0", ProductController.GetInstalledProductVersion(ViewerId));
            }
            using (TestThreads.HoldMutexes(mutex))
            {
                Assert.True(TestThreads.Run(() => ProductController.CheckProductIsRunning(ViewerId)));
                Assert.False(TestThreads.Run(() => ProductController.LockProduct(ViewerId)));
            }
            Assert.True(TestThreads.Run(() => { bool locked = ProductController.LockProduct(ViewerId); ProductController.UnlockProduct(ViewerId); return locked; }));
            Assert.Throws<ArgumentException>(() => ProductController.GetProductName("{unknown}"));
        }
    }
}
