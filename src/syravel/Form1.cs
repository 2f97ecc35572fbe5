/*
 * Shows a small window with one button whose caption comes from the syravel.strings resources in
 * the current UI culture; clicking the button opens the shortcutmodify dialog modally, owned by
 * this form and given the same resource manager.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Resources;
using System.Windows.Forms;

namespace syravel
{
    public class Form1 : Form
    {
        /// <summary>
        /// The culture the program's strings are read in.
        /// </summary>
        public static CultureInfo cul = CultureInfo.CurrentUICulture;
        public static ResourceManager res_man = new ResourceManager("syravel.strings", typeof(Form1).Assembly);
        private Button button13;

        public Form1()
        {
            button13 = new Button();
            button13.Location = new Point(12, 12);
            button13.Size = new Size(200, 30);
            button13.Name = "button13";
            // The resource key is the control's name, so renaming the button means renaming its
            // resource entry too.
            button13.Text = res_man.GetString("button13", cul);
            button13.Click += new EventHandler(button13_Click);
            ClientSize = new Size(224, 54);
            Controls.Add(button13);
            Text = "syravel";
        }

        private void button13_Click(object sender, EventArgs e)
        {
            new shortcutmodify(res_man).ShowDialog(this);
        }
    }
}
