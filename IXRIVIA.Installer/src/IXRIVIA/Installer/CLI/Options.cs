/*
 * Holds every installer setting in one Options object. Its properties carry both CommandLineParser
 * switch names and Newtonsoft.Json names, so the same class serves argument parsing and JSON
 * serialization. OptionsActive tells whether any setting that changes the install was given.
 * GetOptionErrors checks rules that span several options and yields one message for each rule
 * broken. AsRedacted turns the object into a name-to-value dictionary for logging, with the values
 * of properties marked LogRedactedAttribute masked. All three methods only read the properties, so
 * they can be called in any order once the properties are set.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using CommandLine;

namespace IXRIVIA.Installer.CLI
{
    /// <summary>
    /// Marker with no data: AsRedacted looks for it on each property to decide whether to hide that
    /// property's value in its output.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    class LogRedactedAttribute : System.Attribute
    {
        public LogRedactedAttribute() { }
    }

    public class Options
    {
        /// <summary>
        /// Type of the marker attribute, passed to IsDefined in AsRedacted.
        /// </summary>
        private static readonly Type LogRedactedAttributeType = typeof(LogRedactedAttribute);

        /// <summary>
        /// Has no Option or JsonProperty attribute, so it is not a command-line switch, but as a
        /// public property it still appears in AsRedacted's output.
        /// </summary>
        public bool AutoRun { get; set; }

        [Option("verbose", HelpText = "installer outputs verbose details.")]
        public bool Verbose { get; set; }

        [JsonProperty("SignageUsers")]
        [Option("signage-users", HelpText = "one or more OS user accounts to automatically launch IXRIVIA Digital Signage under after login. An asterisk (*) can be used to signify all users.")]
        public IEnumerable<string> SignageUsers { get; set; }

        [JsonProperty("DedicatedUsers")]
        [Option("dedicated-users", HelpText = "one or more OS user accounts to configure as dedicated signage accounts. These accounts will have their shell replaced with IXRIVIA Digital Signage.")]
        public IEnumerable<string> DedicatedUsers { get; set; }

        [JsonProperty("NoAutoLaunch")]
        [Option("no-auto-launch", HelpText = "the installer will not configure IXRIVIA Digital Signage to automatically launch when a user logs in.")]
        public bool NoAutoLaunch { get; set; }

        [JsonProperty("NoRestart")]
        [Option("no-restart", HelpText = "do not automatically reboot the computer after a successful installation")]
        public bool NoRestart { get; set; }

        [JsonProperty("NoTeamviewer")]
        [Option("no-teamviewer", HelpText = "prevents installation of TeamViewer")]
        public bool NoTeamviewer { get; set; }

        [JsonProperty("SkipVcredist")]
        [Option("skip-vcredist", HelpText = "Visual C++ redistributable will not be automatically installed. This may prevent the signage from functioning properly")]
        public bool SkipVcredist { get; set; }

        [JsonProperty("QuitAfterInstall")]
        [Option("quit-after-install", HelpText = "the installer will exit after completion instead of automatically launching IXRIVIA Digital Signage")]
        public bool QuitAfterInstall { get; set; }

        [JsonProperty("CreateUser")]
        [Option("create-user", HelpText = "installer will create an unprivileged local OS user account with the provided name")]
        public string CreateUser { get; set; }

        /// <summary>
        /// Marked LogRedacted, like the other passwords and AutoLoginDomain, so AsRedacted shows a
        /// placeholder instead of the value.
        /// </summary>
        [JsonProperty("CreateUserPassword")]
        [Option("create-user-password", HelpText = "given password will be used when creating an unprivileged local OS user account")]
        [LogRedacted]
        public string CreateUserPassword { get; set; }

        [JsonProperty("CreateUserUseSecurePassword")]
        [Option("create-user-use-secure-password", HelpText = "installer will generate a secure password based on the system serial number when creating an unprivileged local OS user account")]
        public bool CreateUserUseSecurePassword { get; set; }

        [JsonProperty("CreateUserUseDefaultPassword")]
        [Option("create-user-use-default-password", HelpText = "installer will use a static default password when creating an unprivileged local OS user account")]
        public bool CreateUserUseDefaultPassword { get; set; }

        [JsonProperty("CreateAdminUser")]
        [Option("create-admin-user", HelpText = "a local OS user account with administrator access will be created with the provided name")]
        public string CreateAdminUser { get; set; }

        [JsonProperty("CreateAdminUserPassword")]
        [Option("create-admin-user-password", HelpText = "the provided password will be used when creating the local administator OS user account")]
        [LogRedacted]
        public string CreateAdminUserPassword { get; set; }

        [JsonProperty("CreateAdminUserUseSecurePassword")]
        [Option("create-admin-user-use-secure-password", HelpText = "installer will generate a secure password based on the system serial number when creating the local administator OS user account")]
        public bool CreateAdminUserUseSecurePassword { get; set; }

        [JsonProperty("CreateAdminUserUseDefaultPassword")]
        [Option("create-admin-user-use-default-password", HelpText = "installer will use a static default password when creating the local administrator OS user account")]
        public bool CreateAdminUserUseDefaultPassword { get; set; }


        [JsonProperty("AutoLoginUser")]
        [Option("auto-login-user", HelpText = "the OS will be configured to automatically log in to the specified OS user account")]
        public string AutoLoginUser { get; set; }

        [JsonProperty("AutoLoginPassword")]
        [Option("auto-login-user-password", HelpText = "provided password will be used to configure automatic login")]
        [LogRedacted]
        public string AutoLoginPassword { get; set; }

        [JsonProperty("AutoLoginDomain")]
        [Option("auto-login-user-domain", HelpText = "provided domain will be used to configure automatic login")]
        [LogRedacted]
        public string AutoLoginDomain { get; set; }

        [JsonProperty("AutoLoginUseSecurePassword")]
        [Option("auto-login-use-secure-password", HelpText = "installer will use the password generated for the unprivileged local OS user account when configuring auto-login")]
        public bool AutoLoginUseSecurePassword { get; set; }

        [JsonProperty("AutoLoginUseDefaultPassword")]
        [Option("auto-login-use-default-password", HelpText = "installer will use the static default password for the unprivileged local OS user account when configuring auto-login")]
        public bool AutoLoginUseDefaultPassword { get; set; }

        [JsonProperty("SetUUID")]
        [Option("set-uuid", HelpText = "sets the UUID of the player software")]
        public string SetUUID { get; set; }

        [JsonProperty("SetNamedValue")]
        [Option("set-named-value", HelpText = "sets a named value cache entry during installation. Items must be in the format of 'key:value'")]
        public IEnumerable<string> SetNamedValue { get; set; }

        [JsonProperty("NoUI")]
        [Option("no-ui", HelpText = "installer will not show a UI during installation")]
        public bool NoUI { get; set; }

        [JsonProperty("UseDefaults")]
        [Option("use-defaults", HelpText = "use default options equivalent to clicking through the UI. Additional CLI options will be layered on top of defaults.")]
        public bool UseDefaults { get; set; }

        /// <summary>
        /// Returns true as soon as any listed setting differs from its unset value: a non-empty
        /// user list, a true flag or a non-null string. Verbose, UseDefaults, SetNamedValue and
        /// AutoRun are not consulted, so arguments holding only --verbose or --set-named-value give
        /// false. An empty string still counts as given, because only null is tested.
        /// </summary>
        public bool OptionsActive()
        {
            return (
                SignageUsers != null && SignageUsers.Count() > 0 ||
                NoAutoLaunch ||
                NoRestart ||
                NoTeamviewer ||
                QuitAfterInstall ||
                CreateUser != null ||
                CreateUserPassword != null ||
                CreateUserUseSecurePassword ||
                CreateUserUseDefaultPassword ||
                AutoLoginUser != null ||
                AutoLoginPassword != null ||
                AutoLoginDomain != null ||
                AutoLoginUseSecurePassword ||
                AutoLoginUseDefaultPassword ||
                CreateAdminUser != null ||
                CreateAdminUserPassword != null ||
                CreateAdminUserUseSecurePassword ||
                CreateAdminUserUseDefaultPassword ||
                SkipVcredist ||
                DedicatedUsers != null && DedicatedUsers.Count() > 0 ||
                SetUUID != null ||
                NoUI
            );
        }

        /// <summary>
        /// Lazy iterator: nothing is checked until the result is enumerated, and each broken rule
        /// yields one message, so an empty sequence means every rule passed. The rules are
        /// independent, so one call can yield several messages, in the order written here.
        /// </summary>
        public IEnumerable<string> GetOptionErrors()
        {
            // Passes if either list has at least one entry; null and empty lists count the same,
            // so an empty SignageUsers with a null DedicatedUsers yields the message.
            if (SignageUsers == null || SignageUsers.Count() == 0)
            {
                if (DedicatedUsers == null || DedicatedUsers.Count() == 0)
                {
                    yield return ("at least one value must be provided for either --signage-users or --dedicated-users");
                }
            }
            // Only null is tested here, so a non-null but empty DedicatedUsers together with
            // NoAutoLaunch still yields this message.
            if (DedicatedUsers != null)
            {
                if (NoAutoLaunch)
                {
                    yield return ("--dedicated-users cannot be used with --no-auto-launch");
                }
            }
            // Each account option needs at least one password source: an explicit password or one
            // of the two flags; giving more than one source is not rejected.
            if (CreateUser != null)
            {
                if (CreateUserPassword == null && !CreateUserUseDefaultPassword && !CreateUserUseSecurePassword)
                {
                    yield return ("either --create-user-password, --create-user-use-secure-password or --create-user-use-default-password must be specified when using --create-user");
                }
            }
            if (CreateAdminUser != null)
            {
                if (CreateAdminUserPassword == null && !CreateAdminUserUseDefaultPassword && !CreateAdminUserUseSecurePassword)
                {
                    yield return ("either --create-admin-user-password, --create-admin-user-use-secure-password or --create-admin-user-use-default-password must be specified when using --create-admin-user");
                }
            }
            // Same rule for auto-login; AutoLoginDomain plays no part in it.
            if (AutoLoginUser != null)
            {
                if (AutoLoginPassword == null && !AutoLoginUseDefaultPassword && !AutoLoginUseSecurePassword)
                {
                    yield return ("either --auto-login-password, --auto-login-use-secure-password or --auto-login-use-default-password must be specified when using --auto-login-user");
                }
            }
        }

        /// <summary>
        /// Reflects over the public instance properties and maps each C# property name, not the
        /// switch name, to its current value; list properties go in as the enumerable the property
        /// holds. For example, CreateUserPassword set to "x" maps to "&lt;--SNIP--&gt;", while
        /// CreateUser set to "kiosk" maps to "kiosk".
        /// </summary>
        public Dictionary<string, object> AsRedacted()
        {
            return GetType().GetProperties().ToDictionary((prop) => prop.Name, (prop) =>
            {
                var val = prop.GetValue(this);
                // Null values stay null even on redacted properties, so the log still shows
                // whether a secret was given without showing what it was.
                if (val != null && prop.IsDefined(LogRedactedAttributeType, false))
                {
                    return "<--SNIP-->";
                }
                return val;
            });
        }
    }
}
