using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace Licensing.Tests
{
    [LicenseProvider(typeof(LicenseHelper))]
    public class Meter
    {
    }

    public class LicenseCheckTests
    {
        [Fact]
        public void ManagerRefusesWithoutAndWithLicenceFile()
        {
            LicenseHelper helper = new LicenseHelper();
            string path = helper.GetResourceName(typeof(Meter).Assembly, typeof(Meter));
            // Deleting first keeps a file left by an earlier run from letting this check pass.
            File.Delete(path);
            Assert.False(LicenseManager.IsValid(typeof(Meter)));
            // A name, key and signature line that do not verify, so the manager must still refuse.
            File.WriteAllText(path, "Ann Example\nABCD-EFGH-12345678\nAAECAw==\n");
            try
            {
                Assert.False(LicenseManager.IsValid(typeof(Meter)));
                // After the refused lookup the helper reports status 2, flags 3 and one retry.
                Assert.Equal(2, helper.GetStatus());
                Assert.Equal(3U, helper.GetLicenseFlags());
                Assert.Null(helper.GetLicense(LicenseManager.CurrentContext, typeof(Meter), null, false));
                Assert.Equal(1, helper.GetRetryCount());
            }
            finally
            {
                // Removed even on failure, so other tests start without a licence file.
                File.Delete(path);
            }
        }

        [Fact]
        public void RefusalThrowsWhenExceptionsAreAllowed()
        {
            LicenseHelper helper = new LicenseHelper();
            // With exceptions allowed, a refused key throws instead of returning null.
            Assert.Throws<LicenseException>(() => helper.CreateLicense(null, typeof(Meter), new Meter(), true, true, true, false, "ABCD-EFGH-12345678", "Ann", new byte[0], false));
        }

        [Fact]
        public void KeyText()
        {
            LicenseHelper helper = new LicenseHelper();
            // A key of the wrong shape is refused, and so is one of the right shape that fails its
            // check.
            Assert.False(helper.IsTypeLicensed(typeof(Meter), "1234-5678"));
            Assert.False(helper.IsTypeLicensed(typeof(Meter), "ABCD-EFGH-00000000"));
            // Normalizing drops dashes, spaces and slashes and upper-cases. Transforming then
            // regroups into fours: "ABCD-EF12-3".
            Assert.Equal("ABCDEF123", LicenseHelper.NormalizeKey("ab-cd ef12/3"));
            Assert.Equal("ABCD-EF12-3", LicenseHelper.TransformKey("ab-cd ef12/3"));
            Assert.Equal("Ann|ABCDEF123", LicenseHelper.FormatLicenseText("Ann", "ab-cd ef12/3"));
            Assert.Equal(0xE40C292CU, LicenseHelper.ComputeChecksum("a", "", ""));
            uint hash = LicenseHelper.ComputeHash("text", "", "");
            // Changing the second or the third argument changes the hash, so both feed into it.
            Assert.NotEqual(hash, LicenseHelper.ComputeHash("text", "p", ""));
            Assert.NotEqual(hash, LicenseHelper.ComputeHash("text", "", "s"));
        }

        [Fact]
        public void SignatureHoldsOnlyForItsData()
        {
            using (RSA pair = new RSACryptoServiceProvider(1024))
            {
                byte[] data = Encoding.UTF8.GetBytes("Ann|ABCDEF123");
                byte[] signature = pair.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                RSA publicKey = LicenseHelper.LoadRsaKey(pair.ToXmlString(false));
                Assert.True(LicenseHelper.VerifySignature(publicKey, data, signature));
                // Flipping one bit of the signed data must make verification fail.
                data[0] ^= 1;
                Assert.False(LicenseHelper.VerifySignature(publicKey, data, signature));
            }
        }

        [Fact]
        public void ReadValueReadsTheUsersRegistry()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\LicensingTests"))
            {
                key.SetValue("Licensee", "Ann");
            }
            try
            {
                // ReadValue takes the key name below Software in the current user's hive.
                Assert.Equal("Ann", LicenseHelper.ReadValue("LicensingTests", "Licensee"));
                // A missing value reads as an empty string, not null.
                Assert.Equal("", LicenseHelper.ReadValue("LicensingTests", "Missing"));
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree("Software\\LicensingTests");
            }
        }
    }
}
