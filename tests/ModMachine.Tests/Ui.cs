using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace ModMachine.Tests
{
    /// <summary>
    /// Reading and driving a window of the program the way the window tests do: its private
    /// fields, every control under a control, and the window's messages run until a condition holds.
    /// </summary>
    internal static class Ui
    {
        const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>A field's value, or else a property's, of owner (public or not).</summary>
        internal static object Field(object owner, string name)
        {
            FieldInfo field = owner.GetType().GetField(name, Members);
            return field != null ? field.GetValue(owner) : owner.GetType().GetProperty(name, Members).GetValue(owner);
        }
        internal static T Field<T>(object owner, string name) { return (T)Field(owner, name); }
        internal static Control[] All(Control parent) { return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c))).ToArray(); }
        /// <summary>Runs the window's messages until done, for at most a minute.</summary>
        internal static void Pump(Func<bool> done, Func<string> state = null) { for (int i = 0; i < 6000 && !done(); i++) { Application.DoEvents(); Thread.Sleep(10); } Assert.True(done(), "timed out " + (state == null ? "" : state())); Application.DoEvents(); }
        /// <summary>Answers the next dialog that has this button: fills its text boxes (a file dialog's name box) in order, null leaving one as it is, then clicks the button. Returns the texts the boxes had, once answered.</summary>
        internal static List<string> AnswerNextDialog(string button, params string[] texts)
        {
            var shown = new List<string>();
            Func<Button, bool> named = b => b.Text.Replace("&", "") == button.Replace("&", "");
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is BRIROREL.Distribution.MachineLibrary) && f.Visible && All(f).OfType<Button>().Any(named));
                if (dialog == null) return;
                timer.Stop(); timer.Dispose();
                Control[] boxes = All(dialog).Where(c => c is TextBox || c is ComboBox && ((ComboBox)c).DropDownStyle == ComboBoxStyle.DropDown).ToArray();
                shown.AddRange(boxes.Select(b => b.Text));
                for (int i = 0; i < texts.Length; i++) if (texts[i] != null) boxes[i].Text = texts[i];
                All(dialog).OfType<Button>().First(named).PerformClick();
            };
            timer.Start();
            return shown;
        }
        /// <summary>Plays project (a project.json) as the window's Play(path) does; returns the stand-in game's run log once it is written whole.</summary>
        internal static string PlayRun(Form window, string project)
        {
            string log = Path.Combine(Path.GetDirectoryName((string)window.GetType().GetMethod("Runtime", Members).Invoke(window, null)), "BRIROREL.run.log");
            File.Delete(log);
            window.GetType().GetMethod("Play", Members, null, new[] { typeof(string) }, null).Invoke(window, new object[] { project });
            Pump(() => File.Exists(log) && File.ReadAllText(log).Contains("\nend"), () => "the game's run; notice: " + ((Label)Field(window, "notice")).Text);
            return File.ReadAllText(log);
        }
        internal static void Await(object task) { Pump(() => ((Task)task).IsCompleted); ((Task)task).GetAwaiter().GetResult(); }
    }
}
