/*
 * Runs frmMain as the main window until it is closed.
 */
using System;
using System.Windows.Forms;

namespace SENDSMS
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new frmMain());
        }
    }
}
