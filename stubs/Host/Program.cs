// Stand-in of the host program: start-up and exit.
using System;
using System.IO;
using System.Windows.Forms;

namespace BrareTia
{
    static class Program
    {
        /// <summary>
        /// Loads the plug-ins found beside the program, gives them their options, shows the main
        /// window and, when it closes, saves the plug-ins' options in the preferences file.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            HostApplication application = new HostApplication();
            PluginHost plugins = new PluginHost(application);
            plugins.LoadFrom(Path.GetDirectoryName(typeof(Program).Assembly.Location));

            Preferences preferences = new Preferences(Preferences.DefaultPath);
            MainForm mainForm = new MainForm(application, plugins, preferences);
            application.MainWindow = mainForm;
            plugins.ReadOptions(preferences);

            Application.Run(mainForm);

            plugins.WriteOptions(preferences);
            preferences.Save();
        }
    }
}
