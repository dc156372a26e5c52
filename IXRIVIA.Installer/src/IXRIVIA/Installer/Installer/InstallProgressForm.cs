/*
 * A borderless, topmost window shows overall install progress and the current step text.
 * Background threads update it through Invoke-wrapped public methods. SetProgress sets the real
 * value and can start a fake advance, which a 250 ms timer then creeps toward a target percent.
 * The window can only close after Terminate, and WaitForReady completes once it has been shown.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using IXRIVIA.Branding;
using IXRIVIA.Installer.Helpers;

namespace IXRIVIA.Installer.Installer;

public class InstallProgressForm : Form
{
  /// <summary>
  /// Set in the Shown handler, so WaitForReady's task does not complete before the window is
  /// visible.
  /// </summary>
  private readonly System.Threading.ManualResetEvent _formReady = new(false);
  private volatile bool _allowClose;
  /// <summary>
  /// The four nullable fake-progress fields are set together in SetProgress and cleared together in
  /// ClearFaking, and a null _fakeUntil means no faking is active.
  /// </summary>
  private DateTime?     _fakeUntil;
  private int?          _fakeTargetPercent;
  private double?       _fakeTickStepIncrease;
  private double?       _progressValueAsDouble;
  private IContainer    components;
  private Panel         panel1;
  private ProgressBar   InstallProgressBar;

  private Label              StepLabel;
  private Panel              TopPanel;
  private Label              TitleLabel;
  private System.Windows.Forms.Timer progressBarFakerTimer;

  public InstallProgressForm()
  {
    InitializeComponent();
    ApplyBranding();

    // Centres the window on the primary screen because StartPosition is Manual.
    var activeScreen = Screen.PrimaryScreen;
    Left = activeScreen.Bounds.Left + activeScreen.Bounds.Width  / 2 - Width  / 2;
    Top  = activeScreen.Bounds.Top  + activeScreen.Bounds.Height / 2 - Height / 2;
    progressBarFakerTimer.Start();
  }

  /// <summary>
  /// Must run on the UI thread through Invoke, and progress must stay within the bar's 0 to 100
  /// range or setting Value throws.
  /// </summary>
  public void SetProgress(int progress, int percentToFake, int fakeOverSeconds)
  {
    Invoke(new Action(() =>
    {
      InstallProgressBar.Style = ProgressBarStyle.Continuous;
      InstallProgressBar.Value = progress;
      if (percentToFake > 0 && fakeOverSeconds > 0)
      {
        _fakeUntil            = DateTime.Now.AddSeconds(fakeOverSeconds);
        _fakeTargetPercent    = progress + percentToFake;
        // The timer ticks four times a second. For example, progress 20 with 10 percent faked over
        // 5 seconds gives a target of 30 and a step of 0.5 per tick, which takes 20 ticks.
        _fakeTickStepIncrease = percentToFake / (fakeOverSeconds * 4.0);
        _progressValueAsDouble= progress;
      }
      else
        ClearFaking();

      return;
    }));
    return;
  }

  private void ClearFaking()
  {
    _fakeUntil            = null;
    _fakeTargetPercent    = null;
    _fakeTickStepIncrease = null;
    _progressValueAsDouble= null;
  }

  public void SetStepDescription(string description)
  {
    Invoke(new Action(() =>
    {
      StepLabel.Text = description;
      return;
    }));
    return;
  }

  public void Terminate()
  {
    Invoke(new Action(() =>
    {
      progressBarFakerTimer.Stop();
      _allowClose = true;
      Close();
      return;
    }));
    return;
  }

  public Task WaitForReady() => _formReady.WaitOneAsync();

  private void InstallProgressForm_FormClosing(
    object                     sender,
    FormClosingEventArgs       e)
  {
    // Cancels any close not started by Terminate, such as Alt+F4.
    if (!_allowClose)
      e.Cancel = true;
  }

  private void InstallProgressForm_Shown(object sender, EventArgs e)
  {
    // Hides the window of the parent process before signalling readiness.
    BootstrapHelper.TryHideBootstrapSplashScreen();
    _formReady.Set();
  }

  private void ApplyBranding()
  {
    var title   = BrandingManager.Instance.GetTitle();
    TitleLabel.Text = $"{title} DIGITAL SIGNAGE SETUP";
  }

  private void progressBarFakerTimer_Tick(
    object                  sender,
    EventArgs               e)
  {
    // Don't attempt to fake anything if we're supposed to be closing the window
    if (_allowClose)
      return;

    // No fake values... abort!
    if (!_fakeUntil.HasValue)
      return;

    var currentValue = InstallProgressBar.Value;
    // Faking stops at the deadline or once the bar reaches the target. If a real SetProgress has
    // already pushed past the target, no further fake increments are applied.
    if (DateTime.Now >= _fakeUntil ||
        currentValue >= _fakeTargetPercent ||
        _progressValueAsDouble == null ||
        _fakeTickStepIncrease  == null)
    {
      ClearFaking();
      return;
    }

    // Now, we should increment our persistent _progressValueAsDouble value.
    _progressValueAsDouble += _fakeTickStepIncrease;
    // The fractional value accumulates separately, so steps below 1 still advance the bar every
    // few ticks, and the bar never moves backwards.
    if ((int)_progressValueAsDouble.Value > currentValue)
      // And now, if we need to do so, set the InstallProgressBar.Value value to an integer value
      InstallProgressBar.Value = (int)_progressValueAsDouble.Value;
  }

  /// <summary>
  ///   Clean up any resources being used.
  /// </summary>
  protected override void Dispose(bool disposing)
  {
    // Disposes the components container, which owns the timer.
    if (disposing && components != null)
      components.Dispose();
    base.Dispose(disposing);
  }

  #region Windows Form Designer generated code

  /// <summary>
  ///   Required method for Designer support - do not modify
  ///   the contents of this method with the code editor.
  /// </summary>
  private void InitializeComponent()
  {
    components              = new System.ComponentModel.Container();
    TopPanel                = new Panel();
    TitleLabel              = new Label();
    InstallProgressBar      = new ProgressBar();
    StepLabel               = new Label();
    progressBarFakerTimer   = new System.Windows.Forms.Timer(components);
    panel1                  = new Panel();
    TopPanel.SuspendLayout();
    panel1.SuspendLayout();
    SuspendLayout();
    //
    // TopPanel
    //
    TopPanel.BackColor = Color.FromArgb(1, 103, 167);
    TopPanel.Controls.Add(TitleLabel);
    TopPanel.Location = new Point(11, 11);
    TopPanel.Name     = "TopPanel";
    TopPanel.Size     = new Size(596, 75);
    TopPanel.TabIndex = 1;
    //
    // TitleLabel
    //
    TitleLabel.AutoSize  = true;
    TitleLabel.BackColor = Color.FromArgb(1, 103, 167);
    TitleLabel.Font      = new Font("Microsoft Sans Serif", 25F, FontStyle.Regular, GraphicsUnit.Point, 0);
    TitleLabel.ForeColor = SystemColors.Control;
    TitleLabel.Location  = new Point(15, 18);
    TitleLabel.Name      = "TitleLabel";
    TitleLabel.Size      = new Size(570, 39);
    TitleLabel.TabIndex  = 0;
    TitleLabel.Text      = "IXRIVIA DIGITAL SIGNAGE SETUP";
    //
    // InstallProgressBar
    //
    InstallProgressBar.Location = new Point(11, 100);
    InstallProgressBar.Margin   = new Padding(11, 11, 11, 9);
    InstallProgressBar.Name     = "InstallProgressBar";
    InstallProgressBar.Size     = new Size(596, 23);
    InstallProgressBar.Step     = 1;
    InstallProgressBar.Style    = ProgressBarStyle.Marquee;
    InstallProgressBar.TabIndex = 2;
    //
    // StepLabel
    //
    StepLabel.AutoSize  = true;
    StepLabel.Location  = new Point(11, 138);
    StepLabel.Margin    = new Padding(3, 6, 3, 0);
    StepLabel.Name      = "StepLabel";
    StepLabel.Size      = new Size(146, 13);
    StepLabel.TabIndex  = 3;
    StepLabel.Text      = "[ 0 / 0 ]: beginning installation";
    //
    // progressBarFakerTimer
    //
    progressBarFakerTimer.Interval =  250;
    progressBarFakerTimer.Tick     += progressBarFakerTimer_Tick;
    //
    // panel1
    //
    panel1.BackColor  = Color.White;
    panel1.Controls.Add(TopPanel);
    panel1.Controls.Add(StepLabel);
    panel1.Controls.Add(InstallProgressBar);
    panel1.Location   = new Point(1, 1);
    panel1.Name       = "panel1";
    panel1.Padding    = new Padding(5);
    panel1.Size       = new Size(618, 171);
    panel1.TabIndex   = 4;
    //
    // InstallProgressForm
    //
    AutoScaleDimensions = new SizeF(6F, 13F);
    AutoScaleMode       = AutoScaleMode.Font;
    BackColor           = Color.Black;
    ClientSize          = new Size(620, 173);
    ControlBox          = false;
    Controls.Add(panel1);
    FormBorderStyle     = FormBorderStyle.None;
    MaximizeBox         = false;
    MinimizeBox         = false;
    Name                = "InstallProgressForm";
    ShowIcon            = false;
    ShowInTaskbar       = false;
    SizeGripStyle       = SizeGripStyle.Hide;
    StartPosition       = FormStartPosition.Manual;
    TopMost             = true;
    FormClosing         += InstallProgressForm_FormClosing;
    Shown               += InstallProgressForm_Shown;
    TopPanel.ResumeLayout(false);
    TopPanel.PerformLayout();
    panel1.ResumeLayout(false);
    panel1.PerformLayout();
    ResumeLayout(false);
  }

  #endregion
}
