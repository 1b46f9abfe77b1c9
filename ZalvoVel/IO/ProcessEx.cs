using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace ZalvoVel.IO
{
    /// <summary>
    /// Windows integrity levels a process can be started with.
    /// </summary>
    public enum ProcessIntegrityLevel
    {
        LowIntegrity,
        MediumIntegrity,
        HighIntegrity
    }

    public static class ProcessEx
    {
        private const uint TokenDuplicate = 0x0002;
        private const uint TokenQuery = 0x0008;
        private const uint TokenAssignPrimary = 0x0001;
        private const uint TokenAdjustDefault = 0x0080;
        private const uint TokenAdjustSessionId = 0x0100;
        private const int SecurityImpersonation = 2;
        private const int TokenPrimary = 1;
        private const int TokenIntegrityLevel = 25;
        private const uint SeGroupIntegrity = 0x00000020;

        /// <summary>
        /// Starts the command line (program path first) with the given integrity level, e.g. a
        /// normal-rights restart from an elevated process. Returns the new process id.
        /// </summary>
        public static int StartWithIntegrity(string commandLine, ProcessIntegrityLevel level)
        {
            string sid = level == ProcessIntegrityLevel.LowIntegrity ? "S-1-16-4096"
                : level == ProcessIntegrityLevel.MediumIntegrity ? "S-1-16-8192" : "S-1-16-12288";
            IntPtr token = IntPtr.Zero;
            IntPtr newToken = IntPtr.Zero;
            IntPtr integritySid = IntPtr.Zero;
            try
            {
                if (!OpenProcessToken(GetCurrentProcess(), TokenDuplicate | TokenQuery | TokenAssignPrimary | TokenAdjustDefault | TokenAdjustSessionId, out token)
                    || !DuplicateTokenEx(token, 0, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out newToken)
                    || !ConvertStringSidToSid(sid, out integritySid))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                TokenMandatoryLabel label = new TokenMandatoryLabel { Sid = integritySid, Attributes = SeGroupIntegrity };
                int labelSize = Marshal.SizeOf<TokenMandatoryLabel>() + GetLengthSid(integritySid);
                if (!SetTokenInformation(newToken, TokenIntegrityLevel, ref label, labelSize))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                StartupInfo startup = new StartupInfo { Size = Marshal.SizeOf<StartupInfo>() };
                if (!CreateProcessAsUser(newToken, null, new StringBuilder(commandLine), IntPtr.Zero, IntPtr.Zero, false, 0, IntPtr.Zero, null, ref startup, out ProcessInformation information))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                CloseHandle(information.Process);
                CloseHandle(information.Thread);
                return information.ProcessId;
            }
            finally
            {
                if (token != IntPtr.Zero) CloseHandle(token);
                if (newToken != IntPtr.Zero) CloseHandle(newToken);
                if (integritySid != IntPtr.Zero) LocalFree(integritySid);
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct TokenMandatoryLabel
        {
            public IntPtr Sid;
            public uint Attributes;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct StartupInfo
        {
            public int Size;
            public string Reserved;
            public string Desktop;
            public string Title;
            public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
            public short ShowWindow, Reserved2;
            public IntPtr Reserved3, StdInput, StdOutput, StdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessInformation
        {
            public IntPtr Process;
            public IntPtr Thread;
            public int ProcessId;
            public int ThreadId;
        }

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr memory);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attributes, int impersonationLevel, int tokenType, out IntPtr newToken);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool ConvertStringSidToSid(string sid, out IntPtr sidPointer);

        [DllImport("advapi32.dll")]
        private static extern int GetLengthSid(IntPtr sid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetTokenInformation(IntPtr token, int informationClass, ref TokenMandatoryLabel information, int length);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, StringBuilder commandLine, IntPtr processAttributes, IntPtr threadAttributes,
            bool inheritHandles, uint creationFlags, IntPtr environment, string currentDirectory, ref StartupInfo startupInfo, out ProcessInformation processInformation);
    }
}
