using CefSharp;
using CefSharp.WinForms;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using IXRIVIA.CEF;
using IXRIVIA.DigitalSignage.Configuration;
using IXRIVIA.Helpers;
using IXRIVIA.IPC.Contracts.Launcher.Commands;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WindowsInput;

namespace IXRIVIA
{
    public class Main : Form
    {
        private readonly ILogger _logger = Helpers.LogManager.Factory.CreateLogger<Main>();

        private readonly ChromiumWebBrowser _browser;
        private readonly string _url;
        private readonly bool _isPowerOnSelfTest;
        private volatile DevToolsHostWindow _devToolsHost = null;
        private volatile StatisticsGraph _statisticsGraph = null;
        private IContainer components;
        private Label label1;
        private System.Windows.Forms.Timer pressF15KeyTimer;
        private int _isPinPadActive = 0;
        private volatile PinPad _pinPad = null;

        public Main(bool isPowerOnSelfTest, string startupUrl)
        {
            _isPowerOnSelfTest = isPowerOnSelfTest;
            _url = startupUrl;

            // bind the our ping event handler into the CEF application sub-process startup instance
            CEF.Application.Instance.OnPingReceived += Instance_OnPingReceived;

            InitializeComponent();

            // config form state depending on the startup parameters
            if (_isPowerOnSelfTest)
            {
                // In self-test mode the window is a 1x1 pixel at the top-left corner. The browser
                // still loads, but nothing visible is shown.
                WindowState = FormWindowState.Normal;
                Width = 1;
                Height = 1;
                Left = 0;
                Top = 0;
            }
            else
            {
                WindowState = FormWindowState.Maximized;
            }

            _browser = new ChromiumWebBrowser
            {
                Dock = DockStyle.Fill,
            };

            _browser.ConsoleMessage += OnConsoleMessage;
            _browser.IsBrowserInitializedChanged += Browser_IsBrowserInitializedChanged;

            _browser.MenuHandler = new CustomMenuHandler();
            _browser.BrowserSettings = new BrowserSettings()
            {
                DefaultFontSize = 16,
                DefaultFixedFontSize = 16,
            };

            _browser.Parent = this;
            _browser.RequestHandler = new CustomRequestHandler();

            // With a null NameConverter, .NET member names get to JavaScript unchanged. Legacy
            // binding exposes "IXRIVIA" to pages without an explicit bind call.
            _browser.JavascriptObjectRepository.NameConverter = null;
            _browser.JavascriptObjectRepository.Settings.LegacyBindingEnabled = true;
            _browser.JavascriptObjectRepository.Register("IXRIVIA", new IxriviaJavaScriptFacade(this, _browser), false);

            this.Controls.Add(_browser);
            _browser.BringToFront();

            HotKeyManager.HotKeyPressed += HotKeyManager_HotKeyPressed;
        }

        private void OnConsoleMessage(object sender, ConsoleMessageEventArgs e)
        {
            //This event arrives on a non-UI thread, it's important to observe this 
            //if you're accessing UI controls etc
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                _logger.LogDebug($"Console[{e.Level}] {e.Message} <{e.Source}:{e.Line}>");
            }
        }
        private void Instance_OnPingReceived(object sender, CEF.Application.PingEventArgs e)
        {
            // Unsubscribing first means this handler runs only for the first ping. Later pings do
            // not restart the timer or queue another top-most start.
            CEF.Application.Instance.OnPingReceived -= Instance_OnPingReceived;

            if (_isPowerOnSelfTest)
            {
                // do nothing
                return;
            }

            // fire and forget these;  we don't care if they work or not
            pressF15KeyTimer.Start();
            Task.Run(async () =>
            {
                // Top-most enforcement begins 5000 ms after the first ping rather than
                // immediately.
                await Task.Delay(5000);
                this.Invoke(new Action(() =>
                {
                    SetTargetTopMostFormInternal();
                    TopMostManager.Instance.Start();
                }));
            });
        }

        public bool AllowClose { get; set; } = false;
        private void Browser_IsBrowserInitializedChanged(object sender, EventArgs e)
        {
            _ = Task.Run(async () =>
             {
                 var response = await _browser.LoadUrlAsync(_url);
                 // The launcher hides its splash only when the start page loads successfully.
                 // After a failed load the splash stays up.
                 if (response.Success)
                 {
                     var currentProcess = Process.GetCurrentProcess();
                     PipeClientManager.Instance.SendCommand(new ToggleSplashScreenCommand
                     {
                         ProcessId = currentProcess.Id,
                         SessionId = currentProcess.SessionId,
                         Hide = true
                     });
                 }
             });

            this.SizeChanged += (_, _) =>
            {
                // The browser may already be disposed while the form is closing, and a resize
                // arriving then must not touch it.
                if (!(_browser?.IsDisposed ?? true))
                {
                    _browser.Refresh();
                }
            };
        }

        private bool GetPinAndVerify()
        {
            string requiredPin = RuntimeConfiguration.Instance.AdminPin;
            // A PIN that is empty or contains anything other than the digits 0-9 counts as "no
            // PIN". For example, "12a4" lets every hotkey through without a prompt.
            if (string.IsNullOrEmpty(requiredPin) || requiredPin.Any(c => c < '0' || c > '9'))
            {
                // no pin is configured for the administrator, or, it isn't valid; allow it through
                return true;
            }

            // Each hotkey starts its own thread, so two PIN requests can race; the atomic swap
            // lets only the first caller show a pad, and any other caller is refused at once.
            if (Interlocked.Exchange(ref _isPinPadActive, 1) > 0)
            {
                // a pin pad is currently active, don't allow another one to launch
                return false;
            }

            try
            {
                _pinPad = new PinPad();
                SetTargetTopMostFormInternal();

                // This runs a separate message loop on the calling background thread and blocks
                // until the pad closes. _pinPad is assigned before SetTargetTopMostFormInternal so
                // the pad, not the kiosk, is kept on top while it is open.
                System.Windows.Forms.Application.Run(_pinPad);
                // The PIN is compared as a plain string, so "0123" and "123" are different PINs.
                bool result = _pinPad.AcceptedCode == requiredPin;
                _pinPad = null;
                return result;
            }
            finally
            {
                // This runs even if the pad throws, so the top-most target falls back to the next
                // open window and the flag is cleared, letting a later hotkey show a pad again.
                SetTargetTopMostFormInternal();
                Interlocked.Exchange(ref _isPinPadActive, 0);
            }
        }

        private void HotKeyManager_HotKeyPressed(object sender, HotKeyEventArgs e)
        {
            // alt+ctrl+q
            if (e.Key == Keys.Q && e.Modifiers == (KeyModifiers.Control | KeyModifiers.Alt))
            {
                // launch our pin loop in a background thread
                new Thread(() =>
                {
                    if (GetPinAndVerify())
                    {
                        // if the pin passes, commit the close request, and close our form on the main ui thread (use invoke so that its synchronous)
                        AllowClose = true;
                        // Invoke is synchronous, so Shutdown runs on the UI thread before this
                        // worker thread ends.
                        this.Invoke(new Action(() =>
                        {
                            // force a windows restart when the browser exits
                            // note: in this context, the exit is considered a user-initiated termination.

                            // User Interrupt essentially tells the maintainance service that it was the user who activated the shutdown.
                            // The launcher will cease maintainance activities after this point, but the browser sub-process user has NO
                            // contact with the launcher, and, as such, may resume its normal shutdown behaviors, which will resulted in
                            // the signage system being unexpectedly shutdown.

                            // There is no clean way to communicate between both modules that the admin utility is performing a shutdown
                            // other than what I've done here.
                            Shutdown("UserInterrupt");
                        }));
                    }
                }).Start();
                return;
            }

            // alt+c
            if (e.Key == Keys.C && e.Modifiers == KeyModifiers.Alt)
            {
                // HasDevTools is read on the CEF UI thread, and .Result blocks the hotkey handler
                // until that answer arrives.
                if (Cef.UIThreadTaskFactory.StartNew(() => _browser?.GetBrowserHost().HasDevTools).Result == true)
                {
                    // this debugger window is already open, don't allow another one to launch
                    return;
                }

                // we launch our pin loop in a background thread since our pin pad is a form, and Application.Run blocks the thread
                new Thread(() =>
                {
                    if (GetPinAndVerify())
                    {
                        ShowDevTools();
                    }
                }).Start();
                return;
            }

            // ctrl+alt+d
            if (e.Key == Keys.D && e.Modifiers == (KeyModifiers.Control | KeyModifiers.Alt))
            {
                // this wait graph window is already open, don't allow another one to launch
                if (_statisticsGraph != null)
                {
                    return;
                }

                // we launch our pin loop in a background thread since our pin pad is a form, and Application.Run blocks the thread
                new Thread(() =>
                {
                    if (GetPinAndVerify())
                    {
                        ShowSystemStatisticsWindow();
                    }
                }).Start();
            }
        }

        public void ShowDevTools()
        {
            // this debugger window is already open, don't allow another one to launch
            if (Cef.UIThreadTaskFactory.StartNew(() => _browser?.GetBrowserHost().HasDevTools).Result == true)
            {
                return;
            }

            this.Invoke(new Action(() =>
            {
                // The kiosk gives up TopMost so the dev tools window can appear above it.
                TopMost = false;

                _devToolsHost = new DevToolsHostWindow(_browser);
                _devToolsHost.FormClosing += DevToolsHost_FormClosing;

                SetTargetTopMostFormInternal();
                _devToolsHost.Show();
            }));
        }

        public void ShowSystemStatisticsWindow()
        {
            // this is already open, don't allow another one to launch
            if (_statisticsGraph != null)
            {
                return;

            }

            this.Invoke(new Action(() =>
            {
                TopMost = false;
            }));

            _statisticsGraph = new StatisticsGraph(new ProcessInformation<Process>(Process.GetCurrentProcess()));
            _statisticsGraph.WatchForProcessesByName(new[] { "CefSharp.BrowserSubprocess", "IXRIVIA.Launcher" });
            _statisticsGraph.FormClosing += StatisticsGraph_FormClosing;

            SetTargetTopMostFormInternal();
            // This blocks the calling background thread with its own message loop until the graph
            // window closes.
            System.Windows.Forms.Application.Run(_statisticsGraph);
            _statisticsGraph = null;
        }

        private void StatisticsGraph_FormClosing(object sender, FormClosingEventArgs e)
        {
            _statisticsGraph.FormClosing -= StatisticsGraph_FormClosing;
            _statisticsGraph = null;
            SetTargetTopMostFormInternal();
        }

        private void DevToolsHost_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            _devToolsHost.FormClosing -= DevToolsHost_FormClosing;
            _devToolsHost = null;
            SetTargetTopMostFormInternal();
        }

        public void Shutdown(string source)
        {
            // This is set before Close() so Main_FormClosing lets the close go through instead of
            // cancelling it.
            AllowClose = true;

            // attach to the current domains unhandled exception event (we want to log whatever caused the unexpected termination)
            AppDomain.CurrentDomain.UnhandledException += (object sender, UnhandledExceptionEventArgs e) =>
            {
                _logger.LogError((e.ExceptionObject as Exception) is Exception exception ? $"an unhandled exception occured during shutdown; [{exception.GetType().Name}]: {exception.Message}" : $"an unhandled exception occured during shutdown; invalid exception object provided");
            };

            // send the terminate command prior to shutting down
            PipeClientManager.Instance.SendCommand(new TerminateCommand
            {
                Intent = TerminateIntent.Signage,
                Source = source
            });

            // Any open child windows are closed before the main form, and each is skipped when
            // null.
            _statisticsGraph?.Close();
            _devToolsHost?.Close();
            _pinPad?.Close();
            Close();
        }

        private void Main_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Only a user-initiated close is blocked while AllowClose is false. Closes for other
            // reasons, such as a Windows shutdown, always proceed to cleanup.
            if (e.CloseReason == CloseReason.UserClosing && !AllowClose)
            {
                e.Cancel = true; // prevent the user from closing the window through normal means
            }
            else
            {
                // SystemEvents is static and keeps a reference to this handler, so the handler is
                // removed before disposal.
                SystemEvents.DisplaySettingsChanged -= this.SystemEvents_DisplaySettingsChanged;
                // The top-most target is cleared before Stop() so the manager no longer holds a
                // form that is closing. Wait() blocks until it has stopped.
                TopMostManager.Instance.TargetForm = null;
                TopMostManager.Instance.Stop().Wait();
                _browser?.Dispose();
            }
        }

        private void Main_Load(object sender, EventArgs e)
        {
            if (_isPowerOnSelfTest)
            {
                // do nothing
                return;
            }

            // In self-test mode no display handler or hotkeys are registered, so none of the
            // PIN-protected actions are reachable.
            SystemEvents.DisplaySettingsChanged += this.SystemEvents_DisplaySettingsChanged;

            HotKeyManager.Instance.RegisterHotKey(Keys.Q, KeyModifiers.Control | KeyModifiers.Alt);
            HotKeyManager.Instance.RegisterHotKey(Keys.C, KeyModifiers.Alt);
            HotKeyManager.Instance.RegisterHotKey(Keys.D, KeyModifiers.Control | KeyModifiers.Alt);

            // This parks the cursor at the bottom-right corner of the primary screen. On a
            // 1920x1080 screen it is set to (1920, 1080), which Windows keeps at the screen edge.
            Cursor.Position = new Point(Screen.PrimaryScreen.Bounds.Width, Screen.PrimaryScreen.Bounds.Height);
        }

        private void RemaximizeMainWindow()
        {
            this.Invoke(new Action(() =>
            {
                // The window is switched to Normal and sized explicitly to the primary screen
                // bounds instead of relying on Maximized, which may keep the old size after a
                // display change.
                this.WindowState = FormWindowState.Normal;
                this.Location = new Point(0, 0);
                this.Size = new Size(Screen.PrimaryScreen.Bounds.Width, Screen.PrimaryScreen.Bounds.Height);
                this.Invalidate();

                _browser.Size = this.Size;
                _browser.Invalidate();
                _browser.Refresh();
            }));
        }

        private void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
            _logger.LogInformation($"system display settings changed");

            this.Invoke(new Action(() =>
            {
                this.RemaximizeMainWindow();
                // A second re-maximize runs 3000 ms later to catch display changes that settle
                // after the first pass.
                Task.Factory.StartNew(() =>
                {
                    System.Threading.Thread.Sleep(3000);
                    this.Invoke(new Action(() =>
                    {
                        this.RemaximizeMainWindow();
                    }));
                });
            }));
        }

        public void ReloadStartingUrl()
        {
            this.Invoke(new Action(() =>
            {
                _browser.Load(_url);
            }));
        }

        private void SetTargetTopMostFormInternal()
        {
            // Priority is PIN pad, then dev tools, then statistics graph, then the kiosk itself.
            // Whichever window is open and highest in this order is the one kept on top.
            TopMostManager.Instance.TargetForm =
                (Form)_pinPad ??
                (Form)_devToolsHost ??
                (Form)_statisticsGraph ??
                (Form)this;
        }

        private void PressF15KeyTimer_Tick(object sender, EventArgs e)
        {
            // A simulated F15 press every 55000 ms (55 s) counts as user input and keeps the
            // display awake.
            WindowsInput.Simulate
                .Events()
                .Click(WindowsInput.Events.KeyCode.F15)
                .Invoke();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new Container();
            this.label1 = new Label();
            this.pressF15KeyTimer = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.label1.AutoSize = true;
            this.label1.ForeColor = SystemColors.ControlDark;
            this.label1.Location = new Point(777, 428);
            this.label1.Margin = new Padding(0);
            this.label1.Name = "label1";
            this.label1.Size = new Size(14, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "σ";
            this.label1.TextAlign = ContentAlignment.TopCenter;
            // 
            // pressF15KeyTimer
            // 
            this.pressF15KeyTimer.Interval = 55000;
            this.pressF15KeyTimer.Tick += this.PressF15KeyTimer_Tick;
            // 
            // Main
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.White;
            this.ClientSize = new Size(800, 450);
            this.ControlBox = false;
            this.Controls.Add(this.label1);
            this.FormBorderStyle = FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Main";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SizeGripStyle = SizeGripStyle.Hide;
            this.Text = "IXRIVIA Digital Signage";
            this.FormClosing += this.Main_FormClosing;
            this.Load += this.Main_Load;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
