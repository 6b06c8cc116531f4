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
            Application.Run(new FrmMain());
        }
    }
}
