using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Torlalor.UpdateManager.Utilities;
using Xunit;

namespace UpdateLib.Tests
{
    public class HashTests : IClassFixture<SettingsFolderFixture>
    {
        private static string Hex(byte[] hash)
        {
            return string.Concat(hash.Select(b => b.ToString("X2")));
        }

        [Fact]
        public void GenerateMD5Hash_GivesTheFilesMD5()
        {
            string file = Path.Combine(TestFiles.NewFolder(), "payload.bin");
            File.WriteAllBytes(file, Enumerable.Range(0, 100000).Select(i => (byte)(i * 7)).ToArray());

            string hash = MD5Generator.DefaultInstance.GenerateMD5Hash(file);

            Assert.Equal(Hex(MD5.Create().ComputeHash(File.ReadAllBytes(file))), hash);
        }
    }
}
