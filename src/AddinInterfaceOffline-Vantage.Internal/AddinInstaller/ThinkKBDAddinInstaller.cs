/*
 * Registers an add-in installer through a MEF export. On install it seeds per-user registry values
 * under the QuickClean key. On uninstall it removes the QuickClean and KBDMgr subtrees under the
 * shared parent key. Install builds two entries, each a string encrypted with DPAPI and stored as
 * binary, and RecordData opens or creates the key and writes them. Each registry step swallows its
 * exceptions, so failures pass silently.
 */
using Evritra.Vantage.Addin;
using Microsoft.Win32;
using System;
using System.ComponentModel.Composition;
using System.Security.Cryptography;
using System.Text;

namespace Evritra.Vantage.Installer
{
    [Export(typeof(IAddinInstallation))]
    public class ThinkKBDAddinInstaller : IAddinInstallation
    {
        private readonly string evritraPath = @"SOFTWARE\Evritra";
        private readonly string appName = "QuickClean";
        private readonly string appUDKName = "Evritra Settings KBDMgr";
        private readonly string QCPath = @"SOFTWARE\Evritra\QuickClean";
        private readonly string RegistryKey_UsageTime = "NotTempData1";
        private readonly string RegistryKey_UsageCount = "NotTempData2";

        /// <summary>
        /// Holds a value name, a payload and a registry kind for RecordData; the two-argument
        /// constructor passes RegistryValueKind.None as the kind.
        /// </summary>
        public struct RegistryKeyVlaue
        {
            public string ValueName { get; }
            public object Value { get; }
            public RegistryValueKind DataType { get; }
            public RegistryKeyVlaue(string ValueName, object Value, RegistryValueKind DataType)
            {
                this.ValueName = ValueName;
                this.Value = Value;
                this.DataType = DataType;
            }
            public RegistryKeyVlaue(string ValueName, object Value) : this(ValueName, Value, RegistryValueKind.None)
            {
            }
        }

        public void Install(string previousVersion)
        {
            QuickCleanInstall();
        }

        public void Uninstall()
        {
            QuickCleanUnInstall();
            UDKUnInstall();
        }

        public void QuickCleanInstall()
        {
            RegistryKeyVlaue[] rkeyVlauenames = new RegistryKeyVlaue[2];
            // Usage time starts one day before now, formatted with the current culture's default
            // DateTime text, so any reader must parse that same format.
            rkeyVlauenames[0] = new RegistryKeyVlaue(RegistryKey_UsageTime, Encrypt(DateTime.Now.AddDays(-1).ToString()), RegistryValueKind.Binary);
            // The count starts at zero, stored as encrypted text "0" rather than as a DWORD.
            rkeyVlauenames[1] = new RegistryKeyVlaue(RegistryKey_UsageCount, Encrypt((0).ToString()), RegistryValueKind.Binary);
            RecordData(QCPath, rkeyVlauenames);
        }

        public void QuickCleanUnInstall()
        {
            RegistryKey registry = null;
            try
            {
                registry = Registry.CurrentUser.OpenSubKey(evritraPath, true);
                // DeleteSubKeyTree throws when the subkey is absent; the catch turns that into a
                // silent no-op.
                registry?.DeleteSubKeyTree(appName);
            }
            catch
            {
                registry = null;
            }
            finally
            {
                registry?.Dispose();
            }
        }
        public void UDKUnInstall()
        {
            RegistryKey registry = null;
            try
            {
                registry = Registry.CurrentUser.OpenSubKey(evritraPath, true);
                // Reopens the parent key on its own, so this removal still runs when
                // QuickCleanUnInstall has failed.
                registry?.DeleteSubKeyTree(appUDKName);
            }
            catch
            {
                registry = null;
            }
            finally
            {
                registry?.Dispose();
            }
        }


        public static void RecordData(string path, params RegistryKeyVlaue[] values)
        {
            RegistryKey registry = null;
            try
            {
                // Opens the key writable first and creates it only when it is missing.
                registry = Registry.CurrentUser.OpenSubKey(path, true);
                if (registry == null)
                {
                    registry = Registry.CurrentUser.CreateSubKey(path, true);
                }

                foreach (var item in values)
                {
                    // Binary kind needs a byte[] value, which Encrypt supplies; a throw here skips
                    // the remaining values.
                    registry?.SetValue(item.ValueName, item.Value, item.DataType);
                }
            }
            catch (Exception)
            {
                registry = null;
            }
            finally
            {
                registry?.Close();
            }
        }

        public static byte[] Encrypt(string str)
        {
            // Uses CurrentUser scope with no extra entropy, so only the same Windows user can
            // unprotect the bytes.
            return ProtectedData.Protect(Encoding.UTF8.GetBytes(str), null, DataProtectionScope.CurrentUser);
        }
    }
}
