using CefSharp;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace IXRIVIA
{
    public partial class DevToolsHostWindow : Form
    {
        /// <summary>
        /// Disposes designer components only on explicit disposal, not from the finalizer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.devToolsControl = new System.Windows.Forms.Panel();
            this.SuspendLayout();
            // 
            // devToolsControl
            // 
            this.devToolsControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.devToolsControl.Location = new System.Drawing.Point(0, 0);
            this.devToolsControl.Name = "devToolsControl";
            this.devToolsControl.Size = new System.Drawing.Size(800, 450);
            this.devToolsControl.TabIndex = 0;
            // 
            // DevToolsHostWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Controls.Add(this.devToolsControl);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DevToolsHostWindow";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "IXRIVIA Digital Signage: Chromium DevTools";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.DevToolsHostWindow_Load);
            this.Resize += new System.EventHandler(this.DevToolsHostWindow_Resize);
            this.ResumeLayout(false);
        }
    }
}
