/*
 * Builds one configuration entry from an XML element by reading its "key" and "commandline"
 * attributes. The "cmd80" attribute is also read, but only for elements named startup, stops,
 * install or nosudoinstall. A missing attribute makes the Value access throw; the exception is
 * logged and rethrown to the caller.
 */
namespace BESNIXClientInstaller.components.config
{
    using System;
    using System.Xml;
    using log4net;
    public class ConfigInfo
    {
        private readonly ILog _log = LogManager.GetLogger(typeof (ConfigInfo));

        public ConfigInfo(XmlNode node)
        {
            _log.Debug("entering constructor");
            try
            {
                Name = node.Attributes["key"].Value;
                _log.Debug(string.Format("setting Name:{0}", Name));

                CommandLine = node.Attributes["commandline"].Value;
                _log.Debug(string.Format("setting Commandline:{0}", CommandLine));

                // Any other element name returns here, so Cmd80 stays null and the exiting debug
                // line is not written.
                if( node.Name != "startup" && node.Name != "stops" && node.Name != "install" && node.Name != "nosudoinstall" )
                {
                    return;
                }

                Cmd80 = node.Attributes["cmd80"].Value;
                _log.Debug(string.Format("setting Cmd80:{0}", Cmd80));
            }
            catch (Exception ex)
            {
                _log.Error("Error initializing ConfigInfo", ex);
                throw;
            }
            _log.Debug("exiting constructor");
        }

        public string Name { get; set; }
        public string CommandLine { get; set; }
        public string Cmd80 { get; set; }
    }
}
