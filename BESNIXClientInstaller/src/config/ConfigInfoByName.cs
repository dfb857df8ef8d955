/*
 * Keyed collection of ConfigInfo entries, so one section's commands can be looked up by their
 * Name.
 */
namespace BESNIXClientInstaller.components.config
{
    using System.Collections.ObjectModel;
    using log4net;

    public class ConfigInfoByName : KeyedCollection<string, ConfigInfo>
    {
        private readonly ILog _log = LogManager.GetLogger(typeof (ConfigInfoByName));

        /// <summary>
        /// Because the key is Name, adding a second entry with the same Name throws
        /// ArgumentException.
        /// </summary>
        protected override string GetKeyForItem(ConfigInfo item)
        {
            _log.Debug("entering GetKeyForItem");
            _log.Debug(string.Format("retrieving ConfigInfo:{0}", item.Name));
            return item.Name;
        }
    }
}
