using System;
using System.Threading;
using System.Windows.Forms;

namespace IXRIVIA.Uninstaller.Helpers
{
    /// <summary>
    /// Runs a form on its own STA thread with its own message loop, so the main thread can keep
    /// working while the window stays responsive. The thread is a background thread and never keeps
    /// the process alive.
    /// </summary>
    internal static class FormThread
    {
        /// <summary>
        /// Creates the form on a new thread and returns once its handle exists, so callers can
        /// Invoke on it straight away. modal runs it with ShowDialog, which keeps its DialogResult.
        /// </summary>
        public static (T Form, Thread Thread) Start<T>(Func<T> create, bool modal) where T : Form
        {
            T form = null;
            using var ready = new ManualResetEventSlim(false);
            var thread = new Thread(() =>
            {
                form = create();
                form.Load += (sender, e) => ready.Set();
                if (modal)
                {
                    form.ShowDialog();
                }
                else
                {
                    Application.Run(form);
                }
                ready.Set();
            })
            {
                IsBackground = true,
                Name = typeof(T).Name
            };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return (form, thread);
        }
    }
}
