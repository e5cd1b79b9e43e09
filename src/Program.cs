/*
 * Stores a password, encrypted with Windows DPAPI for the current user, in HKEY_CURRENT_USER. With
 * one argument it writes the encrypted password as a value under a fixed Transform plugin key.
 * With two arguments it reads every value under the Standalone plugin key, parses each one as
 * JSON, and replaces the Password field of each entry whose Name equals the second argument.
 * RegistryAccess does all registry reads and writes, and any exception ends in a message box and
 * exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace SetConnectPassword
{
    /// <summary>
    /// Setzt das Passwort eines Plugins von labGate.Connect.
    /// Bsp.: SetConnectPassword.exe PW Datenbox
    /// Bsp.: SetConnectPassword.exe PW
    /// </summary>
    class Program : Form
    {
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
				// Only the argument count selects the mode: args[0] is always the plain password,
				// and args[1] is the databox name.
				switch (args.Length)
                {
                    case 1: // Setzt Passwort von Transformer
						// Write creates any missing part of the key path, so this case also works
						// on a fresh profile.
						RegistryAccess.Write(@"Software\telvenor\labGate Connect\Plugins\Transform\Configuration\labGate.Connect.labGate.Transform.TransformPlugin", "Password", GetTransformerPasswordKey(args[0]));
                        break;
					case 2: // Setzt Passwort von Standalone-Datenbox
                        // Registry key names are case-insensitive, and RegistryAccess always uses
                        // Registry.CurrentUser, so this path resolves under HKEY_CURRENT_USER
                        // despite the uppercase SOFTWARE.
                        string path = @"SOFTWARE\telvenor\labGate Connect\Plugins\Standalone\Configuration\labGate.Connect.labGate.Databox.Windows.Standalone.StandalonePlugin";
                        Dictionary<string, string> dict = new Dictionary<string, string>();
                        // Each value under this key holds one databox as a JSON string. Keying the
                        // dictionary by value name lets updates be written back under the same
                        // names.
                        foreach (var valueName in RegistryAccess.ReadValueNames(path))
                        {
                            dict.Add(valueName, RegistryAccess.Read(path, valueName));
                        }
                        if (dict.Count > 0)
                        {
                            bool exist = false;
                            foreach (var databox in dict)
                            {
                                // A value that is not a JSON object, or that lacks Name or
                                // Password, throws and aborts the run, even if earlier matches
                                // were already written.
                                JObject jsonObject = (JObject)JsonConvert.DeserializeObject(databox.Value);
                                var password = jsonObject["Password"].Value<string>();
                                // The comparison is case-sensitive, and every matching entry is
                                // updated, not only the first.
                                if (jsonObject["Name"].Value<string>() ==  args[1])
                                {
                                    exist = true;
                                    jsonObject["Password"].Replace(GetDataboxPasswordKey(args[0]));
                                    // Formatting.None writes the JSON back as a single line.
                                    RegistryAccess.Write(path, databox.Key, jsonObject.ToString(Newtonsoft.Json.Formatting.None));
                                }
                            }
                            if (!exist)
                            {
                                // This is reached only when databox values exist but none has a
                                // matching Name.
                                throw new Exception("Datenbox konnten nicht in der Registry gefunden werden!");
                            }
                        }
                        else
                        {
                            throw new Exception("Keine Datenboxen in der Registry vorhanden!");
                        }
                        break;
                    default:
                        throw new Exception("Keine oder zu viele Parameter angegeben!");
                }

            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.Message);
                // Exit code 1 marks failure, while a normal return from Main gives 0.
                Environment.Exit(1);
            }
        }

        private static string GetTransformerPasswordKey(string password)
        {
            byte[] encKey = new byte[11] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            // For example, "ab" becomes the UTF-16LE bytes 61 00 62 00 before encryption. The
            // encrypted blob is written as uppercase hex with the dashes removed, two characters
            // per byte.
            return BitConverter.ToString(ProtectedData.Protect(Encoding.Unicode.GetBytes(password), encKey, DataProtectionScope.CurrentUser)).Replace("-", "");
        }
        private static string GetDataboxPasswordKey(string password)
        {
            byte[] encKey = new byte[11] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            // This uses the same steps as the Transformer password, so both stores hold the same
            // format.
            return BitConverter.ToString(ProtectedData.Protect(Encoding.Unicode.GetBytes(password), encKey, DataProtectionScope.CurrentUser)).Replace("-", "");
        }
    }

    class RegistryAccess
    {
        /// <summary>
        /// Returns false on any null argument without touching the registry, and returns true after
        /// a successful write.
        /// </summary>
        public static bool Write(string regPath, string valueName, string value)
        {
            if (regPath == null || valueName == null || value == null)
            {
                return false;
            }
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(regPath, true))
                {
                    // Passing a string stores the value as REG_SZ.
                    key.SetValue(valueName, value);
                }

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static string Read(string regPath, string valueName)
        {
            if (regPath == null || valueName == null)
            {
                return null;
            }
            try
            {
                // OpenSubKey returns null for a missing path, so the dereference below throws, and
                // Main then shows that error.
                using (var key = Registry.CurrentUser.OpenSubKey(regPath, false))
                {
                    // The cast expects a string value, and a missing value name yields null.
                    return (string)key.GetValue(valueName);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static string[] ReadValueNames(string regPath)
        {
            if (regPath == null)
            {
                return null;
            }
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(regPath, false))
                {
                    // A key without values gives an empty array, which Main reports as no
                    // databoxes found.
                    return key.GetValueNames();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
