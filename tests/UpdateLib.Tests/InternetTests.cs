/*
 * Runs UpdateProvider and CommunicationProvider against a local TestHttpServer. Each test instance
 * writes the coded URL of the server's UpdateDefinitions.xml into the key file in the settings
 * folder, which UpdateProvider reads as its definitions URL. Dispose stops the server, deletes the
 * key file and resets the static ProxyMode to NoProxy so a manual proxy does not carry into later
 * tests. Served files are coded with TestFiles.Coded unless a test asks for raw bytes.
 * server.Requests records each requested path or absolute URL in order, so tests can count retries
 * and show that cached reads make no requests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Torlalor.UpdateManager;
using Torlalor.UpdateManager.Errors;
using Torlalor.UpdateManager.FCL_Wrappers;
using Torlalor.UpdateManager.UpdateModel;
using Torlalor.UpdateManager.UpdateModel.Xml;
using Torlalor.UpdateManager.Utilities;
using Xunit;

namespace UpdateLib.Tests
{
    public class InternetTests : IClassFixture<SettingsFolderFixture>, IDisposable
    {
        /// <summary>
        /// The file named key in the settings folder. Once it is deleted, GetUpdateDefinitionsUrl
        /// falls back to UpdateManagerUrl plus UpdateDefinitions.xml.
        /// </summary>
        private readonly string keyFile = Path.Combine(UpdateManagerConstants.SettingsFolder, "key");
        private readonly TestHttpServer server = new TestHttpServer();

        /// <summary>
        /// Points the library at the test server through the settings file "key".
        /// </summary>
        public InternetTests()
        {
            // Coded with SeedValue. GetUpdateDefinitionsUrl must decode this back to the full URL
            // of the definitions file.
            File.WriteAllText(keyFile, Cryption.Crypt(server.Url + "UpdateDefinitions.xml", UpdateManagerConstants.SeedValue));
        }

        public void Dispose()
        {
            server.Dispose();
            File.Delete(keyFile);
            CommunicationProvider.ProxyMode = ProxyMode.NoProxy;
        }

        /// <summary>
        /// Stores the body for a request path, coded by default as the definitions files are read.
        /// Raw UTF-8 is used for the byte-level GetWebResponse tests.
        /// </summary>
        private void Serve(string path, string text, bool coded = true)
        {
            server.Files[path] = coded ? TestFiles.Coded(text) : Encoding.UTF8.GetBytes(text);
        }

        private void ServeDefinitions(string productDefinitions)
        {
            // The definitions list one Viewer product whose ProductDefinitions.xml is on the same
            // server. Passing null leaves that file unserved, so the retry path can be tested.
            Serve("/UpdateDefinitions.xml", @"<UpdateDefinitions><Update version=""*"">
  <Products type=""Viewer"" id=""{11111111-2222-3333-4444-555555555555}""><Product lang=""en"" error=""true"">" + server.Url + "Viewer/ProductDefinitions.xml</Product></Products></Update></UpdateDefinitions>");
            if (productDefinitions != null)
            {
                Serve("/Viewer/ProductDefinitions.xml", productDefinitions);
            }
        }

        private static ErrorException CheckInternet(bool useCachedData)
        {
            List<string> failed;
            // Asks for internet updates of all product types and returns the exception the call
            // must throw. ThrowsAny accepts ErrorException or any type derived from it.
            return Assert.ThrowsAny<ErrorException>(() => UpdateProvider.GetAvailableUpdates(new UpdateRequest(ProductTypes.All, UpdateLocation.Internet, false, useCachedData), out failed));
        }

        [Fact]
        public void GetUpdateDefinitionsUrl_IsTheDecodedKeyFileOrTheDefault()
        {
            Assert.Equal(server.Url + "UpdateDefinitions.xml", UpdateProvider.GetUpdateDefinitionsUrl());
            File.Delete(keyFile);
            Assert.Equal(UpdateManagerConstants.UpdateManagerUrl + "UpdateDefinitions.xml", UpdateProvider.GetUpdateDefinitionsUrl());
        }

        [Fact]
        public void GetAvailableUpdates_FromInternet_DownloadsDefinitionsAndChecksTheProductFileSignature()
        {
            ServeDefinitions("<ProductDefinitions />");

            ErrorException error = CheckInternet(false);

            // The product file here is an empty, unsigned element, so the check stops at
            // XmlSignatureNotFound and tags the error with the product name. The request log shows
            // the definitions fetched before the product file.
            Assert.Equal((int)ModelErrors.XmlSignatureNotFound, error.ErrorNumber);
            Assert.Equal("Viewer", error.Data[UpdateManagerConstants.ProductNameKey]);
            Assert.Equal(new[] { "/UpdateDefinitions.xml", "/Viewer/ProductDefinitions.xml" }, server.Requests);
        }

        [Fact]
        public void GetAvailableUpdates_WithCachedData_ReadsTheCacheWithoutRequests()
        {
            ServeDefinitions("<ProductDefinitions />");
            CheckInternet(false);
            // The first call fills the cache. The second call, with useCachedData, reaches the
            // same signature error without any new request.
            int requests = server.Requests.Count;

            ErrorException error = CheckInternet(true);

            Assert.Equal((int)ModelErrors.XmlSignatureNotFound, error.ErrorNumber);
            Assert.Equal(requests, server.Requests.Count);
        }

        [Fact]
        public void GetAvailableUpdates_MissingFiles_AreTriedThreeTimes()
        {
            // Nothing is served yet, so the definitions request fails. Then the definitions appear
            // but the product file does not.
            ErrorException noDefinitions = CheckInternet(false);
            ServeDefinitions(null);
            ErrorException noProductFile = CheckInternet(false);

            Assert.Equal((int)ModelErrors.ErrorCreatingWebResponse, noDefinitions.ErrorNumber);
            Assert.Equal((int)ModelErrors.ProductServerNotFound, noProductFile.ErrorNumber);
            Assert.Equal("Viewer", noProductFile.Data[UpdateManagerConstants.ProductNameKey]);
            // The missing product file gets three tries before ProductServerNotFound. The
            // definitions file was asked for four times across both calls.
            Assert.Equal(3, server.Requests.Count(r => r == "/Viewer/ProductDefinitions.xml"));
            Assert.Equal(4, server.Requests.Count(r => r == "/UpdateDefinitions.xml"));
        }

        [Fact]
        public void DefinitionCodes_UnsignedProductFile_FindNothing()
        {
            // The product file carries a coded definition code but no signature. GetDefinitionCode
            // returns false, and GetDefinitionCodesList hands back the same list object with
            // ProductName still null, though the product file was fetched.
            ServeDefinitions("<ProductDefinitions definitionCode=\"" + Cryption.Crypt("ALPHA", 15) + "\" expiryDate=\"2099-01-01\" />");
            var codes = new List<DefCodeInfo> { new DefCodeInfo { DefCode = "ALPHA" } };

            string product, expiry, status;
            Assert.False(UpdateProvider.GetDefinitionCode("ALPHA", out product, out expiry, out status));
            Assert.Same(codes, UpdateProvider.GetDefinitionCodesList(codes));
            Assert.Null(codes[0].ProductName);
            Assert.Contains("/Viewer/ProductDefinitions.xml", server.Requests);
        }

        [Fact]
        public void GetDefinitonCodeInfo_ActiveExpiredOrUnknown()
        {
            string xml = "<Definitions><ProductDefinitions definitionCode=\"" + Cryption.Crypt("ALPHA", 15) + "\" expiryDate=\"2099-01-01\" />" +
                "<ProductDefinitions definitionCode=\"" + Cryption.Crypt("BETA", 15) + "\" expiryDate=\"2001-01-01\" /></Definitions>";
            string expiry, status;

            // The parser works on the XML directly, without a signature check. The plain code
            // passed in is matched against the coded attribute. A future expiry gives
            // DefCodeStatusAsActive, a past one DefCodeStatusAsExpired, and an unknown code
            // returns false.
            Assert.True(ProductDefinitionsXMLParser.GetDefinitonCodeInfo(xml, "ALPHA", out expiry, out status));
            Assert.Equal("2099-01-01", expiry);
            Assert.Equal(UpdateManagerConstants.DefCodeStatusAsActive, status);
            Assert.True(ProductDefinitionsXMLParser.GetDefinitonCodeInfo(xml, "BETA", out expiry, out status));
            Assert.Equal(UpdateManagerConstants.DefCodeStatusAsExpired, status);
            Assert.False(ProductDefinitionsXMLParser.GetDefinitonCodeInfo(xml, "GAMMA", out expiry, out status));
        }

        [Fact]
        public void GetWebResponse_GivesTheBodyFromTheOffset()
        {
            Serve("/data.bin", "0123456789", false);

            // The second argument is a byte offset. With 4 the body starts at the fifth character:
            // 0123456789 becomes 456789.
            using (HttpWebResponse whole = CommunicationProvider.GetWebResponse(server.Url + "data.bin"))
            using (HttpWebResponse rest = CommunicationProvider.GetWebResponse(server.Url + "data.bin", 4))
            {
                Assert.Equal("0123456789", new StreamReader(whole.GetResponseStream()).ReadToEnd());
                Assert.Equal("456789", new StreamReader(rest.GetResponseStream()).ReadToEnd());
            }
        }

        [Fact]
        public void GetWebResponse_ManualProxySettings_SendTheRequestThroughTheProxy()
        {
            Serve("/data.bin", "proxied", false);
            // The proxy is the test server itself. In ManualSettings mode a request for an
            // unresolvable host still reaches the server, which records the absolute URL as a
            // proxy receives it.
            CommunicationProvider.Proxy = new ProxyInfo("http://127.0.0.1", "", "", new Uri(server.Url).Port);
            CommunicationProvider.ProxyMode = ProxyMode.ManualSettings;

            using (HttpWebResponse response = CommunicationProvider.GetWebResponse("http://updates.invalid/data.bin"))
            {
                Assert.Equal("proxied", new StreamReader(response.GetResponseStream()).ReadToEnd());
            }
            Assert.Equal(new[] { "http://updates.invalid/data.bin" }, server.Requests);
        }

        [Fact]
        public void GetWebResponse_NotFoundOrRefused_MapToModelErrors()
        {
            string refusedUrl;
            // Starting and disposing a server leaves a URL with nothing listening, giving a
            // refused connection.
            using (var closed = new TestHttpServer())
            {
                refusedUrl = closed.Url + "data.bin";
            }

            var notFound = Assert.Throws<WebErrorException>(() => CommunicationProvider.GetWebResponse(server.Url + "missing.bin"));
            var refused = Assert.Throws<WebErrorException>(() => CommunicationProvider.GetWebResponse(refusedUrl));
            CommunicationProvider.Proxy = new ProxyInfo("", "", "", ProxyInfo.NoPortDefined);
            var unresolved = Assert.Throws<WebErrorException>(() => CommunicationProvider.GetWebResponse("http://updates.invalid/data.bin"));

            // A 404 maps to FileNotFound and a refused connection to WebsiteDownOrUnreachable. A
            // host that cannot be reached by name maps to ErrorCreatingWebResponse.
            Assert.Equal((int)ModelErrors.FileNotFound, notFound.ErrorNumber);
            Assert.Equal((int)ModelErrors.WebsiteDownOrUnreachable, refused.ErrorNumber);
            Assert.Equal((int)ModelErrors.ErrorCreatingWebResponse, unresolved.ErrorNumber);
        }

        [Fact]
        public void ICommunicationProvider_GetWebResponse_WrapsTheResponse()
        {
            Serve("/data.bin", "0123456789", false);
            ICommunicationProvider provider = new CommunicationProvider();

            // Through the interface the response comes wrapped in HttpWebResponseWrapper.
            // ContentLength is the 8 bytes left after offset 2, and LastModified is the server's
            // header read back in UTC.
            using (IHttpWebResponse response = provider.GetWebResponse(server.Url + "data.bin", 2))
            {
                Assert.IsType<HttpWebResponseWrapper>(response);
                Assert.Equal(8, response.ContentLength);
                Assert.Equal(new DateTime(2024, 1, 1), response.LastModified.ToUniversalTime());
                Assert.Equal("23456789", new StreamReader(response.GetResponseStream()).ReadToEnd());
            }
        }
    }
}
