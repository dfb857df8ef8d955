/*
 * Loads InstallConfiguration.xml from the entry assembly's folder into a detect command and four
 * named sections. Get creates an instance and calls Load. Load walks the root's children and hands
 * each recognised section to a Populate method. Each Populate method rebuilds its ConfigInfoByName
 * from the section's child elements. A section missing from the file leaves its property null.
 */
namespace BESNIXClientInstaller.components.config
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Xml;
    using log4net;

    public class InstallerConfig
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(ConfigInfo));
        public string DetectCmd { get; private set; }
        public ConfigInfoByName Installs { get; private set; }
        public ConfigInfoByName Startups { get; private set; }
        public ConfigInfoByName Stops { get; private set; }
        public ConfigInfoByName Uninstalls { get; private set; }

        /// <summary>
        /// Returns the same instance as object, so callers must cast it or use the properties
        /// directly.
        /// </summary>
        public object Load()
        {
            _log.Debug("entering load");

            var asm = Assembly.GetEntryAssembly();
            var location = asm.Location;
            var dir = Path.GetDirectoryName(location);

            // Changes the process-wide current directory so the relative file name below resolves
            // beside the executable rather than wherever the process was started.
            Directory.SetCurrentDirectory(dir);

            var doc = new XmlDocument();
            // A missing or malformed file throws here, before the try block, so that error skips
            // the error log below.
            doc.Load("InstallConfiguration.xml");
            var root = doc.DocumentElement;

            try
            {
                // Child names not listed in the switch are ignored; if a section name appears
                // twice, the later one replaces the earlier collection.
                foreach (XmlNode node in root)
                {
                    _log.Debug(string.Format("processing xml:{0}", node.OuterXml));
                    switch(node.Name)
                    {
                        case "detect":
                            // Takes the element's full text content as the command, with no
                            // attribute parsing.
                            DetectCmd = node.InnerText;
                            break;
                        case "installs":
                            PopulateInstalls(node);
                            break;
                        case "startups":
                            PopulateStartups(node);
                            break;
                        case "stops":
                            PopulateStops(node);
                            break;
                        case "uninstalls":
                            PopulateUninstalls(node);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("Error in Create", ex);
                throw;
            }

            _log.Debug("exiting Create");

            return this;
        }

        private void PopulateUninstalls(XmlNode node)
        {
            _log.Debug("entering PopulateUninstalls");
            try
            {
                // A fresh collection is created on each call, so entries from an earlier call are
                // dropped rather than merged.
                Uninstalls = new ConfigInfoByName();

                // Every child element becomes an entry; comments in a section are skipped.
                foreach (XmlNode n in node.SelectNodes("*"))
                {
                    Uninstalls.Add(new ConfigInfo(n));
                }
            }
            catch (Exception ex)
            {
                _log.Error("error in PopulateUninstalls", ex);
                throw;
            }
            _log.Debug("exiting PopulateUninstalls");
        }

        /// <summary>
        /// Load reads the file from disk, so each call to Get re-reads and re-parses the
        /// configuration.
        /// </summary>
        public static InstallerConfig Get()
        {
            var cfg = new InstallerConfig();

            cfg.Load();

            return cfg;
        }

        private void PopulateStops(XmlNode node)
        {
            _log.Debug("entering PopulateStops");
            try
            {
                Stops = new ConfigInfoByName();

                foreach (XmlNode n in node.SelectNodes("*"))
                {
                    Stops.Add(new ConfigInfo(n));
                }
            }
            catch (Exception ex)
            {
                _log.Error("error in PopulateStops", ex);
                throw;
            }
            _log.Debug("exiting PopulateStops");
        }

        private void PopulateStartups(XmlNode node)
        {
            // Unlike the stop and uninstall sections, failures here propagate without an error log
            // entry, for example a duplicate key or a missing attribute.
            Startups = new ConfigInfoByName();

            foreach (XmlNode n in node.SelectNodes("*"))
            {
                Startups.Add(new ConfigInfo(n));
            }
        }

        private void PopulateInstalls(XmlNode node)
        {
            Installs = new ConfigInfoByName();

            // Child elements named install or nosudoinstall also have their cmd80 attribute read
            // by ConfigInfo.
            foreach (XmlNode n in node.SelectNodes("*"))
            {
                Installs.Add(new ConfigInfo(n));
            }
        }
    }
}
