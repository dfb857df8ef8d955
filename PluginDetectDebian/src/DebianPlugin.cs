/*
 * Detects a Debian host from command output and checks whether the besagent package is installed,
 * recording the results on the host status. DetermineOS scans the input for an x86_64 marker and
 * the Debian major version, maps that version to an OS type string, then passes it to
 * CheckClientInstall. That method runs dpkg through either the external client or the SSH client,
 * pulls the package version from the output, and writes the OS, status and installed flag onto the
 * HostStatusInfo.
 */
using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using log4net;
using PluginBase;
using Tamir.SharpSsh;

namespace PluginDetectDebian
{
    public class DebianPlugin : IDetectPlugin
    {
        public bool DetermineOS(string input, OSInfo osInfo, SshExec client, ExternalClient extClient, bool doSudo)
        {
            var ostype = "Unknown";
            var arch = "";
            var version = "";

            var reader = new StringReader(input);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                _log.Debug(string.Format("processing line in DetermineOS:{0} on {1}", line, osInfo.HSI.Host));
                // Any line containing x86_64 sets arch, whatever its position in the input.
                var match = Regex.Match(line, @"x86_64");
                if (match.Success)
                    arch = "x64";

                // Captures only the leading digits, so "Debian GNU/Linux 6.0.5" yields "6"; a
                // later matching line overwrites an earlier one.
                match = Regex.Match(line, @"Debian GNU/Linux\s(\d+).*");
                if (match.Success)
                    version = match.Groups[1].Value;
            }
            reader.Close();
            if (version.Length > 0)
            {
                _log.Debug(string.Format("debianVersion found on {0}", osInfo.HSI.Host));
                // Only versions 5 and 6 are mapped, and both give the deb5 prefix plus arch, such
                // as "deb5x64" on 64-bit or plain "deb5".
                var debVer = new Hashtable {{"5", string.Format("deb5{0}", arch)}, 
                                            {"6", string.Format("deb5{0}", arch)}};

                // The Hashtable indexer returns null for an unmapped key such as "7", so ostype
                // stays "Unknown".
                ostype = (string) debVer[version] ?? ostype;
                _log.Debug(string.Format("ostype set to {0} on {1}", ostype, osInfo.HSI.Host));
            }
            return CheckClientInstall(osInfo.UseExternals, osInfo.HSI, ostype, extClient, client, doSudo);
        }

        public bool CheckClientInstall(bool useExternals, HostStatusInfo hsi, string ostype, ExternalClient extClient,
                                       SshExec client, bool doSudo)
        {
            var status = "Client not Installed";
            var clientInstalled = false;
            // Types without the deb prefix, including "Unknown", return false here and leave hsi
            // and the SSH client untouched.
            if (ostype.StartsWith("deb"))
            {
                string results;
                if (useExternals)
                {
                    _log.Debug(string.Format("ostype is debian, running >dpkg -l | grep besagent< using external tools on {0}", hsi.Host));
                    results = extClient.RunCommand("dpkg -l | grep besagent");
                }
                else
                {
                    _log.Debug(string.Format("ostype is debian, running >dpkg -l | grep besagent< on {0}", hsi.Host));
                    if (!client.Connected)
                        client.Connect();
                    results = client.RunCommand("dpkg -l | grep besagent");
                }
                //ii besagent     7.1-21422    Tivoli Endpoint Manager Client
                if (results.Length > 0)
                {
                    _log.Debug(string.Format("dpkg -l | grep besagent returned: {0}", results));
                    _log.Debug(string.Format("client agent found on {0}", hsi.Host));
                    //trim off anything after the version
                    //first look for "besagent "
                    var start = results.IndexOf("besagent");
                    var stop = results.IndexOf("Tivoli");
                    if (stop == -1)
                    {
                        stop = results.IndexOf("IBM");
                    }
                    if (stop == -1)
                    {
                        var word = Regex.Match(results, @"besagent\s+\S+");
                        // For "ii besagent 7.1-21422 Foo", the match starts at 3 with length 18,
                        // so stop is 22; the substring below starts at 11 with length 10, and Trim
                        // leaves "7.1-21422".
                        stop = word.Index + word.Length + 1;
                    }
                    // The length is the span between "besagent" and the vendor word, minus one
                    // more character; "Tivoli" is tried first and "IBM" only when "Tivoli" is
                    // absent, so the first of those words to appear bounds the version. With
                    // neither word, the version is the word after "besagent".
                    var version = results.Substring(start + "besagent".Length, (stop - start - "besagent".Length) - 1).Trim();
                    status = string.Format("Client Installed: {0}", version);
                    clientInstalled = true;
                }
                // Only the SSH path is closed here, since it is the only path this method may have
                // connected.
                if (!useExternals)
                    client.Close();

                // These fields are set even when dpkg printed nothing, leaving the "Client not
                // Installed" status and false.
                hsi.OS = ostype;
                hsi.Status = status;
                hsi.ClientInstalled = clientInstalled;

                return true;
            }
            return false;
        }

        private readonly ILog _log = LogManager.GetLogger(typeof(DebianPlugin));
    }
}
