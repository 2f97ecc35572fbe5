/*
 * Drives the legacy shortcut code from tests. One test checks the static key combination table and
 * its text conversions; the other opens the shortcut dialog and feeds it key messages. Key presses
 * never reach a window's message queue: Send builds key-down and key-up messages and hands them
 * straight to the dialog's static hook object, read by reflection, whose filter raises KeyDown and
 * KeyUp. Form.ActiveForm supplies the window handle, so Open activates each dialog before keys are
 * sent. The dialog test runs on its own STA thread and restores the static shortcut arrays
 * afterwards; parallel runs are turned off for the assembly because this state is shared.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Gma.System.MouseKeyHook;
using syravel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Syravel.Legacy.Tests
{
    public class LegacyShortcutTests
    {
        [Fact]
        public void Key_combination_table_adds_removes_and_converts_text()
        {
            // Starts from an empty table, since the table is static and another test may have
            // filled it.
            keycombinations.cleardictionary();
            var combination = keycombinations.getstringcombination("Control+Shift+K");
            keycombinations.addtodictionary(combination, () => { });
            // These are the same keys with the modifiers in another order, and only one entry is
            // expected, so the two combinations count as equal.
            keycombinations.addtodictionary(keycombinations.getstringcombination("Shift+Control+K"), () => { });

            Assert.Single(keycombinations.dictionaryreturn());
            Assert.True(keycombinations.containsstring("Shift+Control+K"));
            // LShiftKey+R was never added here, yet the check finds it, so it looks beyond the
            // table's own entries; with the keys reversed it fails, so key order matters.
            Assert.True(keycombinations.containsstring("LShiftKey+R"));
            Assert.False(keycombinations.containsstring("R+LShiftKey"));
            keycombinations.removefromdictionary(combination);
            Assert.False(keycombinations.containsstring("Control+Shift+K"));
            keycombinations.addtodictionary(combination, () => { });
            keycombinations.cleardictionary();
            Assert.Empty(keycombinations.dictionaryreturn());

            var keys = keycombinations.stringarraytokeyarray("LControlKey+Escape");
            Assert.Equal(new[] { Keys.LControlKey, Keys.Escape }, keys);
            Assert.Equal("LControlKey+Escape", keycombinations.keyarraytostring(keys));
            // An unknown key name and a lone lowercase name are both expected to throw
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => keycombinations.stringarraytokeyarray("LControlKey+Teleport"));
            Assert.Throws<ArgumentException>(() => keycombinations.stringarraytokeyarray("lcontrolkey"));
        }

        [Fact]
        public void Shortcut_dialog_saves_a_typed_combination_and_refuses_one_in_use()
        {
            // The dialog writes these static arrays, so they are saved here and put back in the
            // finally block for later tests.
            var playend = keycombinations.playend;
            var recordstart = keycombinations.recordstart;
            try
            {
                RunOnStaThread(() =>
                {
                    var dialog = Open();
                    var combo = (ComboBox)dialog.Controls["comboBox1"];
                    // Four shortcuts are listed, and item 3 shows the playback stop shortcut with
                    // its current keys.
                    Assert.Equal(4, combo.Items.Count);
                    Assert.Equal("Stop playback: LShiftKey+Escape", combo.Items[3]);
                    // Control arrives as ControlKey, and the hook reports it as LControlKey, which
                    // is what the label shows.
                    Press(Keys.ControlKey, Keys.K);
                    Assert.Equal("LControlKey+K", dialog.Controls["label1"].Text);
                    combo.SelectedIndex = 3;
                    ((Button)dialog.Controls["button1"]).PerformClick();
                    // Saving with item 3 selected stores the typed keys as the playback stop
                    // shortcut and hides the dialog.
                    Assert.Equal(new[] { Keys.LControlKey, Keys.K }, keycombinations.playend);
                    Assert.False(dialog.Visible);

                    var second = Open();
                    Assert.Equal("Stop playback: LControlKey+K", ((ComboBox)second.Controls["comboBox1"]).Items[3]);
                    // Shift+R matches a combination already in use (the table test finds
                    // LShiftKey+R), so saving it must be refused.
                    Press(Keys.ShiftKey, Keys.R);
                    // The refused save opens another form. A WinForms timer still ticks while that
                    // form is open, so it closes every open form other than the dialog and counts
                    // them.
                    var closeMessageBox = new System.Windows.Forms.Timer { Interval = 300 };
                    var messageBoxes = 0;
                    closeMessageBox.Tick += (sender, e) =>
                    {
                        foreach (var form in Application.OpenForms.Cast<Form>().Where(form => form != second).ToList())
                        {
                            messageBoxes++;
                            form.Close();
                        }
                    };
                    closeMessageBox.Start();
                    ((Button)second.Controls["button1"]).PerformClick();
                    closeMessageBox.Stop();
                    // Exactly one extra form was opened, the dialog stays open and the record
                    // start shortcut is unchanged.
                    Assert.Equal(1, messageBoxes);
                    Assert.True(second.Visible);
                    Assert.Equal(recordstart, keycombinations.recordstart);

                    // The handler is private, so reflection calls it as a committed selection
                    // would; it resets the prompt and disables the save button.
                    typeof(shortcutmodify).GetMethod("comboBox1_SelectionChangeCommitted", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                        .Invoke(second, new object[] { second.Controls["comboBox1"], EventArgs.Empty });
                    Assert.Equal("Press the new key combination", second.Controls["label1"].Text);
                    Assert.False(((Button)second.Controls["button1"]).Enabled);
                    ((Button)second.Controls["button1"]).PerformClick();
                    ((Button)second.Controls["button2"]).PerformClick();
                    // PerformClick does nothing on a disabled button, so the playback stop
                    // shortcut stays as saved before.
                    Assert.Equal(new[] { Keys.LControlKey, Keys.K }, keycombinations.playend);

                    var main = new Form1();
                    main.Show();
                    shortcutmodify shown = null;
                    // A timer cancels the dialog that button13 opens, whether or not the click
                    // waits for it to close. The loop below pumps messages for about 200 ms so the
                    // timer and the cancel are handled before the label is checked.
                    var cancel = new System.Windows.Forms.Timer { Interval = 200 };
                    cancel.Tick += (sender, e) =>
                    {
                        cancel.Stop();
                        shown = Application.OpenForms.OfType<shortcutmodify>().Single();
                        ((Button)shown.Controls["button2"]).PerformClick();
                    };
                    cancel.Start();
                    ((Button)main.Controls["button13"]).PerformClick();
                    for (var pumped = 0; pumped < 20; pumped++)
                    {
                        Thread.Sleep(10);
                        Application.DoEvents();
                    }
                    // After cancelling, the prompt label is expected back at the default text
                    // colour.
                    Assert.Equal(Control.DefaultForeColor, shown.Controls["label1"].ForeColor);
                });
            }
            finally
            {
                keycombinations.playend = playend;
                keycombinations.recordstart = recordstart;
            }
        }

        /// <summary>
        /// Activating the new dialog makes Form.ActiveForm point at it for Send; DoEvents handles
        /// the pending show messages.
        /// </summary>
        private static shortcutmodify Open()
        {
            var dialog = new shortcutmodify(Form1.res_man);
            dialog.Show();
            dialog.Activate();
            Application.DoEvents();
            return dialog;
        }

        /// <summary>
        /// Presses the keys one after another, then releases them, as key messages of the
        /// application's windows.
        /// </summary>
        private static void Press(params Keys[] keys)
        {
            foreach (var key in keys)
                Send(0x0100, key);
            // Releases run in reverse, so the last key pressed is released first, as when a chord
            // is let go.
            foreach (var key in keys.Reverse())
                Send(0x0101, key);
        }

        private static void Send(int message, Keys key)
        {
            // WParam carries the key code, which the hook's filter reads from its low 16 bits.
            // 0x0100 and 0x0101 are the key-down and key-up messages it listens for.
            var msg = Message.Create(Form.ActiveForm?.Handle ?? IntPtr.Zero, message, (IntPtr)key, IntPtr.Zero);
            // The messages go only to the hook's filter, so only the hook's events see these
            // presses.
            foreach (var filter in HookFilters())
                filter.PreFilterMessage(ref msg);
        }

        private static IMessageFilter[] HookFilters()
        {
            var events = typeof(shortcutmodify).GetField("m_Events", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            return new[] { (IMessageFilter)events };
        }

        private static void RunOnStaThread(Action action)
        {
            // Captures any failure on the UI thread and rethrows it, wrapped, on the test thread
            // after Join, so xUnit reports it as this test's failure.
            Exception failure = null;
            var thread = new Thread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception exception)
                {
                    failure = exception;
                }
            });
            // WinForms controls need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (failure != null)
                throw new Exception("The test failed on its UI thread.", failure);
        }
    }
}
