/*
 * Starts the message loop with frmConfig as the main window.
 */
using System;
using System.Windows.Forms;

namespace zConfig
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new frmConfig());
        }
    }
}
