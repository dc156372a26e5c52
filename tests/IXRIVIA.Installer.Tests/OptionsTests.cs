/*
 * Tests how OptionsManager settles installer options from command-line arguments, from a config
 * file in the working directory and from the options window, and when it refuses to settle. It
 * also tests the helpers for quoted splitting, passwords and redaction. Each test builds a new
 * OptionsManager through Settle and reads the result of SettleOptions together with the resulting
 * Options.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using IXRIVIA.Installer.CLI;
using IXRIVIA.Installer.Helpers;
using Xunit;

// Tests change the working directory (where the config file is looked up) and share the machine's
// registry and NamedValueCache: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class OptionsTests
{
    /// <summary>
    /// The bool from SettleOptions comes back through settled, and the manager is returned so tests
    /// can read its Options.
    /// </summary>
    private static OptionsManager Settle(string[] args, out bool settled)
    {
        var manager = new OptionsManager(args);
        settled = manager.SettleOptions();
        return manager;
    }

    [Fact]
    public void UseDefaults_FillsTheDefaultAccountsAndAutoLogon()
    {
        // --use-defaults is expected to fill a signage account, an admin account and auto-logon
        // for the signage account, and to set AutoRun.
        var options = Settle(new[] { "--use-defaults", "--no-restart" }, out var settled).Options;

        Assert.True(settled);
        Assert.True(options.AutoRun && options.NoRestart);
        Assert.Equal("DigitalSignage", options.CreateUser);
        Assert.True(options.CreateUserUseDefaultPassword);
        Assert.Equal("IXRIVIA", options.CreateAdminUser);
        Assert.Equal("DigitalSignage", options.AutoLoginUser);
        Assert.True(options.AutoLoginUseDefaultPassword);
        Assert.Equal(new[] { "DigitalSignage" }, options.DedicatedUsers);
        Assert.Equal(new[] { "DigitalSignage" }, options.SignageUsers);
    }

    [Fact]
    public void QuietSwitch_RunsWithoutUiAndQuits_DefaultsOnlyWithoutModifiers()
    {
        // /q alone, even with /norestart, is expected to apply the defaults. Combined with another
        // option such as --signage-users, it only turns off the UI and leaves CreateUser unset.
        var plain = Settle(new[] { "/q", "/norestart" }, out var settled).Options;
        Assert.True(settled);
        Assert.True(plain.NoUI && plain.QuitAfterInstall && plain.NoRestart);
        Assert.Equal("DigitalSignage", plain.CreateUser);

        var withOptions = Settle(new[] { "/quiet", "--signage-users", "kiosk" }, out settled).Options;
        Assert.True(settled);
        Assert.True(withOptions.NoUI);
        Assert.Null(withOptions.CreateUser);
        Assert.Contains("kiosk", withOptions.SignageUsers);
    }

    [Fact]
    public void ConfigFile_InTheWorkingDirectory_WinsOverTheCommandLine()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        var cwd = Directory.GetCurrentDirectory();
        try
        {
            Directory.SetCurrentDirectory(dir);
            // The config gives DedicatedUsers, SetUUID and NoUI, while the command line passes
            // --signage-users and /norestart.
            File.WriteAllText("IXRIVIA.Installer.config.json", "{ \"DedicatedUsers\": [\"kiosk\"], \"SetUUID\": \"uuid-1\", \"NoUI\": true }");
            var options = Settle(new[] { "--signage-users", "other", "/norestart" }, out var settled).Options;
            Assert.True(settled);
            Assert.True(options.AutoRun && options.NoUI && options.NoRestart);
            // SignageUsers from the command line is expected to be null, while /norestart still
            // applies and AutoRun is set.
            Assert.Null(options.SignageUsers);
            Assert.Equal(new[] { "kiosk" }, options.DedicatedUsers);
            Assert.Equal("uuid-1", options.SetUUID);

            // A config holding only null must stop settling.
            File.WriteAllText("IXRIVIA.Installer.config.json", "null");
            Settle(Array.Empty<string>(), out settled);
            Assert.False(settled);
        }
        finally
        {
            // The working directory is restored first, so the temporary folder can be deleted.
            Directory.SetCurrentDirectory(cwd);
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void NoOptions_ShowTheOptionsWindow_WhoseChoicesBecomeTheOptions_AndCancelStops()
    {
        // With no arguments the options window opens. Pressing its quit button leaves nothing
        // settled, while its install button settles with the window's preset choices.
        Settle(Array.Empty<string>(), out var settled, "QuitButton");
        Assert.False(settled);

        var options = Settle(Array.Empty<string>(), out settled, "InstallButton");
        Assert.True(settled);
        Assert.False(options.NoTeamviewer || options.SkipVcredist);
        Assert.Equal("DigitalSignage", options.CreateUser);
        // The window's admin name is expected to be Ixrivia, spelled differently from the
        // --use-defaults value.
        Assert.Equal("Ixrivia", options.CreateAdminUser);
        Assert.Equal(new[] { "DigitalSignage" }, options.DedicatedUsers.ToArray());
        Assert.Equal(new[] { "DigitalSignage" }, options.SignageUsers.ToArray());
    }

    /// <summary>Settles with the options window up, pressing the named button once it shows.</summary>
    private static Options Settle(string[] args, out bool settled, string button)
    {
        // Runs on each Application.Idle: it waits for a visible OptionsForm and unsubscribes so it
        // clicks only once. It then reads the private Button field named by button and clicks it.
        void Press(object sender, EventArgs e)
        {
            var form = Application.OpenForms.OfType<OptionsForm>().FirstOrDefault(f => f.Visible);
            if (form == null) return;
            Application.Idle -= Press;
            ((Button)typeof(OptionsForm).GetField(button, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).PerformClick();
        }
        // Subscribed before settling, so the handler is already in place when the window's message
        // loop first goes idle.
        Application.Idle += Press;
        try
        {
            return Settle(args, out settled).Options;
        }
        finally
        {
            // Unsubscribes in every case, including when no window ever showed.
            Application.Idle -= Press;
        }
    }

    [Theory]
    [InlineData("", "--signage-users or --dedicated-users")]
    [InlineData("--dedicated-users k --no-auto-launch", "cannot be used with --no-auto-launch")]
    [InlineData("--signage-users k --create-user u", "when using --create-user")]
    [InlineData("--signage-users k --create-admin-user a", "when using --create-admin-user")]
    [InlineData("--signage-users k --auto-login-user u", "when using --auto-login-user")]
    public void OptionErrors_RejectTheSettledOptions(string args, string error)
    {
        // Arguments are split on single spaces and --no-ui is added to every case, so even the
        // empty case passes an argument and avoids the no-arguments path that opens the window.
        var options = Settle(args.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Concat(new[] { "--no-ui" }).ToArray(), out var settled).Options;

        Assert.False(settled);
        // At least one message from GetOptionErrors must contain the expected fragment.
        Assert.Contains(options.GetOptionErrors(), message => message.Contains(error));
    }

    [Fact]
    public void SplitQuoted_EndsAQuoteAtItsOwnKind()
    {
        // Quotes stay in the tokens, and a quote ends only at a mark of its own kind. So the
        // apostrophe in note:it's and the double quote inside 'a "b' split nothing.
        Assert.Equal(new[] { "--set-named-value", "\"note:it's\"", "/q", "'a \"b'", "c" }, "--set-named-value \"note:it's\" /q 'a \"b' c".SplitQuoted());
    }

    [Fact]
    public void UnknownOptionsAlone_OrHelp_DoNotSettle()
    {
        // An unknown option alone, or --help, does not settle.
        Settle(new[] { "--no-such-option" }, out var settled);
        Assert.False(settled);
        Settle(new[] { "--help" }, out settled);
        Assert.False(settled);
    }

    [Fact]
    public void CreateUser_PasswordChoices()
    {
        // the given password wins over the other choices; defaults then leave the default flag unset
        var given = Settle(new[] { "--use-defaults", "--create-user-password", "s3cret", "--create-user-use-secure-password" }, out _).Options;
        // A given password clears the default-password flag that --use-defaults would set, and
        // Choose returns the given password over the secure one.
        Assert.False(given.CreateUserUseDefaultPassword);
        Assert.Equal("s3cret", Passwords.Choose(given.CreateUser, given.CreateUserPassword, given.CreateUserUseSecurePassword, given.CreateUserUseDefaultPassword));
        // auto-logon takes the created user's password handling
        Assert.Equal("s3cret", given.AutoLoginPassword);

        // the secure password comes from the serial number and the account, the same every time
        var secure = Settle(new[] { "--use-defaults", "--create-user-use-secure-password" }, out _).Options;
        Assert.False(secure.CreateUserUseDefaultPassword);
        // Auto-logon inherits the secure-password choice; since both accounts are the same user,
        // the two generated passwords match.
        Assert.True(secure.AutoLoginUseSecurePassword);
        var password = Passwords.Choose(secure.CreateUser, null, true, false);
        Assert.Equal(password, Passwords.Choose(secure.AutoLoginUser, null, secure.AutoLoginUseSecurePassword, false));
        // The secure password is Ix- followed by 16 letters or digits and then !, and it changes
        // with either the serial number or the account.
        Assert.Matches("^Ix-[A-Za-z0-9]{16}!$", password);
        Assert.NotEqual(Passwords.GenerateSecurePassword("serial-1", "a"), Passwords.GenerateSecurePassword("serial-2", "a"));
        Assert.NotEqual(Passwords.GenerateSecurePassword("serial-1", "a"), Passwords.GenerateSecurePassword("serial-1", "b"));

        // With only the default flag set, Choose gives DefaultPassword; with no choice at all it
        // gives null.
        Assert.Equal(Passwords.DefaultPassword, Passwords.Choose("u", null, false, true));
        Assert.Null(Passwords.Choose("u", null, false, false));
    }

    [Fact]
    public void AsRedacted_HidesGivenSecretsOnly()
    {
        var options = new Options { CreateUserPassword = "p1", AutoLoginDomain = "corp", CreateUser = "u", CreateAdminUserPassword = null };
        var redacted = options.AsRedacted();

        // Given secrets, the domain included, become the placeholder; a null secret stays null,
        // and ordinary values pass through unchanged.
        Assert.Equal("<--SNIP-->", redacted["CreateUserPassword"]);
        Assert.Equal("<--SNIP-->", redacted["AutoLoginDomain"]);
        Assert.Null(redacted["CreateAdminUserPassword"]);
        Assert.Equal("u", redacted["CreateUser"]);
        Assert.DoesNotContain(redacted.Values, value => "p1".Equals(value) || "corp".Equals(value));
    }
}
