/*
 * On-screen keypad for a touch screen: keys 0 to 9, backspace and Enter. The keys are labels, so a
 * touch never takes the focus from the form's text box. Digits go into the focused text box,
 * backspace deletes its last character, and Enter reaches the form as the Enter key does, through
 * its key preview.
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
            string[] keys = { "1", "2", "3", "4", "5", "6", "7", "8", "9", BackKey, "0", EnterKey };
            for (int i = 0; i < keys.Length; i++)
            {
                Label key = new Label();
                key.Text = keys[i];
                key.Name = "key" + i;
                key.Bounds = new Rectangle(5 + (i % 3) * 100, 4 + (i / 3) * 40, 95, 36);
                key.BorderStyle = BorderStyle.FixedSingle;
                key.BackColor = Color.White;
                key.TextAlign = ContentAlignment.MiddleCenter;
                key.Font = new Font("宋体", 12F, FontStyle.Bold);
                key.Click += new EventHandler(this.key_Click);
                this.Controls.Add(key);
            }
        }

        private void key_Click(object sender, EventArgs e)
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
