using System.Linq;
using Torlalor.UpdateManager;
using Torlalor.UpdateManager.UpdateModel;
using Torlalor.UpdateManager.UpdateModel.Xml;
using Xunit;

namespace UpdateLib.Tests
{
    public class XmlParserTests
    {
        [Fact]
        public void ParseUpdates_StandardFormat_ReadsUpdatesFilesAndPrerequisites()
        {
            string xml = @"<Package><Update type=""GenericProduct"" product=""{11111111-2222-3333-4444-555555555555}"">
  <UpdateItem id=""U2"">
    <Name>Service pack</Name>
    <CurrentProductVersion>2.0.0.0</CurrentProductVersion>
    <UpdateType>8</UpdateType>
    <InstallArguments>/qn</InstallArguments>
    <Files><File><MD5Hash>ABC</MD5Hash><Size>12</Size><Location>sp/setup.msi</Location></File>
      <AdditionalFile><Size>3</Size><Location>sp/readme.txt</Location></AdditionalFile></Files>
    <Prerequisites><UpdateID name=""1.5"">U1</UpdateID></Prerequisites>
  </UpdateItem>
  <UpdateItem id=""U1""><Name>Runtime</Name><IsPrerequisite>true</IsPrerequisite><UpdateType>8</UpdateType>
    <Files><File><Size>5</Size><Location>rt.msi</Location></File></Files></UpdateItem>
</Update></Package>";

            var updates = XmlParserManager.ParseUpdates(xml);

            Assert.Equal(new[] { "U2", "U1" }, updates.Select(u => u.UpdateId));
            var update = Assert.IsType<ExecutableUpdate>(updates[0]);
            Assert.Equal("Service pack", update.Name);
            Assert.Equal("/qn", update.InstallArguments);
            Assert.Equal(ProductTypes.GenericProduct, update.Product);
            Assert.Equal(UpdateType.MsiBasedUpdate, update.Type);
            Assert.Equal(new[] { "sp/setup.msi", "sp/readme.txt" }, update.Files.Select(f => f.Location));
            Assert.Equal("sp/setup.msi", update.PrimaryFile.Location);
            Assert.Equal(15, update.Size);
            Assert.Equal(new[] { "U1" }, update.PrerequisitesId);
            Assert.Equal(new[] { "1.5" }, update.PrerequisitesVersion);
            Assert.True(updates[1].IsPrerequisite);
        }
    }
}
