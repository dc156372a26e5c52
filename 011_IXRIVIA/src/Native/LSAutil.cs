using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Native
{
    /// <summary>
    /// Stores a private value (an LSA secret) of the local security authority under the given key,
    /// e.g. the auto-logon "DefaultPassword"; storing an empty value removes the secret.
    /// </summary>
    internal class LSAutil
    {
        private const uint POLICY_CREATE_SECRET = 0x00000020;

        [StructLayout(LayoutKind.Sequential)]
        private struct LSA_UNICODE_STRING
        {
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;
        }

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

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern uint LsaOpenPolicy(ref LSA_UNICODE_STRING SystemName, ref LSA_OBJECT_ATTRIBUTES ObjectAttributes, uint DesiredAccess, out IntPtr PolicyHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern uint LsaStorePrivateData(IntPtr PolicyHandle, ref LSA_UNICODE_STRING KeyName, ref LSA_UNICODE_STRING PrivateData);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern uint LsaNtStatusToWinError(uint Status);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern uint LsaClose(IntPtr PolicyHandle);

        private readonly string _key;

        public LSAutil(string key)
        {
            _key = key;
        }

        public void SetSecret(string value)
        {
            var objectAttributes = new LSA_OBJECT_ATTRIBUTES();
            var localSystem = new LSA_UNICODE_STRING();
            var secretName = ToLsaString(_key);
            var privateData = string.IsNullOrEmpty(value) ? new LSA_UNICODE_STRING() : ToLsaString(value);

            try
            {
                var status = LsaNtStatusToWinError(LsaOpenPolicy(ref localSystem, ref objectAttributes, POLICY_CREATE_SECRET, out var policy));
                if (status != 0)
                {
                    throw new Win32Exception((int)status, $"LsaOpenPolicy failed: {status}");
                }

                try
                {
                    // an empty (null-buffer) value deletes the secret
                    status = LsaNtStatusToWinError(LsaStorePrivateData(policy, ref secretName, ref privateData));
                    if (status != 0)
                    {
                        throw new Win32Exception((int)status, $"LsaStorePrivateData failed: {status}");
                    }
                }
                finally
                {
                    LsaClose(policy);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(secretName.Buffer);
                if (privateData.Buffer != IntPtr.Zero)
                {
                    // the secret is wiped before its memory is returned
                    Marshal.Copy(new byte[privateData.Length], 0, privateData.Buffer, privateData.Length);
                    Marshal.FreeHGlobal(privateData.Buffer);
                }
            }
        }

        private static LSA_UNICODE_STRING ToLsaString(string value)
        {
            // Length counts bytes without the terminator.
            return new LSA_UNICODE_STRING
            {
                Buffer = Marshal.StringToHGlobalUni(value),
                Length = (ushort)(value.Length * sizeof(char)),
                MaximumLength = (ushort)((value.Length + 1) * sizeof(char))
            };
        }
    }
}
