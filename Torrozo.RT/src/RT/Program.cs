/*
 * Runs RtApplication on the Windows Forms message loop, on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace Torrozo.RT
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.Run(new RtApplication());
        }
    }
}
