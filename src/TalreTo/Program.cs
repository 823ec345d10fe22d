/*
 * Starts the launcher. It reads launcher.json as UTF-8 JSON from the executable's folder and shows
 * an error box and exits if the file is missing, unreadable or deserializes to null. Otherwise it
 * runs the main form with that folder and configuration.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TalreTo
{
    static class Program
    {
        public const string ConfigFileName = "launcher.json";

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            LauncherConfig config;
            try
            {
                config = new JavaScriptSerializer().Deserialize<LauncherConfig>(
                    File.ReadAllText(Path.Combine(folder, ConfigFileName), Encoding.UTF8));
                // A file holding only null deserializes without an exception, so this line sends
                // it down the same error path.
                if (config == null) throw new InvalidDataException(ConfigFileName);
            }
            catch (Exception error)
            {
                MessageBox.Show("Не удалось прочитать настройки лаунчера (" + ConfigFileName + "): " + error.Message,
                    "AlvoNex Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            Application.Run(new MainForm(folder, config));
        }
    }
}
