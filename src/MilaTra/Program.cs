using System;
using System.Linq;
using System.Windows.Forms;

namespace MilaTra
{
    internal static class Program
    {
        /// <summary>
        /// Starts the manager window. With --hidden it starts in the tray only.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            var form = new Form1();
            if (args.Contains("--hidden"))
            {
                form.SetAppToInvisible();
                // Out of the taskbar from the start: under Mono, taking a shown window out of it
                // recreates the window, which raises Load a second time.
                form.ShowInTaskbar = false;
            }
            Application.Run(form);
        }
    }
}
