/*
 * Detects whether a remote host runs Darwin and, if it does, whether a client agent is installed
 * there. DetermineOS scans command output for a line starting with "Darwin" and picks an OS type
 * from the text after "Version", then hands that type to CheckClientInstall. That method copies a
 * shell script to /tmp on the host, runs it with -version through either the external client or
 * the SSH client, and writes OS type, status and installed flag into the HostStatusInfo. Both
 * methods return true only when an osx type was set and the check finished without an exception.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using log4net;
using PluginBase;
using Tamir.SharpSsh;

namespace PluginDetectDarwin
{
    public class DarwinPlugin : IDetectPlugin
    {

        private readonly ILog _log = LogManager.GetLogger(typeof(DarwinPlugin));

        /// <summary>
        /// Every line is scanned, so if several lines start with "Darwin" the last one decides
        /// ostype. With no such line ostype stays "Unknown", which fails the osx prefix test later,
        /// so the result is false and hsi is left untouched. A read exception is logged and
        /// swallowed, and the check still runs with whatever ostype was set so far.
        /// </summary>
        public bool DetermineOS(string input, OSInfo osInfo, SshExec client, ExternalClient extClient, bool doSudo)
        {
            var reader = new StringReader(input);
            var ostype = "Unknown";

            try
            {
                var line = reader.ReadLine();
                while (line != null)
                {
                    _log.Debug(string.Format("Processing line in DetermineOS:[{0}] on {1}", line, osInfo.HSI.Host));
                    var match = Regex.Match(line, @"^Darwin.*");
                    if (match.Success)
                    {
                        // The match is "Version" plus the next three characters: "Version 12.5.0"
                        // yields "Version 12", while "Version 9.8.0" yields "Version 9.". A line
                        // without "Version" gives an empty value, which falls through to the final
                        // else.
                        match = Regex.Match(line, @"Version.{3}");
                        _log.Debug(string.Format("String returned for OSX version pattern is [{0}]", match.Value));

                        // A dot among the three captured characters means a single-digit major
                        // number, which maps to the generic type.
                        if (match.Value.Contains("."))
                        {
                            _log.Debug("Matched on the dot");
                            ostype = "osx";
                        }
                        else if (string.Equals(match.Value,"Version 10"))
                        {
                            ostype = "osx106";
                        }
                        else if (string.Equals(match.Value, "Version 11"))
                        {
                            ostype = "osx107";
                        }
                        else if (string.Equals(match.Value, "Version 12"))
                        {
                            ostype = "osx108";
                        }
                        else
                        {
                            ostype = "osx";
                        }

                        _log.Debug(string.Format("OSX version found is {0}", ostype));
                    }

                    line = reader.ReadLine();
                }

                reader.Close();
            }
            catch (Exception e)
            {
                _log.Debug(string.Format("Caught Exception [{0}]", e.Message));
            }

            _log.Debug("Calling CheckClientInstall");
            return CheckClientInstall(osInfo.UseExternals, osInfo.HSI, ostype, extClient, client, doSudo);
        }

        /// <summary>
        /// Only acts when ostype starts with "osx". Otherwise it returns false without changing
        /// hsi. On an exception it logs and returns false, and hsi is also unchanged, because hsi
        /// is written only just before returning true. When useExternals is false, client must be
        /// non-null, since the finally block reads client.Connected on every path.
        /// </summary>
        public bool CheckClientInstall(bool useExternals, HostStatusInfo hsi, string ostype, ExternalClient extClient, SshExec client, bool doSudo)
        {

            var status = "Client not Installed";
            var installed = false;

            try
            {
                if (ostype.StartsWith("osx"))
                {
                    _log.Debug("CheckClientInstall: Recognised OSX version");

                    // ensure call to pscp-bf gets the right folder 
                    // since pscp-bf is invoked externally using shell.execute and so
                    // does stuff that doesn't officially 'have a current folder'
                    // under the gui, the working directory is not always the same as the current folder.
                    var ea = Assembly.GetEntryAssembly();
                    var file = ea.Location;
                    var folder = Path.GetDirectoryName(file);
                    Directory.SetCurrentDirectory(folder);

                    var o = "";
                    var e = "";

                    if (useExternals)
                    {
                        _log.Debug("Using external pscp-bf to put BESAgentControlPanel.sh onto remote machine"); 
                        // The copy uses a fresh client with the same host and credentials but the
                        // "pscp-bf" tool, while the command itself runs through the original
                        // extClient.
                        var newClient = new ExternalClient(extClient.getHost(), extClient.getUsername(), extClient.getPassword(), "pscp-bf", extClient.getUseKeys());
                        newClient.Put(@"BESAgentControlPanel.sh", @"/tmp/BESAgentControlPanel.sh");
                        _log.Debug(string.Format("ostype is {0}, running >sh /tmp/BESAgentControlPanel.sh -version< using external tools on {1}", ostype, hsi.Host)); 
                        extClient.RunCommand("sh /tmp/BESAgentControlPanel.sh -version",ref o, ref e);
                    }
                    else
                    {
                        _log.Debug("Using scp to put BESAgentControlPanel.sh onto remote machine");
                        // Host and credentials for the copy come from extClient even on this SSH
                        // path, so extClient must be non-null here too. Closing in finally
                        // releases the scp connection even if Put throws.
                        var scp = new Scp(extClient.getHost(), extClient.getUsername(), extClient.getPassword());
                        scp.Connect();
                        try
                        {
                            scp.Put(@"BESAgentControlPanel.sh", @"/tmp/BESAgentControlPanel.sh");
                        }
                        finally
                        {
                            scp.Close();
                        }
                        _log.Debug(string.Format("ostype is osx, running >sh /tmp/BESAgentControlPanel.sh -version< on {0}", hsi.Host));

                        // The client is connected only if needed, and the finally block below
                        // closes it.
                        if (!client.Connected)
                        {
                            client.Connect();
                        }

                        client.RunCommand("sh /tmp/BESAgentControlPanel.sh -version", ref o, ref e);
                    }

                    _log.Debug("Checking return output from BESAgentControlPanel.sh script");
                    // Stdout is preferred; stderr is used only when stdout is empty. The trailing
                    // newline is trimmed.
                    var result = (o.Length > 0 ? o : e).Trim();
                    // Any output other than "n/a", in any letter case, counts as installed. For
                    // example, "9.5.1" gives "Client Installed: 9.5.1", and an empty result from
                    // both streams also counts as installed.
                    if (result.ToLower() != "n/a")
                    {
                        _log.Debug(string.Format("client agent found on {0}", hsi.Host));
                        status = string.Format("Client Installed: {0}", result);
                        installed = true;
                    }

                    hsi.OS = ostype;
                    hsi.Status = status;
                    hsi.ClientInstalled = installed;
                    return true;
                }
            }
            catch (Exception e)
            {               
                _log.Error("Error in CheckClientInstall", e);
                _log.Debug(string.Format("Error returned is [{0}]", e.Message));
                _log.Debug(e.StackTrace);

            }
            finally
            {
                // Only the SSH path opens client, so only that path closes it.
                if (!useExternals)
                {
                    if (client.Connected)
                    {
                        client.Close();
                    }
                }
            }

            return false;
        }

    }
}
