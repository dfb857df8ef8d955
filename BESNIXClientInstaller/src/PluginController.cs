using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using PluginBase;
using log4net;

namespace BESNIXClientInstaller.components {
    /// <summary>
    /// Finds the detect plugins in the plugins folder beside the program.
    /// </summary>
    public class PluginController
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(PluginController));

        /// <summary>
        /// One instance of each public class implementing IDetectPlugin, the assemblies taken in
        /// the order of their file names.
        /// </summary>
        public static List<IDetectPlugin> LoadDetectPlugins()
        {
            List<IDetectPlugin> plugins = new List<IDetectPlugin>();
            string folder = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "plugins");
            string[] files = Directory.GetFiles(folder, "*.dll");
            Array.Sort(files);

            foreach (string file in files)
            {
                foreach (Type type in Assembly.LoadFrom(file).GetExportedTypes())
                {
                    if (type.IsClass && !type.IsAbstract && typeof(IDetectPlugin).IsAssignableFrom(type))
                    {
                        Log.Debug(string.Format("loading plugin {0} from {1}", type.FullName, file));
                        plugins.Add((IDetectPlugin)Activator.CreateInstance(type));
                    }
                }
            }
            return plugins;
        }
    }
}
