/*
 * Starts the program by running FormMain as its main window.
 */
using System;
using System.Windows.Forms;

namespace CylaTo
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new FormMain());
        }
    }
}
