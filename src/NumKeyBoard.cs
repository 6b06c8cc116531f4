/*
 * On-screen keypad for a touch screen: keys 0 to 9, backspace and Enter. The keys are labels, so a
 * touch never takes the focus from the form's text box. Digits go into the focused text box,
 * backspace deletes its last character, and Enter reaches the form as the Enter key does, through
 * its key preview. A key acts on the press, so quick taps are not taken as double clicks.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AliV2CR
{
    public class NumKeyBoard : UserControl
    {
        const string BackKey = "←";
        const string EnterKey = "确定";

        public NumKeyBoard()
        {
            string[] keys = { "1", "2", "3", "4", "5", "6", "7", "8", "9", "0", BackKey, EnterKey };
            for (int i = 0; i < keys.Length; i++)
            {
                Label key = new Label();
                key.Text = keys[i];
                key.Name = "key" + i;
                key.BorderStyle = BorderStyle.FixedSingle;
                key.BackColor = Color.White;
                key.TextAlign = ContentAlignment.MiddleCenter;
                key.Font = new Font("宋体", 12F, FontStyle.Bold);
                key.MouseDown += new MouseEventHandler(this.key_MouseDown);
                this.Controls.Add(key);
            }
        }

        /// <summary>
        /// Lays the keys out in five columns and three rows over the whole control, whatever size
        /// the form's scaling gives it: 1 to 5, 6 to 9, then 0, backspace and a wide Enter. The
        /// cell right of 9 stays free for the exit picture the form lays over it.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            int w = this.ClientSize.Width / 5, h = this.ClientSize.Height / 3;
            for (int i = 0; i < this.Controls.Count; i++)
            {
                int cell = i < 9 ? i : i + 1;
                int span = i == this.Controls.Count - 1 ? 3 : 1;
                this.Controls[i].Bounds = new Rectangle((cell % 5) * w + 3, (cell / 5) * h + 3, span * w - 6, h - 6);
            }
        }

        private void key_MouseDown(object sender, MouseEventArgs e)
        {
            string key = ((Label)sender).Text;
            Form form = this.FindForm();
            if (key == EnterKey)
            {
                Message m = Message.Create(form.Handle, 0x100, (IntPtr)Keys.Enter, IntPtr.Zero); //WM_KEYDOWN
                this.ProcessKeyPreview(ref m);
                return;
            }
            TextBox box = form.ActiveControl as TextBox;
            if (box == null || !box.Enabled || box.ReadOnly)
            {
                return;
            }
            if (key != BackKey)
            {
                box.AppendText(key);
            }
            else if (box.TextLength > 0)
            {
                box.Text = box.Text.Substring(0, box.TextLength - 1);
                box.SelectionStart = box.TextLength;
            }
        }
    }
}
