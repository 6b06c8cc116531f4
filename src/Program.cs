/*
 * The start: the cashier system runs the program with the argument string (2014 input) or none
 * (2016 input text file), and FrmMain does the rest.
 */
using System;
using System.Windows.Forms;

namespace AliV2CR
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            GParam.argsStr = string.Join(" ", args);
            FrmMain frmMain = new FrmMain();
            try
            {
                Application.Run(frmMain);
            }
            catch (ObjectDisposedException) when (frmMain.IsDisposed)
            {
                // A preset job or a failed check ends the run inside FrmMain_Load; Mono's
                // Application.Run still goes on to show the form that Application.Exit disposed.
            }
        }
    }
}
