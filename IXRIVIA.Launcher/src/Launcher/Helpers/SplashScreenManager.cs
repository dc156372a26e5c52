/*
 * A process-wide singleton that owns a borderless, maximized black window showing the brand title,
 * hosted on its own STA thread with its own message loop. Initialize must come first: it starts
 * the thread and waits until the window's handle exists or creation fails. Show, Hide and Shutdown
 * may be called from any thread; they marshal onto the UI thread through Invoke and do nothing
 * when there is no window. The context menu raises OnLaunchSignage and OnExitLauncher on the UI
 * thread.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Extensions.Logging;
using IXRIVIA.Branding;

namespace IXRIVIA.Launcher.Helpers
{
    /// <summary>
    /// The full-screen splash window shown while the signage starts. It runs on its own UI thread;
    /// its context menu asks to launch the signage or to exit the launcher.
    /// </summary>
    internal class SplashScreenManager
    {
        private static readonly SplashScreenManager _instance = new SplashScreenManager();

        public static SplashScreenManager Instance => _instance;

        /// <summary>
        /// Set under the lock before the UI thread starts, because that thread logs failures
        /// through it; it is null before Initialize, hence the null checks in Invoke.
        /// </summary>
        private ILogger _logger;
        /// <summary>
        /// Non-null once Initialize has run; later calls only replace the logger and return.
        /// </summary>
        private Thread _uiThread;
        /// <summary>
        /// Published only after the window's handle exists; it stays null when the window could not
        /// be made.
        /// </summary>
        private Form _form;

        public event EventHandler OnLaunchSignage;

        public event EventHandler OnExitLauncher;

        private SplashScreenManager()
        {
        }

        /// <summary>
        /// Creates the window, hidden, on its own thread. Without a display the launcher goes on
        /// with no splash screen.
        /// </summary>
        public void Initialize(ILoggerFactory loggerFactory)
        {
            lock (this)
            {
                _logger = loggerFactory.CreateLogger<SplashScreenManager>();

                if (_uiThread != null)
                {
                    return;
                }

                // Signalled on success and in the finally block, so a failed creation does not
                // keep Initialize waiting.
                var ready = new ManualResetEventSlim();
                _uiThread = new Thread(() =>
                {
                    try
                    {
                        var form = CreateForm();
                        // Creating the handle lets other threads invoke on the window before it
                        // is shown.
                        _ = form.Handle;
                        _form = form;
                        ready.Set();
                        // The message loop has no main form, so closing the window does not end
                        // it; Shutdown ends it with Application.ExitThread.
                        Application.Run(new ApplicationContext());
                    }
                    catch (Exception exc)
                    {
                        // Any failure while building the window, e.g. with no display, leaves
                        // _form null, so every later call on this manager does nothing.
                        _logger.LogWarning($"splash screen unavailable; [{exc.GetType().Name}]: {exc.Message}");
                    }
                    finally
                    {
                        ready.Set();
                    }
                })
                {
                    // A background thread, so the splash window never keeps the process alive.
                    IsBackground = true,
                    Name = "SplashScreen",
                };
                // Windows Forms windows and their message loop need a single-threaded apartment
                // thread.
                _uiThread.SetApartmentState(ApartmentState.STA);
                _uiThread.Start();
                // Waits at most 10 seconds; if creation is slower, _form can still be null and
                // Show calls made until then are skipped.
                ready.Wait(TimeSpan.FromSeconds(10));
            }
        }

        public void Show(bool show)
        {
            Invoke(form =>
            {
                // TopMost follows visibility, so the shown splash covers other windows and the
                // hidden one gives up that place.
                form.TopMost = show;
                form.Visible = show;
            });
        }

        public void Hide(bool hide) => Show(!hide);

        /// <summary>
        /// Closes the window and stops the loop on the UI thread, then waits up to 5 seconds for
        /// the thread to end; after this Invoke finds a disposed form and does nothing.
        /// </summary>
        public void Shutdown()
        {
            Invoke(form =>
            {
                form.Close();
                Application.ExitThread();
            });
            _uiThread?.Join(TimeSpan.FromSeconds(5));
        }

        private void Invoke(Action<Form> action)
        {
            // Read once into a local, so the null and disposed checks and the call all use the
            // same instance.
            var form = _form;
            if (form == null || form.IsDisposed)
            {
                _logger?.LogDebug("no splash screen to change");
                return;
            }

            try
            {
                // Control.Invoke runs the action on the UI thread and blocks until it finishes;
                // any exception, including one from the action, is logged and not rethrown.
                form.Invoke(new Action(() => action(form)));
            }
            catch (Exception exc)
            {
                _logger?.LogWarning($"failed to change the splash screen; [{exc.GetType().Name}]: {exc.Message}");
            }
        }

        private Form CreateForm()
        {
            var form = new Form
            {
                Text = BrandingManager.Instance.GetTitle(),
                FormBorderStyle = FormBorderStyle.None,
                WindowState = FormWindowState.Maximized,
                StartPosition = FormStartPosition.Manual,
                Bounds = Screen.PrimaryScreen.Bounds,
                BackColor = Color.Black,
                ShowInTaskbar = false,
            };

            form.Controls.Add(new Label
            {
                Text = BrandingManager.Instance.GetTitle(),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.White,
                Font = new Font(FontFamily.GenericSansSerif, 28f),
            });

            var menu = new ContextMenuStrip();
            // The handlers run on the UI thread, and subscribers must not block it.
            menu.Items.Add("Launch signage", null, (sender, args) => OnLaunchSignage?.Invoke(this, EventArgs.Empty));
            menu.Items.Add("Exit launcher", null, (sender, args) => OnExitLauncher?.Invoke(this, EventArgs.Empty));
            form.ContextMenuStrip = menu;
            // The label fills the whole window, so it needs the same menu; otherwise a right-click
            // would land on the label and show nothing.
            form.Controls[0].ContextMenuStrip = menu;

            return form;
        }
    }
}
