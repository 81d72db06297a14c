/*
 * Checks how UpdateProvider looks up updates and prepares them. For folder, share and CD sources,
 * the tests write coded definition files and assert which ErrorException comes back. Since the
 * files are unsigned, a signature error shows that reading and decoding succeeded up to that
 * check. Further tests cover where each provider puts an update's files, the check of an update
 * against the registered product list, and how prerequisites are linked, filtered and ordered.
 * Some calls replace process-wide state, which is why the support code runs tests one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Torlalor.UpdateManager;
using Torlalor.UpdateManager.Errors;
using Torlalor.UpdateManager.UpdateModel;
using Xunit;

namespace UpdateLib.Tests
{
    public class UpdateProviderTests : IClassFixture<SettingsFolderFixture>
    {
        /// <summary>
        /// A format string: {0} becomes the product type name, and the doubled braces keep the
        /// literal braces around the id.
        /// </summary>
        private const string Definitions = @"<UpdateDefinitions><Update version=""*"">
  <Products type=""{0}"" id=""{{11111111-2222-3333-4444-555555555555}}""><Product lang=""en"" error=""true"">ProductDefinitions.xml</Product></Products>
</Update></UpdateDefinitions>";

        /// <summary>
        /// Pass withProductFile false to leave the named product file missing while the definitions
        /// still point to it.
        /// </summary>
        private static string WriteSource(string folder, string productName, bool withProductFile = true)
        {
            Directory.CreateDirectory(folder);
            TestFiles.WriteCoded(Path.Combine(folder, "UpdateDefinitions.xml"), string.Format(Definitions, productName));
            if (withProductFile)
            {
                TestFiles.WriteCoded(Path.Combine(folder, "ProductDefinitions.xml"), "<ProductDefinitions />");
            }
            return folder;
        }

        /// <summary>
        /// Every lookup here is expected to fail with an ErrorException; the list of failed items
        /// is ignored.
        /// </summary>
        private static ErrorException Check(UpdateRequest request)
        {
            List<string> failed;
            return Assert.Throws<ErrorException>(() => UpdateProvider.GetAvailableUpdates(request, out failed));
        }

        private static ErrorException CheckFolder(string folder)
        {
            return Check(new UpdateRequest(ProductTypes.All, folder, false, false));
        }

        [Fact]
        public void GetAvailableUpdates_FromFolder_DecryptsDefinitionsAndReachesSignatureCheck()
        {
            string folder = WriteSource(TestFiles.NewFolder(), "Viewer");
            ErrorException error = CheckFolder(folder);

            // The error also names the product in its Data. Setting the request's last flag gives
            // the same error.
            Assert.Equal((int)ModelErrors.XmlSignatureNotFound, error.ErrorNumber);
            Assert.Equal("Viewer", error.Data[UpdateManagerConstants.ProductNameKey]);
            Assert.Equal((int)ModelErrors.XmlSignatureNotFound, Check(new UpdateRequest(ProductTypes.All, folder, false, true)).ErrorNumber);
        }

        [Fact]
        public void GetAvailableUpdates_FromFolder_MissingFolderDefinitionsOrProductFile()
        {
            string empty = TestFiles.NewFolder();
            string noProductFile = WriteSource(TestFiles.NewFolder(), "Viewer", false);

            // Three distinct errors: a folder that does not exist, a folder without definitions,
            // and definitions whose product file is missing.
            Assert.Equal((int)ModelErrors.CustomSourceInaccessible, CheckFolder(Path.Combine(empty, "missing")).ErrorNumber);
            Assert.Equal((int)ModelErrors.DefinitionsNotFoundOnCustomSource, CheckFolder(empty).ErrorNumber);
            ErrorException error = CheckFolder(noProductFile);
            Assert.Equal((int)ModelErrors.ProductFileNotFound, error.ErrorNumber);
            Assert.Equal("Viewer", error.Data[UpdateManagerConstants.ProductNameKey]);
        }

        [Fact]
        public void GetAvailableUpdates_DefinitionsInSubManifestFolder_UpdateManagerProductNeedsDefinitionSignature()
        {
            string folder = TestFiles.NewFolder();
            // The definitions are found in a Manifest subfolder. For the "Update Manager" product,
            // the expected error concerns the definitions file's own signature, not the product
            // file's.
            WriteSource(folder + @"\Manifest", "Update Manager");

            Assert.Equal((int)ModelErrors.DefinitionXmlSignatureNotFound, CheckFolder(folder).ErrorNumber);
        }

        [Fact]
        public void GetAvailableUpdates_FromNetworkShare_ReachesSignatureCheck()
        {
            string workingFolder = Environment.CurrentDirectory;
            string folder = TestFiles.NewFolder();
            // Where '\' is not a path separator, Path.Combine appends the share name as an
            // ordinary relative name under folder. Making folder the working directory lets the
            // share path resolve there.
            WriteSource(Path.Combine(folder, @"\\server\updates"), "Viewer");
            Environment.CurrentDirectory = folder;
            try
            {
                Assert.Equal((int)ModelErrors.XmlSignatureNotFound, CheckFolder(@"\\server\updates").ErrorNumber);
            }
            finally
            {
                // The working directory is process-wide, so it is restored even when the assertion
                // fails.
                Environment.CurrentDirectory = workingFolder;
            }
        }

        [Fact]
        public void GetAvailableUpdates_FromCD_WithoutCDDrive_IsCDIsNotFound()
        {
            ErrorException error = Check(new UpdateRequest(ProductTypes.All, UpdateLocation.CD, false, false));

            Assert.Equal((int)ModelErrors.CDIsNotFound, error.ErrorNumber);
        }

        private static Update NewUpdate(Update update, params string[] locations)
        {
            // FileName is the text after the last '/' or '\'; for example, "sp/setup.msi" gives
            // "setup.msi". The first file becomes the primary one.
            update.Files = locations.Select(l => new FileInformation { Location = l, FileName = l.Substring(l.LastIndexOfAny(new[] { '/', '\\' }) + 1) }).ToList();
            update.PrimaryFile = update.Files[0];
            return update;
        }

        [Fact]
        public void ProcessUpdate_LocalNetworkAndCDProviders_SetFileLocationsAndLocalDirectory()
        {
            var request = new UpdateRequest(ProductTypes.All, "/updates", false, false);
            var definition = new UpdateXmlDefinition { Location = "Viewer/ProductDefinitions.xml" };
            var sharedDefinition = new UpdateXmlDefinition { Location = @"\\srv\defs\ProductDefinitions.xml" };

            // The expected local result: a relative location gets the request folder and '\' in
            // front ("/updates\sp/setup.msi"). A rooted location is kept, and LocalDirectory is
            // the primary file's folder.
            Update local = NewUpdate(new Update(), "sp/setup.msi", @"C:\fixed\readme.txt");
            new LocalMachineUpdateProvider(request).ProcessUpdate(local, definition);
            Update shared = NewUpdate(new Update(), "setup.msi");
            // When the definition lies on a share, the file resolves next to it, giving
            // "\\srv\defs\setup.msi".
            new LocalMachineUpdateProvider(request).ProcessUpdate(shared, sharedDefinition);
            ExecutableUpdate networkExe = (ExecutableUpdate)NewUpdate(new ExecutableUpdate(), "setup.exe");
            // The expected network results differ by type. An executable goes to the download
            // directory plus a folder named by its hash code and is marked for deletion after
            // install. A plain file update goes to the download directory itself.
            new NetworkUpdateProvider(request).ProcessUpdate(networkExe, definition);
            Update networkFile = NewUpdate(new FileUpdate(), "data.bin");
            new NetworkUpdateProvider(request).ProcessUpdate(networkFile, definition);
            Update cd = NewUpdate(new Update(), "sp/setup.msi");
            // The CD provider puts "Updates\" in front of the location and does not mark the file
            // for deletion.
            new CdUpdateProvider(request).ProcessUpdate(cd, definition);

            Assert.Equal(new[] { @"/updates\sp/setup.msi", @"C:\fixed\readme.txt" }, local.Files.Select(f => f.Location));
            Assert.Equal(@"/updates\sp/", local.LocalDirectory);
            Assert.False(local.DeleteAfterInstall);
            Assert.Equal(@"\\srv\defs\setup.msi", shared.PrimaryFile.Location);
            Assert.True(networkExe.DeleteAfterInstall && networkExe.IsOnNetworkDrive);
            Assert.Equal(UpdateManagerConstants.DownloadDirectory + networkExe.GetHashCode() + @"\", networkExe.LocalDirectory);
            Assert.Equal(UpdateManagerConstants.DownloadDirectory, networkFile.LocalDirectory);
            Assert.Equal(@"Updates\sp/setup.msi", cd.PrimaryFile.Location);
            Assert.Equal(@"Updates\sp/", cd.LocalDirectory);
            Assert.False(cd.DeleteAfterInstall);
        }

        [Fact]
        public void UpdateApplies_AsksTheRegisteredProduct()
        {
            // Replaces the process-wide product list so that only the Update Manager is
            // registered; an unknown product id must throw ArgumentException.
            UpdateProvider.ProductList = new Dictionary<string, Product> { { UpdateManagerConstants.UpdateManagerProductID, new UpdateManagerProduct(false) } };
            var newer = new Update { ProductId = UpdateManagerConstants.UpdateManagerProductID, Product = ProductTypes.UpdateManager, CurrentProductVersion = "99.0" };
            var older = new Update { ProductId = UpdateManagerConstants.UpdateManagerProductID, Product = ProductTypes.UpdateManager, CurrentProductVersion = "0.9" };

            Assert.True(UpdateProvider.UpdateApplies(newer));
            Assert.False(UpdateProvider.UpdateApplies(older));
            Assert.Throws<ArgumentException>(() => UpdateProvider.UpdateApplies(new Update { ProductId = "{unknown}" }));
        }

        private static Update Named(string id, bool prerequisite = false, params string[] prerequisites)
        {
            // Gives R1 a prerequisite version of "2.0" and every other prerequisite null. The test
            // expects R1 to take version "2.0" and R2 the fallback "1.0".
            return new Update { UpdateId = id, Name = id, IsPrerequisite = prerequisite, PrerequisitesId = prerequisites.ToList(), PrerequisitesVersion = prerequisites.Select(p => p == "R1" ? "2.0" : null).ToList() };
        }

        [Fact]
        public void ProcessPrerequisiteUpdates_LinksPrerequisitesAndRemovesThemFromTheList()
        {
            Update runtime = Named("R1", true), tool = Named("R2", true), app = Named("A", false, "R1", "R2");

            // Only the non-prerequisite update stays in the result, with R1 and R2 linked in
            // listed order; null input returns null.
            List<Update> result = UpdateProvider.ProcessPrerequisiteUpdates(new List<Update> { runtime, tool, app });

            Assert.Equal(new[] { app }, result);
            Assert.Equal(new[] { runtime, tool }, app.Prerequisites);
            Assert.Equal("2.0", runtime.UpdateVersion);
            Assert.Equal("1.0", tool.UpdateVersion);
            Assert.Null(UpdateProvider.ProcessPrerequisiteUpdates(null));
        }

        [Fact]
        public void CollectOSCompatibleUpdates_DropsIncompatibleUpdatesAndThoseWithIncompatiblePrerequisites()
        {
            Update compatible = Named("A"), incompatible = Named("B"), withBadPrerequisite = Named("C");
            // C is itself compatible but depends on the incompatible B, so both are expected to be
            // dropped.
            incompatible.IsOSCompatible = false;
            withBadPrerequisite.Prerequisites.Add(incompatible);

            List<Update> result = UpdateProvider.collectOSCompatibleUpdates(new List<Update> { compatible, incompatible, withBadPrerequisite });

            Assert.Equal(new[] { compatible }, result);
        }

        [Fact]
        public void AddPrerequisites_PutsPrerequisitesFirst_AndARestartUpdateAlone()
        {
            Update runtime = Named("R1"), driver = Named("D"), app = Named("A"), other = Named("B");
            driver.Prerequisites.Add(runtime);
            app.Prerequisites.Add(driver);

            // Trace: app needs driver, which needs runtime, so prerequisites come out deepest
            // first: runtime, driver, app, then other.
            Assert.Equal(new[] { runtime, driver, app, other }, UpdateProvider.AddPrerequisites(new List<Update> { app, other }));

            // Once driver requires a restart, the result is driver alone, without its prerequisite
            // runtime, app or other.
            driver.RestartRequired = true;
            Assert.Equal(new[] { driver }, UpdateProvider.AddPrerequisites(new List<Update> { app, other }));
        }
    }
}
