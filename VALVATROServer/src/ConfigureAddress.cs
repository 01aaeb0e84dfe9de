/*
 * Manages Windows HTTP URL reservations (URL ACLs) by running netsh http commands as child
 * processes. ListReservedURLs runs "netsh http show urlacl" and scrapes the reserved URLs out of
 * its text output, and IsAddressRegistered checks an address against that list. The add and remove
 * methods build "http add urlacl" or "http delete urlacl" arguments and launch netsh through the
 * shell with the runas verb. Each of them waits for netsh to finish and returns its exit code.
 * Every address and user name passes through QuoteArgument before reaching a command line. No
 * state is kept, so each query spawns a fresh netsh process.
 */
using System;
using System.Security.Principal;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Text;

namespace VALVATROServer
{
    public class ConfigureAddress
    {
        public static bool IsAddressRegistered(string address)
        {
            var reservedUrls = ListReservedURLs();
            var result = reservedUrls.Contains(address);

            return result;
        }

        public static void AddAddressForCurrentUser(string address)
        {
            int exitCode = AddAddress(address,Environment.UserDomainName, Environment.UserName);
        }

        public static void RemoveAddressForCurrentUser(string address)
        {
            int exitCode = RemoveAddress(address, Environment.UserDomainName, Environment.UserName);
        }

        public static int AddAddressForEveryone(string address)
        {
            // The SID held in everyone is translated to an NTAccount name because netsh's user=
            // argument takes an account name, and that name differs between Windows language
            // editions.
            var everyone = new SecurityIdentifier("S-1-1-0");
            IdentityReference reference = everyone.Translate(typeof(NTAccount));
            string username = reference.ToString();
            string arguments = $"http add urlacl url={QuoteArgument(address)} user={QuoteArgument(username)}";

            var processStartInfo = new ProcessStartInfo("netsh", arguments);
            // With UseShellExecute true, the runas verb starts netsh elevated, which can raise a
            // UAC prompt; changing URL reservations needs administrator rights.
            processStartInfo.Verb = "runas";
            processStartInfo.CreateNoWindow = true;
            processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            processStartInfo.UseShellExecute = true;

            var process = Process.Start(processStartInfo);
            // Blocks until netsh finishes so that ExitCode can be read; the code is returned as-is
            // for the caller to interpret.
            process.WaitForExit();

            int exitCode = process.ExitCode;
            return exitCode;
        }

        public static int RemoveAddressForEveryone(string address)
        {
            CheckAddress(address);

            // Only the URL identifies the reservation to delete here; no user argument is given.
            string arguments = $"http delete urlacl url={QuoteArgument(address)}";

            var processStartInfo = new ProcessStartInfo("netsh", arguments);
            processStartInfo.Verb = "runas";
            processStartInfo.CreateNoWindow = true;
            processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            processStartInfo.UseShellExecute = true;

            var process = Process.Start(processStartInfo);
            process.WaitForExit();

            int exitCode = process.ExitCode;
            return exitCode;
        }

        public static int AddAddress(string address, string domain, string user)
        {
            var reservedUrls = ListReservedURLs();
            CheckAddress(address);

            var everyone = new SecurityIdentifier("S-1-1-0");
            IdentityReference reference = everyone.Translate(typeof(NTAccount));
            string username = reference.ToString();
            // The reservation goes to the given account rather than to everyone; for example,
            // domain LAB and user op give user="LAB\op".
            string arguments = $"http add urlacl url={QuoteArgument(address)} user={QuoteArgument(domain + "\\" + user)}";

            ProcessStartInfo processStartInfo = null;
            processStartInfo = new ProcessStartInfo("netsh", arguments);
            processStartInfo.Verb = "runas";
            processStartInfo.CreateNoWindow = true;
            processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            processStartInfo.UseShellExecute = true;
           

            var process = Process.Start(processStartInfo);
            process.WaitForExit();

            int exitCode = process.ExitCode;
            return exitCode;
        }

        public static int RemoveAddress(string address, string domain, string user)
        {
            CheckAddress(address);

            string arguments = $"http delete urlacl url={QuoteArgument(address)} user={QuoteArgument(domain + "\\" + user)}";

            ProcessStartInfo processStartInfo = null;
            processStartInfo = new ProcessStartInfo("netsh", arguments);
            processStartInfo.Verb = "runas";
            processStartInfo.CreateNoWindow = true;
            processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            processStartInfo.UseShellExecute = true;

            var process = Process.Start(processStartInfo);
            process.WaitForExit();

            int exitCode = process.ExitCode;
            return exitCode;
        }

        public static string CheckAddress(string address)
        {
            // Returns netsh's printed text for a single URL rather than an exit code, so callers
            // get the raw output.
            string arguments = $"http show urlacl url={QuoteArgument(address)}";

            ProcessStartInfo processStartInfo = null;
            processStartInfo = new ProcessStartInfo("netsh", arguments);
            processStartInfo.Verb = "runas";
            processStartInfo.CreateNoWindow = true;
            processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            processStartInfo.UseShellExecute = false; // needed for we can redirect the output
            processStartInfo.RedirectStandardOutput = true;

            var result = string.Empty;
            var process = Process.Start(processStartInfo);
            while (!process.HasExited)
            {
                // Read the output of the netsh command. Without this, we get a deadlock if too much data is written to the output buffer
                result += process.StandardOutput.ReadToEnd();
            }
            // A final read collects whatever is still buffered after exit, including the case
            // where netsh exited before the loop ran.
            result += process.StandardOutput.ReadToEnd();

            int exitCode = process.ExitCode;
            return result;
        }

        public static List<string> ListReservedURLs()
        {
            var list = new List<string>();

            ProcessStartInfo processStartInfo = null;
            // Lists every reservation on the machine, not only those of this server.
            processStartInfo = new ProcessStartInfo("netsh", "http show urlacl");
            processStartInfo.Verb = "runas";
            processStartInfo.CreateNoWindow = true;
            processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            processStartInfo.UseShellExecute = false; // needed for we can redirect the output
            processStartInfo.RedirectStandardOutput = true;

            var sb = new StringBuilder();
            var process = Process.Start(processStartInfo);
            while (!process.HasExited)
            {
                // Read the output of the netsh command. Without this, we get a deadlock if too much data is written to the output buffer?
                sb.Append(process.StandardOutput.ReadToEnd());
            }
            sb.Append(process.StandardOutput.ReadToEnd());

            int exitCode = process.ExitCode;

            var result = sb.ToString();

            // Splitting on Environment.NewLine turns the blank lines between netsh entries into
            // empty strings, which the test below relies on.
            string[] lines = result.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
            // The loop starts at 1 so that lines[i - 1] is always a valid index.
            for (int i = 1; i < lines.Length; i++)
            {
                // Only a Reserved URL line directly after a blank line is taken as an entry
                // header; such a line without a blank line before it is ignored.
                if (lines[i].Contains("Reserved URL") && lines[i - 1] == string.Empty)
                {
                    int start = lines[i].IndexOf("http");
                    if (start >= 0)
                    {
                        var sub = lines[i].Substring(start).Trim();
                        list.Add(sub);
                    }
                }
            }
            // The list is empty when netsh prints no matching entries.
            return list;
        }

        private static string QuoteArgument(string value)
        {
            // Embedded double quotes are removed rather than escaped, and null becomes an empty
            // quoted string: ab"c becomes "abc" and null becomes "".
            return "\"" + (value ?? string.Empty).Replace("\"", string.Empty) + "\"";
        }
 
    }
}
