using System.Collections.Generic;
using System.IO;
using Torlalor.UpdateManager.Errors;
using Torlalor.UpdateManager.UpdateModel;
using Xunit;

namespace UpdateLib.Tests
{
    public class UpdateProviderTests : IClassFixture<SettingsFolderFixture>
    {
        private const string Definitions = @"<UpdateDefinitions><Update version=""*"">
  <Products type=""Viewer"" id=""{11111111-2222-3333-4444-555555555555}""><Product lang=""en"" error=""true"">ProductDefinitions.xml</Product></Products>
</Update></UpdateDefinitions>";

        private static ErrorException CheckFolder(string folder)
        {
            List<string> failed;
            return Assert.Throws<ErrorException>(() => UpdateProvider.GetAvailableUpdates(new UpdateRequest(ProductTypes.All, folder, false, false), out failed));
        }

        [Fact]
        public void GetAvailableUpdates_FromFolder_DecryptsDefinitionsAndReachesSignatureCheck()
        {
            string folder = TestFiles.NewFolder();
            TestFiles.WriteCoded(Path.Combine(folder, "UpdateDefinitions.xml"), Definitions);

            ErrorException error = CheckFolder(folder);

            Assert.Equal((int)ModelErrors.DefinitionXmlSignatureNotFound, error.ErrorNumber);
        }
    }
}
