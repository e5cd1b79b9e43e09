/*
 * Runs a password-setting program and checks what it writes under the current user's registry. One
 * test passes a single argument and reads back the Password value under the transformer key. The
 * other test seeds three JSON data box values, passes a password and a name, and checks that only
 * the boxes with that exact name change. Each test deletes its key first, so an earlier run leaves
 * nothing behind. Unprotect reverses the hex and DPAPI encoding of the stored password.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SetConnectPassword.Tests
{
    public class ProgramTests
    {
        const string TransformerPath = @"Software\telvenor\labGate Connect\Plugins\Transform\Configuration\labGate.Connect.labGate.Transform.TransformPlugin";
        const string StandalonePath = @"SOFTWARE\telvenor\labGate Connect\Plugins\Standalone\Configuration\labGate.Connect.labGate.Databox.Windows.Standalone.StandalonePlugin";

        // Starts the program as its own entry point does, with the given command line.
        static void Run(params string[] args)
        {
            Assembly.Load("SetConnectPassword").EntryPoint.Invoke(null, new object[] { args });
        }

        // Undoes the uppercase hex and the CurrentUser DPAPI protection of a stored password.
        static string Unprotect(string hex)
        {
            // The pattern rejects lowercase, odd lengths and empty input, so each pair of
            // characters is one byte; for example "0AFF" gives the bytes 0x0A and 0xFF.
            Assert.Matches("^([0-9A-F]{2})+$", hex);
            byte[] blob = new byte[hex.Length / 2];
            for (int i = 0; i < blob.Length; i++)
            {
                blob[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return Encoding.Unicode.GetString(ProtectedData.Unprotect(blob, new byte[11], DataProtectionScope.CurrentUser));
        }

        [Fact]
        public void OneArgumentStoresTheTransformerPassword()
        {
            // Passing false lets the delete succeed even when the key does not exist yet.
            Registry.CurrentUser.DeleteSubKeyTree(TransformerPath, false);

            Run("geheim");

            using (var key = Registry.CurrentUser.OpenSubKey(TransformerPath))
            {
                Assert.Equal("geheim", Unprotect((string)key.GetValue("Password")));
            }
        }

        [Fact]
        public void TwoArgumentsUpdateEveryDataboxWithThatName()
        {
            Registry.CurrentUser.DeleteSubKeyTree(StandalonePath, false);
            // This string is kept in a variable so the later check can compare the stored text
            // exactly, which shows that Box3 was never rewritten.
            string other = "{\"Name\":\"labor\",\"Password\":\"alt\"}";
            using (var key = Registry.CurrentUser.CreateSubKey(StandalonePath))
            {
                key.SetValue("Box1", "{\"Name\":\"Labor\",\"Password\":\"alt\",\"Server\":\"lab1\"}");
                key.SetValue("Box2", "{\"Name\":\"Labor\",\"Password\":\"alt\",\"Server\":\"lab2\"}");
                key.SetValue("Box3", other);
            }

            Run("neu", "Labor");

            using (var key = Registry.CurrentUser.OpenSubKey(StandalonePath))
            {
                foreach (var box in new[] { "Box1", "Box2" })
                {
                    var json = JObject.Parse((string)key.GetValue(box));
                    Assert.Equal("Labor", (string)json["Name"]);
                    // Box1 must keep Server "lab1" and Box2 must keep "lab2", which shows the
                    // other fields survive the password update.
                    Assert.Equal("lab" + box.Substring(3), (string)json["Server"]);
                    Assert.Equal("neu", Unprotect((string)json["Password"]));
                }
                // The name comparison is case-sensitive: "labor" is another data box.
                Assert.Equal(other, key.GetValue("Box3"));
            }

            // With no data box of that name, the run shows its message box, closed here by xdotool's
            // Return, and ends with exit code 1.
            var start = new ProcessStartInfo("mono", "\"" + System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SetConnectPassword.exe") + "\" neu Fehlt") { UseShellExecute = false, RedirectStandardError = true };
            // Running the program as a separate process gives an exit code the test can check.
            using (var process = Process.Start(start))
            {
                // While the process has not exited, one Return keypress is sent every half second,
                // so the loop still works if the box appears late.
                while (!process.WaitForExit(500))
                {
                    Process.Start("xdotool", "key Return").WaitForExit();
                }
                // An empty standard error shows the run printed no error before it ended.
                Assert.Equal("", process.StandardError.ReadToEnd());
                Assert.Equal(1, process.ExitCode);
            }
        }
    }
}
