/*
 * Builds and shows a borderless, always-on-top dialog where the user picks install choices, and
 * writes those choices into the Options object passed to the constructor. The constructor builds
 * the controls, replaces their text with brand text, centres the form on the primary screen, lets
 * the user drag it by its title area and fills in the version. INSTALL copies the control states
 * into Options through PrepareOptions and closes with the cancel flag cleared. Any other way of
 * closing leaves the flag set, and the caller reads it through IsCancelled once the form has
 * closed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using IXRIVIA.Installer.CLI;
using IXRIVIA.Installer.Helpers;
namespace IXRIVIA.Installer.Helpers
{
    public partial class OptionsForm : Form
    {
        /// <summary>
        /// Win32 message and hit-test code that together make Windows treat a mouse press as a
        /// press on the caption, which starts a window move even though the form has no border.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HT_CAPTION = 0x2;

        /// <summary>
        /// The caller's own instance, changed in place, so the caller sees the choices without any
        /// return value.
        /// </summary>
        private Options _options;

        [DllImportAttribute("user32.dll")]
        private static extern int SendMessage(IntPtr hWnd,
                         int Msg, int wParam, int lParam);
        [DllImportAttribute("user32.dll")]
        private static extern bool ReleaseCapture();

        public OptionsForm(Options options)
        {
            _options = options;

            InitializeComponent();
            // Runs after InitializeComponent because the designer assigns fixed text that this
            // call then overwrites.
            ApplyBranding();

            Screen screen = Screen.PrimaryScreen;
            // Centres on the primary screen: a 1000-pixel-wide form on a 1920-pixel screen at Left
            // 0 gets 0 + 960 - 500 = 460.
            Left = screen.Bounds.Left + screen.Bounds.Width / 2 - Width / 2;
            Top = screen.Bounds.Top + screen.Bounds.Height / 2 - Height / 2;

            // With no title bar, these two controls act as the drag handle.
            TopPanel.MouseDown += Drag_MouseDown;
            TitleLabel.MouseDown += Drag_MouseDown;
            // The designer text "v {0}" is a format pattern, so the version string replaces the
            // {0} placeholder.
            VersionLabel.Text = string.Format(VersionLabel.Text, Configuration.INSTALLER_VERSION);
            VersionLabel.Refresh();
        }

        /// <summary>
        /// Starts true so that closing the form any way other than INSTALL counts as a cancel.
        /// </summary>
        private bool _quit = true;

        private void Drag_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // Mouse capture is released first so that the faked caption press lets Windows run
                // its own move loop.
                ReleaseCapture();
                SendMessage(this.Handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
            }
        }

        private void SubOptionSingle_CheckedChanged(object sender, EventArgs e)
        {
            // The user name box can be edited only while the single-user choice is selected.
            UserLaunchBox.Enabled = SubOptionSingle.Checked;
        }

        private void InstallButton_Click(object sender, EventArgs e)
        {
            PrepareOptions();
            // Cleared only after the options are written, and before Close, so IsCancelled reports
            // false once Application.Run returns.
            _quit = false;
            Close();
        }

        private void PrepareOptions()
        {
            // The checkboxes say "install", while the options are skip flags, hence the negation.
            _options.NoTeamviewer = !OptionTeamviewer.Checked;
            _options.SkipVcredist = !OptionVcRedist.Checked;

            string targetSignageUser;
            // The single-user choice creates the named account, logs it in automatically, adds an
            // admin account and makes the name the only dedicated user. The text is used as typed.
            if (SubOptionSingle.Checked)
            {
                // create a single user for signage operation(s)
                targetSignageUser = UserLaunchBox.Text;

                _options.CreateUser = targetSignageUser;
                _options.CreateUserUseDefaultPassword = true;

                _options.AutoLoginUser = targetSignageUser;
                _options.AutoLoginUseDefaultPassword = true;

                _options.CreateAdminUser = "Ixrivia";
                _options.CreateAdminUserUseDefaultPassword = true;

                _options.DedicatedUsers = new List<string> { targetSignageUser };
            }
            else
            {
                // Only the "None" radio button sets NoAutoLaunch; "All" leaves it as it was and
                // still targets every user through "*".
                _options.NoAutoLaunch = SubOptionNone.Checked;

                // all users for signage operation(s)
                targetSignageUser = "*";
            }

            // Set in both branches: either the one typed name or "*".
            _options.SignageUsers = new List<string> { targetSignageUser };
        }

        private void QuitButton_Click(object sender, EventArgs e)
        {
            _quit = true;
            Close();
        }

        public bool IsCancelled()
        {
            return _quit;
        }

        private void OptionsForm_Shown(object sender, EventArgs e)
        {
            // Hides the startup splash once this form is actually visible.
            BootstrapHelper.TryHideBootstrapSplashScreen();
        }

        /// <summary>
        /// Apply brand-specific text for installer window/title/instructions.
        /// </summary>
        private void ApplyBranding()
        {
            // Replaces the designer's fixed brand words with the title from the branding
            // singleton.
            string brand = IXRIVIA.Branding.BrandingManager.Instance.GetTitle();
            TitleLabel.Text = brand + " DIGITAL SIGNAGE SETUP";
            WelcomeLabel.Text = "Welcome to the " + brand + " software setup.";
            Text = brand + " Installer";
            InstructionsLabel.Text = "Below are the programs that will be installed. " +
                "If there is anything that you don't want installed, please unselect it. " +
                "If you are unsure what some of these are, please hit Cancel and call " + brand + " support.";
        }
    }
}
