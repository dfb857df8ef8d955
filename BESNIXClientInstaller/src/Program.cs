/*
 * Configures log4net from the application config file, turns on visual styles, then runs the main
 * window until it closes.
 */
using System;
using System.Windows.Forms;
using BESNIXClientInstaller.ui;
using log4net.Config;

namespace BESNIXClientInstaller {
    static class Program
    {
        [STAThread]
        static void Main()
        {
            XmlConfigurator.Configure();
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
