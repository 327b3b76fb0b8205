/*
 * Reads the assembly's company and product names and uses them to find the
 * HKLM\Software\<company>\<product> registry key, which the get, set and delete helpers read and
 * write, returning null or false instead of throwing when any level is missing or access is
 * refused. The static constructor fills CompanyName and Product before it calls
 * Logging.SetupLogging, which reads the log settings through GetRegistryKey, so that order must
 * stay. ConfigureTlsProtocols adds the TLS versions the runtime knows to the process-wide
 * ServicePointManager setting, once per process. MigrateLicense copies a license from the newest
 * versioned subkey into the product key during an upgrade.
 */
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Authentication;
using System.Threading;
using Microsoft.Win32;
using Serilog;

namespace Minobex.SFTPDestination
{
    public class Common
    {

        /// <summary>
        /// Set to 1 by the first ConfigureTlsProtocols call; Interlocked.Exchange makes the check
        /// and the set one atomic step, so concurrent callers run the loop only once.
        /// </summary>
        static int _tlsProtocolsConfigured;

        public static string CompanyName;
        public static string Product;
        public static Version Version;

        static Common() {
            CompanyName = ((AssemblyCompanyAttribute)Assembly.GetExecutingAssembly().GetCustomAttribute(typeof(AssemblyCompanyAttribute))).Company;
            Product = ((AssemblyProductAttribute)Assembly.GetExecutingAssembly().GetCustomAttribute(typeof(AssemblyProductAttribute))).Product;
            Version = Assembly.GetExecutingAssembly().GetName().Version;
            Logging.SetupLogging();
        }

        public static void ConfigureTlsProtocols() {
            if (Interlocked.Exchange(ref _tlsProtocolsConfigured, 1) == 1) { return; }
            // Takes the SslProtocols names that begin with Tls, newest first by numeric value; the
            // order does not change the outcome because each protocol is OR-ed in.
            var enumNames = Enum.GetNames(typeof(SslProtocols)).Where((string name) => name.StartsWith("Tls", StringComparison.OrdinalIgnoreCase)).Distinct().OrderByDescending((string name) => (int)Enum.Parse(typeof(SslProtocols), name)).ToList();
            foreach (string name in enumNames) {
                try {
                    // If SecurityProtocolType has no member with this name, Enum.Parse throws, and
                    // the empty catch skips that name and goes on with the rest.
                    SecurityProtocolType tmpProtocol = (SecurityProtocolType)Enum.Parse(typeof(SecurityProtocolType), name);
                    // OR-ing keeps any protocols that were already enabled instead of replacing
                    // them.
                    ServicePointManager.SecurityProtocol = ServicePointManager.SecurityProtocol | tmpProtocol;
                } catch (Exception) {
                }
            }
        }

        public static bool SetRegistryKey(string keyName, string value) {
            try {
                // Only the product key is opened writable, and it is not created; if any level is
                // missing, OpenSubKey returns null, the next call throws, and the catch logs the
                // error and returns false.
                using (RegistryKey tmpLocalMachine = Registry.LocalMachine) {
                    using (RegistryKey tmpSoftwareKey = tmpLocalMachine.OpenSubKey("Software")) {
                        using (RegistryKey tmpCompanyKey = tmpSoftwareKey.OpenSubKey(Common.CompanyName)) {
                            using (RegistryKey tmpProductKey = tmpCompanyKey.OpenSubKey(Common.Product, true)) {
                                tmpProductKey.SetValue(keyName, value);
                                return true;
                            }
                        }
                    }
                }
            } catch (Exception e) {
                Log.Error(e, "Error writing registry key");
                return false;
            }
        }

        public static string GetRegistryKey(string keyName, bool fromInstaller = false) {
            try {
                using (RegistryKey tmpLocalMachine = Registry.LocalMachine) {
                    using (RegistryKey tmpSoftwareKey = tmpLocalMachine.OpenSubKey("Software")) {
                        using (RegistryKey tmpCompanyKey = tmpSoftwareKey.OpenSubKey(Common.CompanyName)) {
                            using (RegistryKey tmpProductKey = tmpCompanyKey.OpenSubKey(Common.Product)) {
                                // A missing value gives null here; unless the installer branch
                                // returns first, ToString below then throws and the catch turns
                                // that into a null result.
                                object tmpRegistrySetting = tmpProductKey.GetValue(keyName);

                                // If the registry value was not found, and we are calling this from the installer,
                                // then we know that we are potentially doing an upgrade install and need to get
                                // settings from a previous version.
                                if (tmpRegistrySetting == null && fromInstaller) {
                                    string[] tmpRegistryVersions = tmpProductKey.GetSubKeyNames();
                                    if (tmpRegistryVersions.Length > 0) {
                                        // Subkey names are ordered as versions, so "10.0" comes before
                                        // "9.0"; a name that is no version goes last.
                                        tmpRegistryVersions = tmpRegistryVersions.OrderByDescending(s => Version.TryParse(s, out Version v) ? v : null).ToArray();
                                        // Example: the subkeys "2.1" and "2.10" are compared as
                                        // versions, and minor 10 beats minor 1, so "2.10" is
                                        // picked.
                                        string latestVersion = tmpRegistryVersions[0];
                                        Log.Verbose("Found version {0} under {1}", latestVersion, tmpProductKey.Name);
                                        using (RegistryKey tmpVersionKey = tmpProductKey.OpenSubKey(latestVersion)) {
                                            // Reads the same value name from the chosen subkey; if
                                            // it is absent there too, the throw is caught and null
                                            // is returned.
                                            return tmpVersionKey.GetValue(keyName).ToString();
                                        }
                                    }
                                }

                                return tmpRegistrySetting.ToString();
                            }
                        }
                    }
                }
            } catch (Exception e) {
                // Every failure ends here with null and is logged at Verbose, including a value
                // that is simply absent.
                Log.Verbose(e, "Error reading registry key {0}", keyName);
                return null;
            }
        }

        public static bool DeleteRegistryKey(string keyName) {
            try {
                using (RegistryKey tmpLocalMachine = Registry.LocalMachine) {
                    using (RegistryKey tmpSoftwareKey = tmpLocalMachine.OpenSubKey("Software", true)) {
                        using (RegistryKey tmpCompanyKey = tmpSoftwareKey.OpenSubKey(Common.CompanyName, true)) {
                            using (RegistryKey tmpProductKey = tmpCompanyKey.OpenSubKey(Common.Product, true)) {
                                // DeleteValue throws when the value does not exist, so deleting an
                                // absent value logs an error and returns false.
                                tmpProductKey.DeleteValue(keyName);
                                return true;
                            }
                        }
                    }
                }
            } catch (Exception e) {
                Log.Error(e, "Error deleting registry key {0}", keyName);
                return false;
            }
        }

        public static bool MigrateLicense() {
            try {
                // A Version value in the product key counts as proof that migration is done; this
                // method never writes that value.
                if (Common.GetRegistryKey("Version") != null) {
                    // Migration has already been done
                    return false;
                }
                // Reads License with fromInstaller set, so an absent value falls back to the
                // newest versioned subkey; if none holds one, null is passed on, SetValue rejects
                // it, and SetRegistryKey returns false without throwing.
                Common.SetRegistryKey("License", Common.GetRegistryKey("License", true));
            } catch (Exception e) {
                Log.Error(e, "Error migrating license");
            }
            return false;
        }
    }
}
