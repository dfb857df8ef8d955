/*
 * Pairs one host's status with the shared run settings; DoWork passes it as thread-pool state to
 * DoInstall.
 */
using PluginBase;

namespace BESNIXClientInstaller.components.installer {
    public class InstallerInfo
    {
        public HostStatusInfo HSI { get; set; }

        public GlobalInfo Info { get; set; }

        public InstallerInfo(HostStatusInfo hsi, GlobalInfo info)
        {
            this.HSI = hsi;
            this.Info = info;
        }
    }
}
