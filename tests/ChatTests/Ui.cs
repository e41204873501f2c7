/*
 * Test helpers that run a form on its own STA message loop and reach into it from the test thread.
 * Run blocks until the window is shown, then Do and Get marshal work onto the form's thread
 * through Invoke. AnswerDialog opens a modal dialog without blocking, polls with WaitFor until a
 * visible matching form appears, and then acts on it there. The assembly attribute makes tests run
 * one at a time.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChatTests
{
    /// <summary>
    /// Runs a window on its own message loop, as the program does, and reaches into it.
    /// </summary>
    static class Ui
    {
        public static T Run<T>(Func<T> create) where T : Form
        {
            T form = null;
            Exception error = null;
            ManualResetEventSlim shown = new ManualResetEventSlim();
            // shown is also set on failure, so Wait returns at once and Assert.Null reports the
            // exception instead of a timeout.
            Thread thread = new Thread(() =>
            {
                try
                {
                    form = create();
                    form.Shown += delegate { shown.Set(); };
                    Application.Run(form);
                }
                catch (Exception ex) { error = ex; shown.Set(); }
            });
            thread.SetApartmentState(ApartmentState.STA);
            // A background thread lets the test process end even if a window is left open.
            thread.IsBackground = true;
            thread.Start();
            Assert.True(shown.Wait(20000), "window not shown");
            Assert.Null(error);
            return form;
        }

        public static void Do(Control control, Action action)
        {
            control.Invoke(action);
        }

        public static R Get<R>(Control control, Func<R> read)
        {
            return (R)control.Invoke(read);
        }

        /// <summary>Raises an event through the control's protected On... method.</summary>
        public static void Raise(Control control, string method, EventArgs e)
        {
            // The method is looked up by the runtime type of e, so a MouseEventArgs finds
            // OnMouseUp(MouseEventArgs) but not an overload that takes EventArgs.
            Do(control, () => control.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { e.GetType() }, null).Invoke(control, new object[] { e }));
        }

        public static T Find<T>(Control form, string name) where T : Control
        {
            // The search covers all descendants and takes the first match; a missing name throws
            // IndexOutOfRangeException.
            return (T)form.Controls.Find(name, true)[0];
        }

        public static T Field<T>(object owner, string name)
        {
            // Only fields declared on the runtime type or public inherited ones are found; private
            // fields of a base class are not.
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);
        }

        public static bool WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (true)
            {
                try
                {
                    if (condition())
                        return true;
                }
                catch (Exception)
                {
                    // Not there yet (a file still being written); try again.
                }
                // The deadline is checked after the condition, so it is tried at least once even
                // with zero milliseconds.
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Starts an action that opens a modal dialog, without waiting for it, then answers the
        /// dialog with the given title on its own thread.
        /// </summary>
        public static void AnswerDialog(Control owner, Action open, string title, Action<Form> answer)
        {
            AnswerDialog(owner, open, f => f.Text == title, answer);
        }

        public static void AnswerDialog(Control owner, Action open, Func<Form, bool> isDialog, Action<Form> answer)
        {
            owner.BeginInvoke(open);
            Form dialog = null;
            // The open forms are read on the owner's thread, and dialog keeps the match for the
            // next step.
            Assert.True(WaitFor(() => (dialog = Get(owner, () => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && isDialog(f)))) != null), "no dialog");
            Thread.Sleep(500);
            Do(dialog, () => answer(dialog));
        }

        /// <summary>Types a path into an open or save dialog and confirms it.</summary>
        public static void ChooseFile(Form dialog, string path)
        {
            // The exact-type check skips ComboBox subclasses, and the topmost plain one is taken
            // as the file name box.
            dialog.Controls.OfType<ComboBox>().Where(c => c.GetType() == typeof(ComboBox)).OrderBy(c => c.Top).First().Text = path;
            dialog.Controls.OfType<Button>().Single(b => b.Text == "Open" || b.Text == "Save").PerformClick();
        }

        public static void Close(Form form)
        {
            try { Do(form, () => form.Close()); } catch (ObjectDisposedException) { } catch (InvalidOperationException) { }
        }
    }
}
