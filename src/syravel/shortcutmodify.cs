/*
 * A dialog for choosing one of four shortcut slots, capturing a new key combination through a
 * global keyboard hook, and storing it in the static keycombinations fields. The constructor
 * installs the hook, sets the localized text and starts a blinking prompt. Each KeyDown adds a
 * distinct key (at most three) to a shared static list and shows the combination in the label, and
 * any KeyUp empties the list. OK checks the label text, turns it back into a Keys array for the
 * selected slot, and, like Cancel, removes the hook before closing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Drawing;
using System.Diagnostics;
using System.Resources;


namespace syravel
{
    public class shortcutmodify : Form
    {
        /// <summary>
        /// Being static, this list outlives the dialog. Only a key release empties it.
        /// </summary>
        public static List<Keys> keydownkey = new List<Keys>();
        /// <summary>
        /// Static hook handle. Unsubscribe releases it, so a new dialog never stacks a second
        /// subscription on an old one.
        /// </summary>
        static Gma.System.MouseKeyHook.IKeyboardMouseEvents m_Events;
        private static ResourceManager res_man;
        private Color restingcolor;
        private IContainer components;
        private ComboBox comboBox1;
        private Label label1;
        private Button button1;
        private Button button2;

        public shortcutmodify(ResourceManager Res_man)
        {
            InitializeComponent();
            res_man = Res_man;
            SubscribeGlobal();
            this.ControlBox = false;
            label1.Text = res_man.GetString("label2", Form1.cul);
            this.Text = res_man.GetString("button13", Form1.cul);
            SoftBlink(label1, Color.FromArgb(30, 30, 30), Color.Red, 2000, false);
            comboBoxfeltolt();
            // SoftBlink returns at its first await, before it changes any color, so this still
            // records the label's normal color.
            restingcolor = label1.ForeColor;
        }

        private void comboBoxfeltolt()
        {
            comboBox1.Items.Clear();
            comboBox1.Items.Add(res_man.GetString("recordstart", Form1.cul) + keycombinations.keyarraytostring(keycombinations.recordstart));
            comboBox1.Items.Add(res_man.GetString("recordend", Form1.cul) + keycombinations.keyarraytostring(keycombinations.recordend));
            comboBox1.Items.Add(res_man.GetString("playstart", Form1.cul) + keycombinations.keyarraytostring(keycombinations.playstart));
            comboBox1.Items.Add(res_man.GetString("playend", Form1.cul) + keycombinations.keyarraytostring(keycombinations.playend));
            // The order of these four items must match the switch in button1_Click, because the
            // selected index picks the slot.
            comboBox1.SelectedIndex = 0;
        }

        public static async void SoftBlink(Control ctrl, Color c1, Color c2, short CycleTime_ms, bool BkClr)
        { // CycleTime_ms = period of oscillation
            Color clr = ctrl.ForeColor;

            Stopwatch sw = new Stopwatch();
            sw.Start();
            // For the 2000 ms used here, halfCycle is 1000.
            short halfCycle = (short)Math.Round(CycleTime_ms * 0.5);
            // Blinking lasts only while the label shows the prompt on an open form. The first
            // captured key replaces the text, and closing the form sets its DialogResult (or
            // disposes it), either of which ends the loop and restores the original color.
            while (ctrl.Text == res_man.GetString("label2", Form1.cul) && ctrl.FindForm()?.DialogResult == DialogResult.None)
            {
                await Task.Delay(1);
                // e falls from 1 to 0 and rises back each cycle. At 0 ms it is |0-1000|/1000 = 1
                // (color c2), at 500 ms it is 0.5, and at 1000 ms it is 0 (color c1).
                double e = Math.Abs(((sw.ElapsedMilliseconds % CycleTime_ms) - halfCycle) / (double)halfCycle);
                // Worked example with c1.R=30, c2.R=255 and e=0.5: Math.Round(112.5) rounds to
                // even, giving 112, and 112 + 30 = 142.
                int r = (short)Math.Round((c2.R - c1.R) * e) + c1.R;
                int g = (short)Math.Round((c2.G - c1.G) * e) + c1.G;
                int b = (short)Math.Round((c2.B - c1.B) * e) + c1.B;
                Color color = Color.FromArgb(r, g, b);
                if (BkClr) ctrl.BackColor = color;
                else ctrl.ForeColor = color;
            }
            ctrl.ForeColor = clr;
            sw.Stop();
        }

        private void SubscribeGlobal()
        {
            Unsubscribe();
            Subscribe(Gma.System.MouseKeyHook.Hook.GlobalEvents());
        }

        private void Unsubscribe()
        {
            if (m_Events == null) return;

            m_Events.KeyDown -= HookManager_Keydown;
            m_Events.KeyUp -= HookManager_Keyup;
            m_Events.Dispose();
            m_Events = null;
        }
        private void Subscribe(Gma.System.MouseKeyHook.IKeyboardMouseEvents events)
        {
            m_Events = events;
            m_Events.KeyDown += HookManager_Keydown;
            m_Events.KeyUp += HookManager_Keyup;
        }

        private void HookManager_Keydown(object sender, KeyEventArgs e)
        {
            // With three keys already held, further presses are ignored.
            if (keydownkey.Count > 2)
                return;
            // Auto-repeat KeyDown events from a held key would otherwise add the same key again.
            if (keydownkey.Contains(e.KeyCode))
                return;
            keydownkey.Add(e.KeyCode);
            // OK stays disabled until at least one key has been captured.
            button1.Enabled = true;
            label1.Text = keycombinations.keyarraytostring(keydownkey.ToArray());
        }

        private void HookManager_Keyup(object sender, KeyEventArgs e)
        {
            // Releasing any key starts the next press as a new combination, while the label keeps
            // the last one shown.
            keydownkey.Clear();
        }

        private void button2_Click(object sender, EventArgs e)
        {
            Unsubscribe();
            this.Close();
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // If containsstring accepts the label text, a localized message is shown and nothing
            // is stored.
            if (keycombinations.containsstring(label1.Text))
            {
                MessageBox.Show(res_man.GetString("mbox19", Form1.cul)); return;
            }
            // The label is the only remaining record of the captured keys, since the list is
            // cleared on key release.
            Keys[] keyarr = keycombinations.stringarraytokeyarray(label1.Text);
            switch (comboBox1.SelectedIndex)
            {
                case 0: keycombinations.recordstart = keyarr; break;
                case 1: keycombinations.recordend = keyarr; break;
                case 2: keycombinations.playstart = keyarr; break;
                case 3: keycombinations.playend = keyarr; break;
            }
            Unsubscribe();
            this.Close();
        }

        private void comboBox1_SelectionChangeCommitted(object sender, EventArgs e)
        {
            label1.Text = res_man.GetString("label2", Form1.cul);
            button1.Enabled = false;
            // While a loop runs, the label usually shows a blended color. A new blink therefore
            // starts only after the previous one has restored the resting color.
            if (label1.ForeColor == restingcolor)
                SoftBlink(label1, Color.FromArgb(30, 30, 30), Color.Red, 2000, false);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// OK starts disabled here, and the hook handlers enable it.
        /// </summary>
        private void InitializeComponent()
        {
            this.comboBox1 = new ComboBox();
            this.label1 = new Label();
            this.button1 = new Button();
            this.button2 = new Button();
            this.SuspendLayout();
            // comboBox1
            this.comboBox1.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboBox1.FormattingEnabled = true;
            this.comboBox1.Location = new Point(5, 41);
            this.comboBox1.Name = "comboBox1";
            this.comboBox1.Size = new Size(314, 21);
            this.comboBox1.TabIndex = 0;
            this.comboBox1.SelectionChangeCommitted += new EventHandler(this.comboBox1_SelectionChangeCommitted);
            // label1
            this.label1.AutoSize = true;
            this.label1.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(238)));
            this.label1.Location = new Point(13, 137);
            this.label1.Name = "label1";
            this.label1.Size = new Size(0, 20);
            this.label1.TabIndex = 1;
            // button1
            this.button1.Enabled = false;
            this.button1.Location = new Point(37, 257);
            this.button1.Name = "button1";
            this.button1.Size = new Size(75, 23);
            this.button1.TabIndex = 2;
            this.button1.Text = "OK";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new EventHandler(this.button1_Click);
            // button2
            this.button2.Location = new Point(187, 257);
            this.button2.Name = "button2";
            this.button2.Size = new Size(75, 23);
            this.button2.TabIndex = 3;
            this.button2.Text = "Cancel";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new EventHandler(this.button2_Click);
            // shortcutmodify
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(331, 320);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.comboBox1);
            this.Name = "shortcutmodify";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "shortcutmodify";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
