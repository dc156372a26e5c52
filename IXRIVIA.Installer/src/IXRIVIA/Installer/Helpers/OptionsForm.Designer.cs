namespace IXRIVIA.Installer.Helpers
{
    partial class OptionsForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(OptionsForm));
            TopPanel = new System.Windows.Forms.Panel();
            TitleLabel = new System.Windows.Forms.Label();
            WelcomeLabel = new System.Windows.Forms.Label();
            InstructionsLabel = new System.Windows.Forms.Label();
            TopDivider = new System.Windows.Forms.Label();
            label1 = new System.Windows.Forms.Label();
            InstallButton = new System.Windows.Forms.Button();
            tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            OptionTeamviewer = new System.Windows.Forms.CheckBox();
            OptionVcRedist = new System.Windows.Forms.CheckBox();
            panel1 = new System.Windows.Forms.Panel();
            SubOptionNone = new System.Windows.Forms.RadioButton();
            UserLaunchBox = new System.Windows.Forms.TextBox();
            SubOptionAll = new System.Windows.Forms.RadioButton();
            SubOptionSingle = new System.Windows.Forms.RadioButton();
            UserOptionsLabel = new System.Windows.Forms.Label();
            QuitButton = new System.Windows.Forms.Button();
            VersionLabel = new System.Windows.Forms.Label();
            WrapperPanel = new System.Windows.Forms.Panel();
            TopPanel.SuspendLayout();
            tableLayoutPanel1.SuspendLayout();
            panel1.SuspendLayout();
            WrapperPanel.SuspendLayout();
            SuspendLayout();
            // 
            // TopPanel
            // 
            TopPanel.BackColor = System.Drawing.Color.FromArgb(1, 103, 167);
            TopPanel.Controls.Add(TitleLabel);
            TopPanel.Location = new System.Drawing.Point(13, 13);
            TopPanel.Name = "TopPanel";
            TopPanel.Size = new System.Drawing.Size(975, 75);
            TopPanel.TabIndex = 0;
            // 
            // TitleLabel
            // 
            TitleLabel.AutoSize = true;
            TitleLabel.BackColor = System.Drawing.Color.FromArgb(1, 103, 167);
            TitleLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            TitleLabel.ForeColor = System.Drawing.SystemColors.Control;
            TitleLabel.Location = new System.Drawing.Point(3, 17);
            TitleLabel.Name = "TitleLabel";
            TitleLabel.Size = new System.Drawing.Size(570, 39);
            TitleLabel.TabIndex = 0;
            TitleLabel.Text = "IXRIVIA DIGITAL SIGNAGE SETUP";
            // 
            // WelcomeLabel
            // 
            WelcomeLabel.AutoSize = true;
            WelcomeLabel.BackColor = System.Drawing.SystemColors.ControlLightLight;
            WelcomeLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 20F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            WelcomeLabel.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            WelcomeLabel.Location = new System.Drawing.Point(17, 109);
            WelcomeLabel.Name = "WelcomeLabel";
            WelcomeLabel.Size = new System.Drawing.Size(497, 31);
            WelcomeLabel.TabIndex = 1;
            WelcomeLabel.Text = "Welcome to the IXRIVIA software setup.";
            // 
            // InstructionsLabel
            // 
            InstructionsLabel.AutoSize = true;
            InstructionsLabel.BackColor = System.Drawing.SystemColors.ControlLightLight;
            InstructionsLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            InstructionsLabel.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            InstructionsLabel.Location = new System.Drawing.Point(19, 149);
            InstructionsLabel.MaximumSize = new System.Drawing.Size(925, 0);
            InstructionsLabel.Name = "InstructionsLabel";
            InstructionsLabel.Size = new System.Drawing.Size(915, 48);
            InstructionsLabel.TabIndex = 2;
            InstructionsLabel.Text = resources.GetString("InstructionsLabel.Text");
            // 
            // TopDivider
            // 
            TopDivider.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            TopDivider.Location = new System.Drawing.Point(25, 220);
            TopDivider.Name = "TopDivider";
            TopDivider.Size = new System.Drawing.Size(950, 2);
            TopDivider.TabIndex = 3;
            // 
            // label1
            // 
            label1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            label1.Location = new System.Drawing.Point(23, 447);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(950, 2);
            label1.TabIndex = 5;
            // 
            // InstallButton
            // 
            InstallButton.BackColor = System.Drawing.Color.FromArgb(1, 103, 167);
            InstallButton.FlatAppearance.BorderSize = 0;
            InstallButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            InstallButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            InstallButton.ForeColor = System.Drawing.SystemColors.Control;
            InstallButton.Location = new System.Drawing.Point(860, 454);
            InstallButton.Name = "InstallButton";
            InstallButton.Size = new System.Drawing.Size(125, 50);
            InstallButton.TabIndex = 6;
            InstallButton.Text = "INSTALL";
            InstallButton.UseVisualStyleBackColor = false;
            InstallButton.Click += InstallButton_Click;
            // 
            // tableLayoutPanel1
            // 
            tableLayoutPanel1.ColumnCount = 1;
            tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tableLayoutPanel1.Controls.Add(OptionTeamviewer, 0, 0);
            tableLayoutPanel1.Controls.Add(OptionVcRedist, 0, 3);
            tableLayoutPanel1.Controls.Add(panel1, 0, 2);
            tableLayoutPanel1.Controls.Add(UserOptionsLabel, 0, 1);
            tableLayoutPanel1.Location = new System.Drawing.Point(69, 232);
            tableLayoutPanel1.Margin = new System.Windows.Forms.Padding(2);
            tableLayoutPanel1.Name = "tableLayoutPanel1";
            tableLayoutPanel1.RowCount = 4;
            tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tableLayoutPanel1.Size = new System.Drawing.Size(883, 202);
            tableLayoutPanel1.TabIndex = 7;
            // 
            // OptionTeamviewer
            // 
            OptionTeamviewer.AutoSize = true;
            OptionTeamviewer.Checked = true;
            OptionTeamviewer.CheckState = System.Windows.Forms.CheckState.Checked;
            OptionTeamviewer.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            OptionTeamviewer.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F);
            OptionTeamviewer.Location = new System.Drawing.Point(2, 2);
            OptionTeamviewer.Margin = new System.Windows.Forms.Padding(2);
            OptionTeamviewer.Name = "OptionTeamviewer";
            OptionTeamviewer.Size = new System.Drawing.Size(130, 28);
            OptionTeamviewer.TabIndex = 0;
            OptionTeamviewer.Text = "Teamviewer";
            OptionTeamviewer.UseVisualStyleBackColor = true;
            // 
            // OptionVcRedist
            // 
            OptionVcRedist.AutoSize = true;
            OptionVcRedist.Checked = true;
            OptionVcRedist.CheckState = System.Windows.Forms.CheckState.Checked;
            OptionVcRedist.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            OptionVcRedist.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F);
            OptionVcRedist.Location = new System.Drawing.Point(2, 166);
            OptionVcRedist.Margin = new System.Windows.Forms.Padding(2);
            OptionVcRedist.Name = "OptionVcRedist";
            OptionVcRedist.Size = new System.Drawing.Size(271, 28);
            OptionVcRedist.TabIndex = 3;
            OptionVcRedist.Text = "Install Required C++ Libraries";
            OptionVcRedist.UseVisualStyleBackColor = true;
            // 
            // panel1
            // 
            panel1.Controls.Add(SubOptionNone);
            panel1.Controls.Add(UserLaunchBox);
            panel1.Controls.Add(SubOptionAll);
            panel1.Controls.Add(SubOptionSingle);
            panel1.Location = new System.Drawing.Point(3, 69);
            panel1.Name = "panel1";
            panel1.Size = new System.Drawing.Size(637, 92);
            panel1.TabIndex = 4;
            // 
            // SubOptionNone
            // 
            SubOptionNone.AutoSize = true;
            SubOptionNone.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            SubOptionNone.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            SubOptionNone.Location = new System.Drawing.Point(30, 58);
            SubOptionNone.Margin = new System.Windows.Forms.Padding(2);
            SubOptionNone.Name = "SubOptionNone";
            SubOptionNone.Size = new System.Drawing.Size(332, 24);
            SubOptionNone.TabIndex = 9;
            SubOptionNone.Text = "Do not automatically launch Digital Signage";
            SubOptionNone.UseVisualStyleBackColor = true;
            // 
            // UserLaunchBox
            // 
            UserLaunchBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            UserLaunchBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            UserLaunchBox.Location = new System.Drawing.Point(436, 30);
            UserLaunchBox.Margin = new System.Windows.Forms.Padding(2);
            UserLaunchBox.Name = "UserLaunchBox";
            UserLaunchBox.Size = new System.Drawing.Size(161, 26);
            UserLaunchBox.TabIndex = 2;
            UserLaunchBox.Text = "DigitalSignage";
            UserLaunchBox.WordWrap = false;
            // 
            // SubOptionAll
            // 
            SubOptionAll.AutoSize = true;
            SubOptionAll.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            SubOptionAll.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            SubOptionAll.Location = new System.Drawing.Point(30, 2);
            SubOptionAll.Margin = new System.Windows.Forms.Padding(2);
            SubOptionAll.Name = "SubOptionAll";
            SubOptionAll.Size = new System.Drawing.Size(280, 24);
            SubOptionAll.TabIndex = 0;
            SubOptionAll.Text = "Launch Digital Signage for All Users";
            SubOptionAll.UseVisualStyleBackColor = true;
            // 
            // SubOptionSingle
            // 
            SubOptionSingle.AutoSize = true;
            SubOptionSingle.Checked = true;
            SubOptionSingle.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            SubOptionSingle.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            SubOptionSingle.Location = new System.Drawing.Point(30, 30);
            SubOptionSingle.Margin = new System.Windows.Forms.Padding(2);
            SubOptionSingle.Name = "SubOptionSingle";
            SubOptionSingle.Size = new System.Drawing.Size(401, 24);
            SubOptionSingle.TabIndex = 1;
            SubOptionSingle.TabStop = true;
            SubOptionSingle.Text = "Launch Digital Signage for (New user will be created):";
            SubOptionSingle.UseVisualStyleBackColor = true;
            SubOptionSingle.CheckedChanged += SubOptionSingle_CheckedChanged;
            // 
            // UserOptionsLabel
            // 
            UserOptionsLabel.AutoSize = true;
            UserOptionsLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F);
            UserOptionsLabel.Location = new System.Drawing.Point(5, 37);
            UserOptionsLabel.Margin = new System.Windows.Forms.Padding(5);
            UserOptionsLabel.Name = "UserOptionsLabel";
            UserOptionsLabel.Size = new System.Drawing.Size(187, 24);
            UserOptionsLabel.TabIndex = 9;
            UserOptionsLabel.Text = "Launch User Options";
            // 
            // QuitButton
            // 
            QuitButton.BackColor = System.Drawing.SystemColors.ControlLightLight;
            QuitButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            QuitButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            QuitButton.ForeColor = System.Drawing.SystemColors.ControlText;
            QuitButton.Location = new System.Drawing.Point(715, 454);
            QuitButton.Name = "QuitButton";
            QuitButton.Size = new System.Drawing.Size(125, 50);
            QuitButton.TabIndex = 8;
            QuitButton.Text = "CANCEL";
            QuitButton.UseVisualStyleBackColor = false;
            QuitButton.Click += QuitButton_Click;
            // 
            // VersionLabel
            // 
            VersionLabel.AutoSize = true;
            VersionLabel.Location = new System.Drawing.Point(13, 490);
            VersionLabel.Name = "VersionLabel";
            VersionLabel.Size = new System.Drawing.Size(30, 13);
            VersionLabel.TabIndex = 9;
            VersionLabel.Text = "v {0}";
            // 
            // WrapperPanel
            // 
            WrapperPanel.BackColor = System.Drawing.Color.White;
            WrapperPanel.Controls.Add(VersionLabel);
            WrapperPanel.Controls.Add(QuitButton);
            WrapperPanel.Controls.Add(tableLayoutPanel1);
            WrapperPanel.Controls.Add(InstallButton);
            WrapperPanel.Controls.Add(label1);
            WrapperPanel.Controls.Add(TopDivider);
            WrapperPanel.Controls.Add(InstructionsLabel);
            WrapperPanel.Controls.Add(WelcomeLabel);
            WrapperPanel.Controls.Add(TopPanel);
            WrapperPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            WrapperPanel.Location = new System.Drawing.Point(1, 1);
            WrapperPanel.Name = "WrapperPanel";
            WrapperPanel.Size = new System.Drawing.Size(998, 513);
            WrapperPanel.TabIndex = 0;
            // 
            // OptionsForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            BackColor = System.Drawing.Color.DarkGray;
            ClientSize = new System.Drawing.Size(1000, 515);
            Controls.Add(WrapperPanel);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            Name = "OptionsForm";
            Padding = new System.Windows.Forms.Padding(1);
            ShowIcon = false;
            StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            Text = "IXRIVIA Installer";
            TopMost = true;
            Shown += OptionsForm_Shown;
            TopPanel.ResumeLayout(false);
            TopPanel.PerformLayout();
            tableLayoutPanel1.ResumeLayout(false);
            tableLayoutPanel1.PerformLayout();
            panel1.ResumeLayout(false);
            panel1.PerformLayout();
            WrapperPanel.ResumeLayout(false);
            WrapperPanel.PerformLayout();
            ResumeLayout(false);
        }

        #endregion
        private System.Windows.Forms.Panel TopPanel;
        private System.Windows.Forms.Label TitleLabel;
        private System.Windows.Forms.Label WelcomeLabel;
        private System.Windows.Forms.Label InstructionsLabel;
        private System.Windows.Forms.Label TopDivider;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button InstallButton;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.CheckBox OptionTeamviewer;
        private System.Windows.Forms.CheckBox OptionVcRedist;
        private System.Windows.Forms.Button QuitButton;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.TextBox UserLaunchBox;
        private System.Windows.Forms.RadioButton SubOptionAll;
        private System.Windows.Forms.RadioButton SubOptionSingle;
        private System.Windows.Forms.Label UserOptionsLabel;
        private System.Windows.Forms.RadioButton SubOptionNone;
        private System.Windows.Forms.Label VersionLabel;
        private System.Windows.Forms.Panel WrapperPanel;
    }
}
