/*
 * Starts the WinForms message loop with the updater window.
 */
using System;
using System.Windows.Forms;

namespace WorldZero
{
    static class Program
    {
        [STAThread]
        static void Main(){Application.EnableVisualStyles();Application.Run(new UpdaterForm());}
    }
}
