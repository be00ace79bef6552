using System;
using System.Windows.Forms;

namespace App
{
    static class Program
    {
        /// <summary>
        /// Shows the log window; the first argument, if any, names the instance in its title.
        /// </summary>
        [STAThread]
        internal static void Main(string[] args)
        {
            ClientSettings settings = new ClientSettings();
            settings.InstanceName = args.Length > 0 ? args[0] : "";
            Application.Run(new LogForm(settings));
        }
    }

    public class ClientSettings
    {
        public string InstanceName { get; set; }

        /// <summary>
        /// Set by LogForm once its window has closed.
        /// </summary>
        public bool LogFormClosed { get; set; }
    }
}
