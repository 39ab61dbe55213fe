/*
 * Tests the installer add-in against the current user's registry, reaching it through its MEF
 * export. Install must store two DPAPI-encrypted binary values under the QuickClean key: a count
 * of zero and a time one day back. A later install must reset the count. Uninstall must remove
 * both keys without failing when they are already gone.
 */
using Evritra.Vantage.Addin;
using Microsoft.Win32;
using System;
using System.ComponentModel.Composition.Hosting;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Evritra.Vantage.Installer.Tests
{
    // One class, so that xunit does not run these registry tests in parallel.
    public class ThinkKBDAddinInstallerTests : IDisposable
    {
        private const string EvritraPath = @"SOFTWARE\Evritra";
        private const string QCPath = @"SOFTWARE\Evritra\QuickClean";
        private const string UDKPath = @"SOFTWARE\Evritra\Evritra Settings KBDMgr";

        /// <summary>
        /// xunit builds a fresh instance for each test, so this clears leftovers before the test
        /// and Dispose clears again after it.
        /// </summary>
        public ThinkKBDAddinInstallerTests() => Dispose();

        /// <summary>
        /// Passing false means a missing key raises no error.
        /// </summary>
        public void Dispose() => Registry.CurrentUser.DeleteSubKeyTree(EvritraPath, false);

        // Reaches the add-in as the host does: through its MEF export.
        private static IAddinInstallation Addin() =>
            new CompositionContainer(new AssemblyCatalog(typeof(ThinkKBDAddinInstaller).Assembly)).GetExportedValue<IAddinInstallation>();

        /// <summary>
        /// Requires a binary value, then removes user-scoped DPAPI protection, with no extra
        /// entropy, and reads the bytes as UTF-8.
        /// </summary>
        private static string Decrypt(RegistryKey key, string name)
        {
            Assert.Equal(RegistryValueKind.Binary, key.GetValueKind(name));
            return Encoding.UTF8.GetString(ProtectedData.Unprotect((byte[])key.GetValue(name), null, DataProtectionScope.CurrentUser));
        }

        [Fact]
        public void InstallWritesYesterdayAndZeroEncrypted()
        {
            Addin().Install(null);
            using (var key = Registry.CurrentUser.OpenSubKey(QCPath, true))
            {
                Assert.Equal("0", Decrypt(key, "NotTempData2"));
                // The stored time must lie between 1 and 1.01 days (about 14 minutes) before now.
                Assert.InRange(DateTime.Now - DateTime.Parse(Decrypt(key, "NotTempData1")), TimeSpan.FromDays(1), TimeSpan.FromDays(1.01));
                // Plants a plain string so the reinstall below must replace it with an encrypted
                // zero.
                key.SetValue("NotTempData2", "7");
            }

            Addin().Install("1.0");
            using (var key = Registry.CurrentUser.OpenSubKey(QCPath))
                Assert.Equal("0", Decrypt(key, "NotTempData2"));
        }

        [Fact]
        public void UninstallDeletesBothKeysAndPassesOverMissingOnes()
        {
            Registry.CurrentUser.CreateSubKey(QCPath).Close();
            Registry.CurrentUser.CreateSubKey(UDKPath).Close();

            Addin().Uninstall();
            Assert.Null(Registry.CurrentUser.OpenSubKey(QCPath));
            Assert.Null(Registry.CurrentUser.OpenSubKey(UDKPath));

            // Runs with the keys gone, then with the root key gone too; neither may throw.
            Addin().Uninstall();
            Dispose();
            Addin().Uninstall();
        }
    }
}
