/*
 * Gives the Win32 and Windows Installer exit codes names and turns any numeric exit code into
 * readable text. Win32ErrorCodeMap has its own message only for the installer codes from 1601 up.
 * Every other number, including ERROR_SUCCESS and the general codes 1, 2, 5 and 87, falls through
 * to the text Windows itself holds for that code.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace IXRIVIA.Uninstaller.Helpers
{
    /// <summary>
    /// The Win32 and Windows Installer exit codes an uninstaller process may return.
    /// </summary>
    internal enum Win32ErrorCode
    {
        ERROR_SUCCESS = 0,
        ERROR_INVALID_FUNCTION = 1,
        ERROR_FILE_NOT_FOUND = 2,
        ERROR_ACCESS_DENIED = 5,
        ERROR_INVALID_PARAMETER = 87,
        ERROR_INSTALL_SERVICE_FAILURE = 1601,
        ERROR_INSTALL_USEREXIT = 1602,
        ERROR_INSTALL_FAILURE = 1603,
        ERROR_UNKNOWN_PRODUCT = 1605,
        ERROR_BAD_CONFIGURATION = 1610,
        ERROR_INSTALL_ALREADY_RUNNING = 1618,
        ERROR_INSTALL_PACKAGE_OPEN_FAILED = 1619,
        ERROR_INSTALL_PACKAGE_INVALID = 1620,
        ERROR_SUCCESS_REBOOT_INITIATED = 1641,
        ERROR_SUCCESS_REBOOT_REQUIRED = 3010,
    }

    internal static class Win32ErrorCodeMap
    {
        /// <summary>
        /// Built once by the static initializer and only read afterwards. ERROR_SUCCESS and the
        /// general codes have no entry here, so their text always comes from the system.
        /// </summary>
        private static readonly Dictionary<Win32ErrorCode, string> _messages = new()
        {
            { Win32ErrorCode.ERROR_INSTALL_SERVICE_FAILURE, "The Windows Installer service could not be accessed." },
            { Win32ErrorCode.ERROR_INSTALL_USEREXIT, "User cancelled installation." },
            { Win32ErrorCode.ERROR_INSTALL_FAILURE, "Fatal error during installation." },
            { Win32ErrorCode.ERROR_UNKNOWN_PRODUCT, "This action is only valid for products that are currently installed." },
            { Win32ErrorCode.ERROR_BAD_CONFIGURATION, "The configuration data for this product is corrupt." },
            { Win32ErrorCode.ERROR_INSTALL_ALREADY_RUNNING, "Another installation is already in progress." },
            { Win32ErrorCode.ERROR_INSTALL_PACKAGE_OPEN_FAILED, "This installation package could not be opened." },
            { Win32ErrorCode.ERROR_INSTALL_PACKAGE_INVALID, "This installation package could not be opened; it is not a valid Windows Installer package." },
            { Win32ErrorCode.ERROR_SUCCESS_REBOOT_INITIATED, "The installer has initiated a restart." },
            { Win32ErrorCode.ERROR_SUCCESS_REBOOT_REQUIRED, "A restart is required to complete the install." },
        };

        /// <summary>
        /// The text of an error code; codes outside the installer's take the system's text.
        /// </summary>
        public static string Win32ErrorToString(int code)
        {
            // Casting an int to the enum succeeds even when the value has no name, so an unlisted
            // number such as 1622 just misses the table instead of throwing. For example, 3010
            // returns the restart-required text from the table. The code 5 has no entry, so it
            // goes to Win32Exception, whose Message is the system's text for that code.
            return _messages.TryGetValue((Win32ErrorCode)code, out var message) ? message : new Win32Exception(code).Message;
        }
    }
}
