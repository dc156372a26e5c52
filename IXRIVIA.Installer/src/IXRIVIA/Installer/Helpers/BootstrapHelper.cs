using System;
// ReSharper disable StringLiteralTypo
#pragma warning disable CS0414

namespace IXRIVIA.Installer.Helpers;

using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

internal class BootstrapHelper
{
  public               BootstrapHelper() { }
  public const int SW_HIDE       = 0;
  [DllImport("user32.dll")]
  public static extern bool ShowWindowAsync(
    IntPtr hWnd,
    int    nCmdShow);

  /// <summary>
  /// Hides the main window of the process that launched this one; any failure returns false instead
  /// of throwing.
  /// </summary>
  public static bool TryHideBootstrapSplashScreen()
  {
    try
    {
      var parentProcess = ParentProcessUtilities.GetParentProcess();
      if (parentProcess != null)
        if (parentProcess.MainWindowHandle != IntPtr.Zero)
          return ShowWindowAsync(parentProcess.MainWindowHandle, SW_HIDE);
    }
    catch (Exception _)
    {
      // ignored
    }

    return false;
  }

  /// <summary>
  /// Field order and sizes form the buffer NtQueryInformationProcess fills for class 0, so none may
  /// be reordered or retyped.
  /// </summary>
  internal struct ParentProcessUtilities
  {
    // These members must match PROCESS_BASIC_INFORMATION
    internal nint         Reserved1;
    internal nint         PebBaseAddress;
    internal nint         Reserved2_0;
    internal nint         Reserved2_1;
    internal nint UniqueProcessId;
    internal nint InheritedFromUniqueProcessId;

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(
      nint                    processHandle,
      int                     processInformationClass,
      ref ParentProcessUtilities processInformation,
      int                     processInformationLength,
      out int                 returnLength);

    /// <summary>
    ///   Gets the parent process of the current process.
    /// </summary>
    /// <returns>An instance of the Process class.</returns>
    public static Process GetParentProcess()
    {
      return GetParentProcess(Process.GetCurrentProcess().Handle);
    }

    /// <summary>
    ///   Gets the parent process of specified process.
    /// </summary>
    /// <param name="id">The process id.</param>
    /// <returns>An instance of the Process class.</returns>
    public static Process GetParentProcess(int id)
    {
      var process = Process.GetProcessById(id);
      return GetParentProcess(process.Handle);
    }

    /// <summary>
    ///   Gets the parent process of a specified process.
    /// </summary>
    /// <param name="handle">The process handle.</param>
    /// <returns>An instance of the Process class.</returns>
    public static Process GetParentProcess(nint handle)
    {
      var pbi                        = new ParentProcessUtilities();
      var status = NtQueryInformationProcess(
        handle,
        0,
        ref pbi,
        Marshal.SizeOf(pbi),
        out var returnLength);
      // A nonzero NTSTATUS is reported as a Win32Exception.
      if (status != 0)
        throw new Win32Exception(status);
      try
      {
        // The parent may have exited, making the id unknown; that case returns null rather than
        // throwing.
        return Process.GetProcessById(((IntPtr)pbi.InheritedFromUniqueProcessId).ToInt32());
      }
      catch (ArgumentException)
      {
        // not found
        return null;
      }
    }
  }
}
