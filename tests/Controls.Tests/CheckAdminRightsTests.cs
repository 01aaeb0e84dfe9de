using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Controls.Tests
{
    /// <summary>
    /// CheckAdminRights as the program runs: Main asks the AccountManagement stand-in whether the
    /// current user is in the Administrators group and shows its message only when not. Run without
    /// a display, showing the message box fails inside MessageBox.Show, so the output tells whether
    /// the message was shown. Both tests need to run as root (the second switches to "nobody").
    /// </summary>
    public class CheckAdminRightsTests
    {
        private static Process Run(params string[] prefix)
        {
            // The program runs from a copy in a folder every user can read: the build folder may
            // lie inside a private one that "nobody" cannot enter.
            string dir = Path.Combine(Path.GetTempPath(), "CheckAdminRights_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (string file in new[] { "CheckAdminRights.exe", "System.DirectoryServices.AccountManagement.dll" })
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(dir, file));
            }
            string exe = Path.Combine(dir, "CheckAdminRights.exe");
            ProcessStartInfo psi = prefix.Length == 0
                ? new ProcessStartInfo("mono", "\"" + exe + "\"")
                : new ProcessStartInfo(prefix[0], string.Join(" ", prefix, 1, prefix.Length - 1) + " mono \"" + exe + "\"");
            psi.UseShellExecute = false;
            psi.RedirectStandardError = true;
            psi.RedirectStandardOutput = true;
            psi.EnvironmentVariables.Remove("DISPLAY");
            psi.EnvironmentVariables["HOME"] = Path.GetTempPath();
            Process p = Process.Start(psi);
            p.WaitForExit(60000);
            Directory.Delete(dir, true);
            return p;
        }

        [Fact]
        public void RootGetsNoMessage()
        {
            Assert.Equal("root", Environment.UserName);
            Process p = Run();
            string err = p.StandardError.ReadToEnd();
            Assert.True(p.ExitCode == 0, err);
            Assert.DoesNotContain("MessageBox", err);
        }

        [Fact]
        public void UserOutsideTheAdminGroupsGetsTheMessage()
        {
            Process p = Run("setpriv", "--reuid=nobody", "--regid=nogroup", "--clear-groups");
            string err = p.StandardError.ReadToEnd();
            Assert.NotEqual(0, p.ExitCode);
            Assert.Contains("System.Windows.Forms.MessageBox.Show", err);
            Assert.Contains("CheckAdminRights.Program.Main", err);
        }
    }
}
