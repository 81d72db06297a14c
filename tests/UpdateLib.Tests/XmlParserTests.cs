/*
 * Tests the update library's XML readers by feeding them inline documents and checking the objects
 * they return. The formats covered are update packages, file-metadata lists, marketing-name
 * tables, update-definition sections, coded product definitions and signed documents. Some readers
 * also set static state as they parse, such as the push frequency, the provider message and the
 * definition-code file in the settings folder. Those tests therefore check that state right after
 * the call that sets it, and remove any file they write. Local helpers build multi-section
 * documents, fill in encoded definition codes and sign a document with a throwaway key.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using Torlalor.UpdateManager;
using Torlalor.UpdateManager.Errors;
using Torlalor.UpdateManager.UpdateModel;
using Torlalor.UpdateManager.UpdateModel.Xml;
using Torlalor.UpdateManager.Utilities;
using Xunit;

namespace UpdateLib.Tests
{
    /// <summary>
    /// The fixture instance is shared by every test in the class; the definition-code test writes
    /// into UpdateManagerConstants.SettingsFolder, so that folder must be usable when the test
    /// runs.
    /// </summary>
    public class XmlParserTests : IClassFixture<SettingsFolderFixture>
    {
        [Fact]
        public void ParseUpdates_StandardFormat_ReadsUpdatesFilesAndPrerequisites()
        {
            // U2 comes first and lists U1, which comes second, as its prerequisite; the assertion
            // at the next step expects document order, not dependency order.
            string xml = @"<Package><Update type=""GenericProduct"" product=""{11111111-2222-3333-4444-555555555555}"">
  <UpdateItem id=""U2"">
    <Name>Service pack</Name>
    <CurrentProductVersion>2.0.0.0</CurrentProductVersion>
    <UpdateType>8</UpdateType>
    <InstallArguments>/qn</InstallArguments>
    <Files><File><MD5Hash>ABC</MD5Hash><Size>12</Size><Location>sp/setup.msi</Location></File>
      <AdditionalFile><Size>3</Size><Location>sp/readme.txt</Location></AdditionalFile></Files>
    <Prerequisites><UpdateID name=""1.5"">U1</UpdateID></Prerequisites>
    <PushInformation pushOnly=""true"" activeDate=""2024-02-01""><PostponeLimit>2</PostponeLimit><ForceAfterDate>2024-03-01</ForceAfterDate></PushInformation>
  </UpdateItem>
  <UpdateItem id=""U1""><Name>Runtime</Name><IsPrerequisite>true</IsPrerequisite><UpdateType>10</UpdateType>
    <Files><ZipFile><ZipPrimaryFile file=""rt.dll"" password=""xyz""/><Size>5</Size><Location>rt.zip</Location></ZipFile></Files></UpdateItem>
</Update></Package>";

            var updates = XmlParserManager.ParseUpdates(xml);

            Assert.Equal(new[] { "U2", "U1" }, updates.Select(u => u.UpdateId));
            var update = Assert.IsType<ExecutableUpdate>(updates[0]);
            Assert.Equal("Service pack", update.Name);
            Assert.Equal("/qn", update.InstallArguments);
            Assert.Equal(ProductTypes.GenericProduct, update.Product);
            Assert.Equal(UpdateType.MsiBasedUpdate, update.Type);
            // A File element and an AdditionalFile element both land in Files, but only the File
            // element becomes PrimaryFile.
            Assert.Equal(new[] { "sp/setup.msi", "sp/readme.txt" }, update.Files.Select(f => f.Location));
            Assert.Equal("sp/setup.msi", update.PrimaryFile.Location);
            // Size is expected to be the sum of both file entries, 12 + 3 = 15.
            Assert.Equal(15, update.Size);
            Assert.Equal(new[] { "U1" }, update.PrerequisitesId);
            Assert.Equal(new[] { "1.5" }, update.PrerequisitesVersion);
            Assert.True(update.PushUpdate && update.PushInformation.PushOnly);
            Assert.Equal(new DateTime(2024, 3, 1), update.PushInformation.ForceAfterDate);
            Assert.Equal(2, update.PushInformation.PostponeLimit);
            var fileUpdate = Assert.IsType<FileUpdate>(updates[1]);
            Assert.True(fileUpdate.IsPrerequisite);
            // A ZipFile element is expected to yield a ZipFileInformation as the primary file,
            // carrying the ZipPrimaryFile attributes.
            var zip = Assert.IsType<ZipFileInformation>(fileUpdate.PrimaryFile);
            Assert.Equal("rt.dll", zip.ZipPrimaryFileName);
            Assert.Equal("xyz", zip.ZipPassword);

            // The compact item puts its elements in another order, adds OSCompatibility and has no
            // Files, so the reader must not rely on element order or on Files being present.
            string compact = @"<Package><Update type=""GenericProduct"" product=""{P}""><UpdateItem id=""C""><UpdateType>8</UpdateType><InstallArguments>/qn</InstallArguments>" +
                "<OSCompatibility>0</OSCompatibility><Name>Compact</Name></UpdateItem></Update></Package>";
            var compactUpdate = Assert.IsType<ExecutableUpdate>(Assert.Single(XmlParserManager.ParseUpdates(compact)));
            Assert.Equal("/qn", compactUpdate.InstallArguments);
            Assert.Equal("Compact", compactUpdate.Name);
        }

        [Fact]
        public void ParseUpdates_MetadataAndMarketingNamesFormats_GiveINSITEUpdates()
        {
            // Three FileUpdate rows go in but only one update is expected out: the row with a
            // non-hex MD5Hash and the row with UpdateType 7 must be dropped.
            string metadata = @"<FileInformation ZippedFilesCount=""2""><UpdateManagerUpdate>
  <FileUpdate UpdateType=""1"" Size=""10"" MD5Hash=""0123456789abcdef0123456789abcdef"" Name=""fis.dat"" Location=""FIS/fis.dat"" Year=""2024"" Month=""5"" Day=""6"" />
  <FileUpdate UpdateType=""2"" Size=""10"" MD5Hash=""not-hex"" Name=""bad.chm"" Location=""help/bad.chm"" Year=""2024"" Month=""5"" Day=""6"" />
  <FileUpdate UpdateType=""7"" Size=""10"" Name=""wrongtype.dat"" Location=""x"" Year=""2024"" Month=""5"" Day=""6"" />
</UpdateManagerUpdate></FileInformation>";
            // The marketing-name table is a second root format read by the same ParseUpdates entry
            // point.
            string marketing = @"<configMD><row seid=""FIS.DAT"">Fuel system</row></configMD>";

            var metadataUpdate = Assert.IsType<MetadataFileUpdate>(Assert.Single(XmlParserManager.ParseUpdates(metadata)));
            var marketingUpdate = Assert.Single(XmlParserManager.ParseUpdates(marketing));

            Assert.Equal(UpdateType.FISType, metadataUpdate.Type);
            // The Year, Month and Day attributes combine into CreatedDate: 2024, 5, 6 gives 6 May
            // 2024.
            Assert.Equal(new DateTime(2024, 5, 6), metadataUpdate.CreatedDate);
            Assert.Equal("FIS/fis.dat", metadataUpdate.PrimaryFile.Location);
            Assert.Equal(UpdateManagerConstants.INSITEProductID, metadataUpdate.ProductId);
            Assert.Equal(UpdateType.MarketingNamesType, marketingUpdate.Type);
            // The upper-case seid attribute is expected back lower-cased as the update name, and
            // the row text becomes its description.
            Assert.Equal("fis.dat", marketingUpdate.Name);
            Assert.Equal("Fuel system", marketingUpdate.Description);
        }

        [Fact]
        public void ParseUpdates_UnknownFormat_ThrowsErrorParsingUpdatesFromXml()
        {
            // An unrecognised root element is reported as an ErrorException whose inner exception
            // is a NotSupportedException.
            var error = Assert.Throws<ErrorException>(() => XmlParserManager.ParseUpdates("<Catalog><Item /></Catalog>"));

            Assert.Equal((int)ModelErrors.ErrorParsingUpdatesFromXml, error.ErrorNumber);
            Assert.IsType<NotSupportedException>(error.InnerException);
        }

        [Fact]
        public void GetUpdateDefinitions_TakesTheSectionOfThisVersion()
        {
            // Only the middle section should be read; its PushFrequency and Message also feed
            // static properties that later calls in this test overwrite.
            string xml = @"<UpdateDefinitions>
  <Update version=""2.5.*""><Products type=""Old"" id=""{A}""><Product lang=""en"" error=""true"">old.xml</Product></Products></Update>
  <Update version=""1.0.*"" PushFrequency=""120"">
    <Message lang=""en"">Maintenance tonight</Message>
    <Products type=""INSITE"" id=""" + UpdateManagerConstants.INSITEProductID + @"""><Product lang=""de"" error=""false"">INSITE/defs.xml</Product></Products>
    <Products type=""Viewer"" id=""{V}""><Product lang=""en"" error=""true"">Viewer/defs.xml</Product></Products>
  </Update>
  <Update version=""3.*""><Products type=""New"" id=""{N}""><Product lang=""en"" error=""true"">new.xml</Product></Products></Update>
</UpdateDefinitions>";

            var definitions = UpdateDefinitionsXmlParser.GetUpdateDefinitions(xml);

            Assert.Equal(new[] { "INSITE", "Viewer" }, definitions.Select(d => d.ProductName));
            // The first product type maps to its own ProductTypes value, while "Viewer" falls back
            // to GenericProduct even though ProductName keeps "Viewer".
            Assert.Equal(new[] { "INSITE", "GenericProduct" }, definitions.Select(d => d.Products.ToString()));
            Assert.Equal(new[] { "INSITE/defs.xml", "Viewer/defs.xml" }, definitions.Select(d => d.Location));
            // ShowError comes from each Product's error attribute, so "false" and "true" give
            // false and true.
            Assert.Equal(new[] { false, true }, definitions.Select(d => d.ShowError));
            Assert.Equal("de", definitions[0].Language);
            // PushFrequency is read as minutes, so 120 becomes a two-hour TimeSpan.
            Assert.Equal(TimeSpan.FromMinutes(120), UpdateDefinitionsXmlParser.PushFrequency);
            // This must be checked before the following calls, because each new parse replaces
            // UpdateProvider.Message.
            Assert.Equal("Maintenance tonight", UpdateProvider.Message);
            // Each call builds a two-section document and expects exactly one product back; the
            // expected name fixes which version pattern the parser must pick for that pair.
            Assert.Equal("Ten", Assert.Single(UpdateDefinitionsXmlParser.GetUpdateDefinitions(Sections("9.0.0.0", "Nine", "10.0.0.0", "Ten"))).ProductName);
            Assert.Equal("Three", Assert.Single(UpdateDefinitionsXmlParser.GetUpdateDefinitions(Sections("1.0.0", "Three", "3.*", "New"))).ProductName);
            // The section chosen by the previous call has no Message element, so the message set
            // at the first parse is expected to be cleared to an empty string.
            Assert.Equal("", UpdateProvider.Message);
            Assert.Equal("Two", Assert.Single(UpdateDefinitionsXmlParser.GetUpdateDefinitions(Sections("2.0", "Two", "2.0.0.0", "Four"))).ProductName);
            Assert.Equal("OneZero", Assert.Single(UpdateDefinitionsXmlParser.GetUpdateDefinitions(Sections("1.0", "OneZero", "3.*", "New"))).ProductName);
        }

        /// <summary>
        /// Takes alternating version and product-type strings and turns each pair into one Update
        /// section with a single English product; an odd count would index past the end of the
        /// array.
        /// </summary>
        private static string Sections(params string[] versionsAndProducts)
        {
            string xml = "<UpdateDefinitions>";
            for (int i = 0; i < versionsAndProducts.Length; i += 2)
            {
                xml += "<Update version=\"" + versionsAndProducts[i] + "\"><Products type=\"" + versionsAndProducts[i + 1] + "\" id=\"{P}\"><Product lang=\"en\" error=\"true\">p.xml</Product></Products></Update>";
            }
            return xml + "</UpdateDefinitions>";
        }

        /// <summary>
        /// Composite format string: its three placeholders receive encoded definition codes, which
        /// is why product ids use square brackets instead of braces that string.Format would read
        /// as items. The first block has no code, and the coded blocks carry a future expiry, a
        /// past expiry and no expiry.
        /// </summary>
        private const string ProductDefinitions = @"<Definitions>
<ProductDefinitions>
  <Product product=""Viewer"" id=""[V]"">
    <Update lang=""en"" showError=""true"">Viewer/Updates.xml</Update>
    <ShowHistory>true</ShowHistory>
    <ProductRegistrationInformation>
      <ProductRegistryPath>
        <KeyPath>SOFTWARE\Torlalor Inc.\Viewer</KeyPath>
      </ProductRegistryPath>
      <ProductPathKeyName>Version</ProductPathKeyName>
      <RegistryExtensions>
        <Extension>Install</Extension>
      </RegistryExtensions>
      <ExecutableName>Viewer.exe</ExecutableName>
      <ProductVersionDetection>1</ProductVersionDetection>
      <EnvironmentVariable>2</EnvironmentVariable>
      <RelativeFilePath>Torlalor/Viewer.exe</RelativeFilePath>
    </ProductRegistrationInformation>
    <ProgramRunningIdentifiers>ViewerMutex,ViewerHelper</ProgramRunningIdentifiers>
  </Product>
</ProductDefinitions>
<ProductDefinitions definitionCode=""{0}"" expiryDate=""2099-01-01""><Product product=""Alpha"" id=""[A]""><Update lang=""en"" showError=""true"">a.xml</Update></Product></ProductDefinitions>
<ProductDefinitions definitionCode=""{1}"" expiryDate=""2001-01-01""><Product product=""Beta"" id=""[B]""><Update lang=""en"" showError=""true"">b.xml</Update></Product></ProductDefinitions>
<ProductDefinitions definitionCode=""{2}""><Product product=""Gamma"" id=""[G]""><Update lang=""en"" showError=""true"">g.xml</Update></Product></ProductDefinitions>
</Definitions>";

        private static string CodedDefinitions()
        {
            // Encodes the three codes with the same second argument and fills placeholders 0, 1
            // and 2 in that order.
            return string.Format(ProductDefinitions, Cryption.Crypt("ALPHA", 15), Cryption.Crypt("BETA", 15), Cryption.Crypt("GAMMA", 15));
        }

        [Fact]
        public void GetProductDefinitions_ReadsRegistrationRunningIdentifiersAndHistory()
        {
            // With no definition-code file in the settings folder, only the block without
            // definitionCode is expected back.
            var definition = Assert.Single(ProductDefinitionsXMLParser.GetProductDefinitions(CodedDefinitions()));

            Assert.Equal("Viewer", definition.ProductName);
            Assert.Equal("[V]", definition.ProductID);
            Assert.Equal(ProductTypes.GenericProduct, definition.Products);
            Assert.Equal("Viewer/Updates.xml", definition.Location);
            Assert.True(definition.ShowError && definition.ShowHistory);
            // The comma-separated ProgramRunningIdentifiers text is split into separate entries.
            Assert.Equal(new[] { "ViewerMutex", "ViewerHelper" }, definition.InstalledVerInformation.ProgramRunningIdentifier);
            var registration = definition.InstalledVerInformation.productRegInfo;
            Assert.Equal(new[] { @"SOFTWARE\Torlalor Inc.\Viewer" }, registration.productRegistryPath);
            Assert.Equal("Version", registration.ProductPathKeyName);
            Assert.Equal(new[] { "Install" }, registration.RegistryExtension);
            Assert.Equal("Viewer.exe", registration.ExecutableName);
            // The numeric ProductVersionDetection and EnvironmentVariable values are expected to
            // map to these enum members.
            Assert.Equal(CheckType.KeyValueCheck, registration.ProductVersionDetection);
            Assert.Equal(SpecialFolders.CommonApplicationData, registration.EnvironmentVariable);
            Assert.Equal("Torlalor/Viewer.exe", registration.RelativeFilePath);
        }

        [Fact]
        public void GetProductDefinitions_DefinitionCodeFile_AddsListedUnexpiredCodes()
        {
            string defCodeFile = Path.Combine(UpdateManagerConstants.SettingsFolder, UpdateManagerConstants.DefCodeFile);
            // ALPHA and BETA are listed with checking on: Alpha is added because it has not
            // expired, Beta is dropped because it has expired, and Gamma is ignored because it is
            // not listed.
            File.WriteAllText(defCodeFile, "<DefCode><ProductDefinitionCode>ALPHA,BETA</ProductDefinitionCode><NeedCheckDefinitionCode>true</NeedCheckDefinitionCode></DefCode>");
            try
            {
                var definitions = ProductDefinitionsXMLParser.GetProductDefinitions(CodedDefinitions());

                Assert.Equal(new[] { "Viewer", "Alpha" }, definitions.Select(d => d.ProductName));

                // With NeedCheckDefinitionCode false, even the listed ALPHA code is not applied,
                // leaving only the uncoded product.
                File.WriteAllText(defCodeFile, "<DefCode><ProductDefinitionCode>ALPHA</ProductDefinitionCode><NeedCheckDefinitionCode>false</NeedCheckDefinitionCode></DefCode>");
                Assert.Equal(new[] { "Viewer" }, ProductDefinitionsXMLParser.GetProductDefinitions(CodedDefinitions()).Select(d => d.ProductName));
            }
            finally
            {
                // Removing the file keeps it from changing the result of the other
                // product-definition test.
                File.Delete(defCodeFile);
            }
        }

        [Fact]
        public void VerifyXMLSignature_UnsignedOrForeignKey_IsRefused()
        {
            // A missing signature on a product document is reported with that product's name in
            // Data; a null name reports it as a definitions-file error instead.
            var unsignedProduct = Assert.Throws<ErrorException>(() => XmlSignatureValidator.VerifyXMLSignature("<Package/>", "Viewer"));
            var unsignedDefinitions = Assert.Throws<ErrorException>(() => XmlSignatureValidator.VerifyXMLSignature("<Package/>", null));

            Assert.Equal((int)ModelErrors.XmlSignatureNotFound, unsignedProduct.ErrorNumber);
            Assert.Equal("Viewer", unsignedProduct.Data[UpdateManagerConstants.ProductNameKey]);
            Assert.Equal((int)ModelErrors.DefinitionXmlSignatureNotFound, unsignedDefinitions.ErrorNumber);
            // A well-formed signature from an unknown key is expected to give false rather than an
            // exception.
            Assert.False(XmlSignatureValidator.VerifyXMLSignature(SignWithNewKey("<Package><Update/></Package>"), "Viewer"));
        }

        private static string SignWithNewKey(string xml)
        {
            // PreserveWhitespace keeps the text exactly as signed, so the verifier hashes the same
            // content.
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(xml);
            // A fresh 2048-bit RSA key is created on each call, so the signature never matches the
            // key the validator checks against.
            var signed = new SignedXml(document) { SigningKey = new RSACryptoServiceProvider(2048) };
            // An empty URI references the whole document, and the enveloped transform leaves the
            // signature element out of the digest.
            var reference = new Reference("");
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signed.AddReference(reference);
            signed.ComputeSignature();
            // GetXml returns an element owned by another XmlDocument, so it must be imported
            // before it can be appended under the root.
            document.DocumentElement.AppendChild(document.ImportNode(signed.GetXml(), true));
            return document.OuterXml;
        }
    }
}
