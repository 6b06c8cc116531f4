/*
 * Message boxes above every other window, the JSON POST to the payment server, and exception text
 * for the log.
 */
using System;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace AliV2CR
{
    public static class MU
    {
        public static void ShowOK_top(string text)
        {
            using (Form top = new Form() { TopMost = true })
            {
                MessageBox.Show(top, text, "AliV2CR", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        public static DialogResult ShowYNtop(string text)
        {
            using (Form top = new Form() { TopMost = true })
            {
                return MessageBox.Show(top, text, "AliV2CR", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            }
        }

        /// <summary>
        /// Posts json as UTF-8 to url and returns the reply text. Network errors are left to the
        /// caller.
        /// </summary>
        public static string HttpReq(string url, string json)
        {
            using (WebClient wc = new WebClient())
            {
                wc.Headers["Content-Type"] = "application/json";
                wc.Encoding = Encoding.UTF8;
                return wc.UploadString(url, "POST", json);
            }
        }

        /// <summary>
        /// The message of the exception and of each inner exception, then the stack.
        /// </summary>
        public static string GED(Exception ex)
        {
            StringBuilder sb = new StringBuilder();
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                sb.AppendLine(e.GetType().FullName + ": " + e.Message);
            }
            sb.Append(ex.StackTrace);
            return sb.ToString();
        }
    }
}
