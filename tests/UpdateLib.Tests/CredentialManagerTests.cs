/*
 * Checks that CredentialManager stores a user and password per address, reads them back unchanged
 * and deletes them.
 */
using Torlalor.UpdateManager;
using Xunit;

namespace UpdateLib.Tests
{
    public class CredentialManagerTests
    {
        [Fact]
        public void WriteReadDeleteCredential_RoundTripsUserAndPassword()
        {
            const string address = "http://proxy.example/updates";

            // The password holds a non-ASCII letter, so the round trip also checks its text
            // encoding.
            Assert.True(CredentialManager.WriteCredential(address, "domain\\user", "pa55wörd"));
            Credential credential = CredentialManager.ReadCredential(address);

            Assert.Equal("domain\\user", credential.UserName);
            Assert.Equal("pa55wörd", credential.Password);
            Assert.Equal(address, credential.ApplicationAddress);
            Assert.True(CredentialManager.DeleteCredential(address));
            // Once the credential is deleted, reading yields null and deleting again returns
            // false, as deleting an empty address does.
            Assert.Null(CredentialManager.ReadCredential(address));
            Assert.False(CredentialManager.DeleteCredential(address));
        }

        [Fact]
        public void DeleteCredential_EmptyAddress_IsFalse()
        {
            Assert.False(CredentialManager.DeleteCredential(""));
        }
    }
}
