// P/Invoke declarations of the Windows file and event API (kernel32.dll) that Hid.cs calls.
// Handles are passed as int, as Hid.cs holds them.
using System;
using System.Runtime.InteropServices;

namespace MelreRen.UsbModel
{
  internal sealed class FileIOApiDeclarations
  {
    #region Constants
    public const uint GENERIC_READ = 0x80000000;
    public const uint GENERIC_WRITE = 0x40000000;
    public const int OPEN_EXISTING = 3;
    public const int FILE_FLAG_OVERLAPPED = 0x40000000;
    public const int INVALID_HANDLE_VALUE = -1;
    public const int WAIT_OBJECT_0 = 0;
    public const int WAIT_TIMEOUT = 0x102;
    #endregion

    #region Structures
    [StructLayout(LayoutKind.Sequential)]
    internal struct OVERLAPPED
    {
      public IntPtr Internal;
      public IntPtr InternalHigh;
      public int Offset;
      public int OffsetHigh;
      public int hEvent;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct SECURITY_ATTRIBUTES
    {
      public int nLength;
      public int lpSecurityDescriptor;
      public int bInheritHandle;
    }
    #endregion

    #region Functions
    [DllImport("kernel32.dll")]
    public static extern int CancelIo(int hFile);

    [DllImport("kernel32.dll")]
    public static extern int CloseHandle(int hObject);

    [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
    public static extern int CreateEvent(ref SECURITY_ATTRIBUTES SecurityAttributes, int bManualReset, int bInitialState, string lpName);

    [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
    public static extern int CreateFile(string lpFileName, uint dwDesiredAccess, int dwShareMode, ref SECURITY_ATTRIBUTES lpSecurityAttributes, int dwCreationDisposition, int dwFlagsAndAttributes, int hTemplateFile);

    [DllImport("kernel32.dll")]
    public static extern int ReadFile(int hFile, ref byte lpBuffer, int nNumberOfBytesToRead, ref int lpNumberOfBytesRead, ref OVERLAPPED lpOverlapped);

    [DllImport("kernel32.dll")]
    public static extern int WaitForSingleObject(int hHandle, int dwMilliseconds);

    // lpOverlapped is passed as 0: the write handle is not opened for overlapped I/O.
    [DllImport("kernel32.dll")]
    public static extern int WriteFile(int hFile, ref byte lpBuffer, int nNumberOfBytesToWrite, ref int lpNumberOfBytesWritten, int lpOverlapped);
    #endregion
  }
}
