using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

namespace SELSABEX.Launcher.Tests
{
    // Drives the real forms as a user does: on an STA thread of their own, with events pumped
    // until the form gets where the user waits for it.
    internal static class Driver
    {
        // One UI thread serves every test, as the launcher has one.
        static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

        static Driver()
        {
            var thread = new Thread(() =>
            {
                foreach (Action action in work.GetConsumingEnumerable()) action();
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        internal static void OnUiThread(Action body)
        {
            Exception failure = null;
            using (var done = new ManualResetEventSlim())
            {
                work.Add(() =>
                {
                    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                    try { body(); }
                    catch (Exception error) { failure = error; }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        internal static void Until(Func<bool> done, string what)
        {
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                if (watch.Elapsed.TotalSeconds > 30) throw new TimeoutException("The form did not get there: " + what);
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        internal static T Field<T>(Form form, string name)
        {
            return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        internal static void Type(Form form, string field, string text) { Field<ModernTextBox>(form, field).Text = text; }

        // A mouse click: the control's own OnClick, which a loading button ignores.
        internal static void Click(Control control)
        {
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });
        }

        internal static void Click(Form form, string control) { Click(Field<Control>(form, control)); }

        internal static string Banner(Form form)
        {
            return form.Controls.OfType<StatusBanner>().Single().AccessibleDescription ?? "";
        }

        // Clicks a control that opens a dialog modally, and drives the dialog from inside its
        // modal loop; the click returns once the dialog has closed.
        internal static void Modal<T>(Form owner, string opener, Action<T> drive) where T : Form
        {
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                T dialog = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
                if (dialog == null) return;
                timer.Stop();
                drive(dialog);
            };
            timer.Start();
            Click(owner, opener);
            timer.Dispose();
        }
    }
}
