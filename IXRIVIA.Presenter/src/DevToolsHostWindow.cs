using CefSharp;
using IXRIVIA.Helpers;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace IXRIVIA
{
    partial class DevToolsHostWindow
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        private Panel devToolsControl;
        private readonly IWebBrowser _browser;

        public DevToolsHostWindow(IWebBrowser browser)
        {
            _browser = browser;
            InitializeComponent();

            // we need to determine where we want to show the dev tools control
            // we should show it within the same monitor as the main application
            Screen currentScreen = Screen.FromControl(this);

            // take 80% of the width and height of the screen, and that will be the size of our form
            int width = (int)Math.Round(currentScreen.Bounds.Width * 0.8);
            int height = (int)Math.Round(currentScreen.Bounds.Height * 0.8);

            this.Width = width;
            this.Height = height;

            // determine position based on width/height
            int left = (int)Math.Round((currentScreen.Bounds.Width - width) / 2.0);
            int top = (int)Math.Round((currentScreen.Bounds.Height - height) / 2.0);

            this.Left = left;
            this.Top = top;
            Cursor.Position = new Point(currentScreen.Bounds.Width / 2, currentScreen.Bounds.Height / 2);
        }

        private void DevToolsHostWindow_Load(object sender, EventArgs e)
        {
            if (!devToolsControl.IsHandleCreated)
            {
                devToolsControl.CreateControl();
            }

            Rectangle clientRect = devToolsControl.ClientRectangle;

            var info = new WindowInfo();
            info.SetAsChild(devToolsControl.Handle, clientRect.Left, clientRect.Top, clientRect.Right, clientRect.Bottom);
            _browser.GetBrowserHost().ShowDevTools(info);
        }

        private void DevToolsHostWindow_Resize(object sender, EventArgs e)
        {
            devToolsControl.Refresh();
        }
    }
}
