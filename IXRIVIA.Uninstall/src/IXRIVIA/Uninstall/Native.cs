/*
 * Reboots the machine at once. Reboot opens the current process token, looks up the shutdown
 * privilege's identifier, enables that privilege on the token, and then calls
 * InitiateSystemShutdown, in that order.
 */
using System;
using System.Runtime.InteropServices;

namespace IXRIVIA.Uninstall
{
	internal class Native
	{
		internal const int SE_PRIVILEGE_ENABLED = 0x00000002;
		internal const int TOKEN_QUERY = 0x00000008;
		internal const int TOKEN_ADJUST_PRIVILEGES = 0x00000020;
		internal const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";

		/// <summary>
		/// Pack = 1 matches the one-entry TOKEN_PRIVILEGES layout expected by
		/// AdjustTokenPrivileges.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		internal struct TokPriv1Luid
		{
			/// <summary>
			/// Number of privilege entries that follow. It is one here, because the struct holds a
			/// single identifier and attribute pair.
			/// </summary>
			public int Count;
			public long Luid;
			public int Attr;
		}

		[DllImportAttribute("kernel32.dll", ExactSpelling = true)]
		internal static extern IntPtr GetCurrentProcess();

		[DllImportAttribute("advapi32.dll", ExactSpelling = true, SetLastError = true)]
		internal static extern bool OpenProcessToken(IntPtr h, int acc, ref IntPtr phtok);

		[DllImport("advapi32.dll", SetLastError = true)]
		internal static extern bool LookupPrivilegeValue(string host, string name, ref long pluid);
		
		[DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
		internal static extern bool AdjustTokenPrivileges(IntPtr htok, bool disall, ref TokPriv1Luid newst, int len, IntPtr prev, IntPtr relen);

		[DllImport("advapi32.dll")]
		static extern bool InitiateSystemShutdown(
		[MarshalAs(UnmanagedType.LPStr)] string lpMachinename,
		[MarshalAs(UnmanagedType.LPStr)] string lpMessage,
		int dwTimeout,
		bool bForceAppsClosed,
		bool bRebootAfterShutdown
		);

		public static void Reboot()
		{
			// GetCurrentProcess returns a pseudo-handle for this process, which OpenProcessToken
			// accepts.
			var processHandle = Native.GetCurrentProcess();

			var tokenPrivileges = new TokPriv1Luid();
			IntPtr tokenHandle = IntPtr.Zero;

			// Adjust rights are needed to enable the privilege; the opened token handle is written
			// into tokenHandle.
			OpenProcessToken(processHandle, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref tokenHandle);
			tokenPrivileges.Count = 1;
			tokenPrivileges.Luid = 0;
			tokenPrivileges.Attr = Native.SE_PRIVILEGE_ENABLED;
			
			// A null host looks the name up on the local system, and the identifier is written
			// straight into the struct field.
			LookupPrivilegeValue(null, Native.SE_SHUTDOWN_NAME, ref tokenPrivileges.Luid);
			// The shutdown privilege must be enabled on the process token first, or
			// InitiateSystemShutdown is refused.
			AdjustTokenPrivileges(tokenHandle, false, ref tokenPrivileges, 0, IntPtr.Zero, IntPtr.Zero);

			// Zero timeout, forced application close and reboot after shutdown.
			InitiateSystemShutdown(null, null, 0, true, true);
		}
	}
}
