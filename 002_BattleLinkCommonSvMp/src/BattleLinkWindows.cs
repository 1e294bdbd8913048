using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BattleLinkCommonSvMp
{
    /// <summary>
    /// Window helpers for the game windows BattleLink starts (the MP client and the battle server).
    /// </summary>
    public static class MpWindowHelper
    {
        private const int SwMinimize = 6;
        private const int SwRestore = 9;

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>True while the process runs and has a main window.</summary>
        public static bool IsAliveWithWindow(Process process)
        {
            if (process == null || process.HasExited)
                return false;
            process.Refresh();
            return process.MainWindowHandle != IntPtr.Zero;
        }

        public static void RestoreAndFocus(IntPtr windowHandle)
        {
            if (windowHandle == IntPtr.Zero || !OperatingSystem.IsWindows())
                return;
            ShowWindow(windowHandle, SwRestore);
            SetForegroundWindow(windowHandle);
        }

        /// <summary>Minimizes the window; false when there is none to minimize.</summary>
        public static bool Minimize(IntPtr windowHandle)
        {
            if (windowHandle == IntPtr.Zero || !OperatingSystem.IsWindows())
                return false;
            ShowWindow(windowHandle, SwMinimize);
            return true;
        }
    }

    /// <summary>
    /// A job object that kills the processes assigned to it when it is closed, so a child game
    /// process ends with the process that started it. Other systems have no job objects: there it
    /// holds nothing.
    /// </summary>
    public sealed class WindowsJobObject : IDisposable
    {
        private const int JobObjectExtendedLimitInformation = 9;
        private const uint JobObjectLimitKillOnJobClose = 0x2000;

        [StructLayout(LayoutKind.Sequential)]
        private struct BasicLimitInformation
        {
            public long PerProcessUserTimeLimit;
            public long PerJobUserTimeLimit;
            public uint LimitFlags;
            public UIntPtr MinimumWorkingSetSize;
            public UIntPtr MaximumWorkingSetSize;
            public uint ActiveProcessLimit;
            public UIntPtr Affinity;
            public uint PriorityClass;
            public uint SchedulingClass;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct IoCounters
        {
            public ulong ReadOperationCount;
            public ulong WriteOperationCount;
            public ulong OtherOperationCount;
            public ulong ReadTransferCount;
            public ulong WriteTransferCount;
            public ulong OtherTransferCount;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ExtendedLimitInformation
        {
            public BasicLimitInformation BasicLimitInformation;
            public IoCounters IoInfo;
            public UIntPtr ProcessMemoryLimit;
            public UIntPtr JobMemoryLimit;
            public UIntPtr PeakProcessMemoryUsed;
            public UIntPtr PeakJobMemoryUsed;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateJobObject(IntPtr jobAttributes, string name);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetInformationJobObject(IntPtr job, int infoClass, ref ExtendedLimitInformation info, int length);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        private IntPtr _handle;

        public WindowsJobObject()
        {
            if (!OperatingSystem.IsWindows())
                return;
            _handle = CreateJobObject(IntPtr.Zero, null);
            if (_handle == IntPtr.Zero)
                throw new Win32Exception(Marshal.GetLastWin32Error());
            var info = new ExtendedLimitInformation();
            info.BasicLimitInformation.LimitFlags = JobObjectLimitKillOnJobClose;
            if (!SetInformationJobObject(_handle, JobObjectExtendedLimitInformation, ref info, Marshal.SizeOf<ExtendedLimitInformation>()))
            {
                int error = Marshal.GetLastWin32Error();
                Dispose();
                throw new Win32Exception(error);
            }
        }

        public void Assign(Process process)
        {
            if (_handle == IntPtr.Zero || process == null)
                return;
            if (!AssignProcessToJobObject(_handle, process.Handle))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        public void Dispose()
        {
            if (_handle == IntPtr.Zero)
                return;
            CloseHandle(_handle);
            _handle = IntPtr.Zero;
        }
    }
}
