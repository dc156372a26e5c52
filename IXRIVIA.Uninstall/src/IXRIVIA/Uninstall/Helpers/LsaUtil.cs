/*
 * Writes or blanks one named LSA private-data secret on the local machine. The constructor
 * marshals the secret's name once into unmanaged memory as a counted UTF-16 string and keeps it
 * for the object's lifetime. ClearSecret and SetSecret each open a fresh policy handle through
 * OpenPolicy, call LsaStorePrivateData with that name, and close the handle again. No handle is
 * held between calls.
 */
using System;
using System.Runtime.InteropServices;

namespace IXRIVIA.Uninstall.Helpers
{
    internal class LsaUtil
    {
        /// <summary>
        /// Holds only the access right this class requests when opening the policy, which is enough
        /// to create or change a secret.
        /// </summary>
        private enum LSA_AccessPolicy : long
        {
            POLICY_CREATE_SECRET = 0x00000020L
        }

        /// <summary>
        /// Mirrors the native layout. It is passed with every member zero, which is what
        /// LsaOpenPolicy expects for a local open.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LSA_OBJECT_ATTRIBUTES
        {
            public int Length;
            public IntPtr RootDirectory;
            public LSA_UNICODE_STRING ObjectName;
            public uint Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        /// <summary>
        /// Length and MaximumLength count bytes, not characters, and Length leaves out the
        /// terminating null. For "abc" they are 6 and 8.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LSA_UNICODE_STRING
        {
            public UInt16 Length;
            public UInt16 MaximumLength;
            public IntPtr Buffer;
        }

        /// <summary>
        /// LsaStorePrivateData, LsaOpenPolicy and LsaClose return NTSTATUS values, not Win32 codes.
        /// OpenPolicy and SetSecret convert them with LsaNtStatusToWinError before testing for
        /// zero.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern UInt32 LsaStorePrivateData(IntPtr policyHandle, ref LSA_UNICODE_STRING KeyName, ref LSA_UNICODE_STRING PrivateData);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern UInt32 LsaOpenPolicy(ref LSA_UNICODE_STRING SystemName, ref LSA_OBJECT_ATTRIBUTES ObjectAttributes, UInt32 DesiredAccess, out IntPtr PolicyHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern UInt32 LsaNtStatusToWinError(UInt32 status);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern UInt32 LsaClose(IntPtr policyHandle);

        private LSA_OBJECT_ATTRIBUTES _objectAttributes;
        /// <summary>
        /// A zero buffer and length here makes LsaOpenPolicy target the local system.
        /// </summary>
        private LSA_UNICODE_STRING _localSystem;
        private LSA_UNICODE_STRING _secretName;

        public LsaUtil(string key)
        {
            this._objectAttributes = new() { Length = 0, RootDirectory = IntPtr.Zero, Attributes = 0, SecurityDescriptor = IntPtr.Zero, SecurityQualityOfService = IntPtr.Zero };
            this._localSystem = new() { Buffer = IntPtr.Zero, Length = 0, MaximumLength = 0 };
            // The counts are 16-bit byte lengths, so the name must be under 32767 characters to
            // fit. The key must not be null, because key.Length is read.
            this._secretName = new() { Buffer = Marshal.StringToHGlobalUni(key), Length = (ushort)(key.Length * sizeof(char)), MaximumLength = (ushort)((key.Length + 1) * sizeof(char)) };
        }

        private IntPtr OpenPolicy()
        {
            IntPtr result;
            // The status is converted to a Win32 error, where 0 means success and anything else
            // becomes the exception text.
            uint winError = LsaNtStatusToWinError(LsaOpenPolicy(ref this._localSystem, ref this._objectAttributes, (uint)(LSA_AccessPolicy.POLICY_CREATE_SECRET), out result));
            if (winError != 0)
            {
                throw new Exception($"LsaOpenPolicy failed: {winError}");
            }
            return result;
        }

        public void ClearSecret()
        {
            // Has a null buffer and zero lengths, so an empty value is stored under the secret's
            // name.
            LSA_UNICODE_STRING empty = new() { Buffer = IntPtr.Zero, Length = 0, MaximumLength = 0 };
            IntPtr handle = this.OpenPolicy();
            // The store status is not read, so ClearSecret throws only when opening the policy
            // fails.
            LsaStorePrivateData(handle, ref this._secretName, ref empty);
            LsaClose(handle);
        }

        /// <summary>
        /// Stores the value as the named secret (the installer's auto-logon "DefaultPassword");
        /// throws when it cannot be stored.
        /// </summary>
        public void SetSecret(string value)
        {
            // Uses the same byte-count rule as the name. For example, an 8-character value gives
            // Length 16 and MaximumLength 18.
            LSA_UNICODE_STRING data = new() { Buffer = Marshal.StringToHGlobalUni(value), Length = (ushort)(value.Length * sizeof(char)), MaximumLength = (ushort)((value.Length + 1) * sizeof(char)) };
            IntPtr handle = this.OpenPolicy();
            try
            {
                uint winError = LsaNtStatusToWinError(LsaStorePrivateData(handle, ref this._secretName, ref data));
                if (winError != 0)
                {
                    throw new Exception($"LsaStorePrivateData failed: {winError}");
                }
            }
            finally
            {
                // Runs whether the store succeeded or threw, so the handle is closed and the
                // marshaled value freed in both cases.
                LsaClose(handle);
                Marshal.FreeHGlobal(data.Buffer);
            }
        }
    }
}
