/*
 * Starts the configuration tool, running ConfigForm on a single-threaded apartment thread.
 */
using System;
using System.Windows.Forms;

namespace MMConfig
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new ConfigForm());
        }
    }
}
