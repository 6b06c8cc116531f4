/*
 * Appends time-stamped lines to AliV2CR.log beside the executable. Logging never stops a payment,
 * so every failure here is swallowed.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace AliV2CR
{
    public static class GLog
    {
        static readonly object locker = new object();

        public static void WLog(string text)
        {
            try
            {
                lock (locker)
                {
                    File.AppendAllText(Path.Combine(Application.StartupPath, "AliV2CR.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + text + "\r\n");
                }
            }
            catch
            {
            }
        }
    }
}
