using System;
using System.Collections.Generic;
using PluginBase;
using Tamir.SharpSsh;
using log4net;

namespace BESNIXClientInstaller.components.os {
    /// <summary>
    /// Runs the detect plugins in turn, each handing the host on to the next until one knows it.
    /// </summary>
    public class OS
    {
        readonly ILog _log = LogManager.GetLogger(typeof(OS));

        /// <summary>
        /// Finds one host's OS type and agent state: runs the detect command on the host and gives
        /// its output to each plugin. Failures end up in the host's status, never thrown.
        /// </summary>
        public void DetermineOS(OSInfo osInfo, bool doSudo)
        {
            HostStatusInfo hsi = osInfo.HSI;
            _log.Debug(string.Format("entering DetermineOS on {0}", hsi.Host));

            SshExec client = new SshExec(hsi.Host, osInfo.Username, osInfo.Password);
            ExternalClient extClient = new ExternalClient(hsi.Host, osInfo.Username, osInfo.Password, "plink-bf", osInfo.UseKeys);

            try
            {
                string output;
                if (osInfo.UseExternals)
                {
                    output = extClient.RunCommand(osInfo.DetectCmd);
                }
                else
                {
                    client.Connect();
                    output = client.RunCommand(osInfo.DetectCmd);
                }
                _log.Debug(string.Format("detect command returned on {0}:{1}", hsi.Host, output));

                foreach (IDetectPlugin plugin in osInfo.Plugins)
                {
                    if (plugin.DetermineOS(output, osInfo, client, extClient, doSudo))
                    {
                        _log.Info(string.Format("{0} is {1}, {2}", hsi.Host, hsi.OS, hsi.Status));
                        return;
                    }
                }

                // A plugin that knows the family but not the version writes the OS itself.
                if (hsi.OS == "processing...")
                {
                    hsi.OS = "Unknown";
                    hsi.SetStatus("OS not recognised");
                }
                _log.Info(string.Format("{0} not detected: {1}", hsi.Host, hsi.Status));
            }
            catch (Exception ex)
            {
                _log.Error(string.Format("error in DetermineOS on {0}", hsi.Host), ex);
                hsi.OS = "Unknown";
                hsi.SetStatus(string.Format("Failure: {0}", ex.Message));
            }
            finally
            {
                client.Close();
            }
        }

        /// <summary>
        /// Asks each plugin whether the agent is on a host whose OS type is known; the one that
        /// knows the type sets ClientInstalled and Status.
        /// </summary>
        public void DetermineClientInstall(bool useExternals, HostStatusInfo hsi, ExternalClient extClient, SshExec client, List<IDetectPlugin> plugins, bool doSudo)
        {
            foreach (IDetectPlugin plugin in plugins)
            {
                if (plugin.CheckClientInstall(useExternals, hsi, hsi.OS, extClient, client, doSudo))
                {
                    return;
                }
            }
        }
    }
}
