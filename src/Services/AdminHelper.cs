/*
 * Reports the privilege state of the current process by querying its access token through Win32
 * calls. It answers three questions: whether the process is elevated, what its mandatory integrity
 * level is as display text, and whether a test key can be written under HKEY_LOCAL_MACHINE. Each
 * answer is computed once on first access through a Lazy field and then cached for the life of the
 * process. Each query catches its own failures and falls back to false or the unknown label.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Security.Principal;

namespace NetRescue.Services;

internal static class AdminHelper
{
    private static readonly Lazy<bool> LazyElevated = new(CheckElevated);
    private static readonly Lazy<bool> LazyWriteSystem = new(ProbeSystemWrite);
    private static readonly Lazy<string> LazyIntegrity = new(ReadIntegrityText);

    private const uint TokenQuery = 0x0008;
    private const int TokenElevationClass = 20;
    private const int TokenIntegrityLevelClass = 25;
    private const int HighIntegrityRid = 0x3000;

    public static bool IsElevated => LazyElevated.Value;

    public static bool CanWriteSystem => LazyWriteSystem.Value;

    public static string IntegrityText => LazyIntegrity.Value;

    /// <summary>
    /// Matches the two lowest labels produced by ReadIntegrityText. The unknown label does not
    /// count as low.
    /// </summary>
    public static bool IsLowIntegrity => IntegrityText is "低" or "不受信任";

    public static string CurrentUser
    {
        get
        {
            try { return WindowsIdentity.GetCurrent().Name; }
            catch { return Environment.UserName; }
        }
    }

    /// <summary>
    /// Returns true as soon as the shell accepts the start request with the runas verb, before the
    /// new instance has done anything. A declined consent prompt raises Win32Exception, which
    /// returns false like any other failure.
    /// </summary>
    public static bool TryRelaunchElevated(string arguments)
    {
        var executablePath = AppInfo.ExecutablePath;
        if (string.IsNullOrEmpty(executablePath)) return false;

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = executablePath,
                Arguments = arguments,
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            });
            return true;
        }
        catch (Win32Exception)
        {
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Tests write access by creating a DWORD value under HKLM, then deleting the whole
    /// SOFTWARE\NetRescue tree. Any other values stored under that key are removed too. Any
    /// exception reports false.
    /// </summary>
    public static bool ProbeSystemWrite()
    {
        try
        {
            using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\NetRescue\CapabilityProbe"))
            {
                key.SetValue("probe", 1, Microsoft.Win32.RegistryValueKind.DWord);
            }

            Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\NetRescue", false);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Elevated means TokenIsElevated is nonzero and the integrity RID is at least high (0x3000).
    /// When the integrity level cannot be read, the elevation flag alone decides.
    /// </summary>
    private static bool CheckElevated()
    {
        try
        {
            if (!OpenProcessToken(GetCurrentProcess(), TokenQuery, out var token)) return false;
            try
            {
                if (!TryReadTokenInt(token, TokenElevationClass, Marshal.SizeOf(typeof(TokenElevation)), out var elevated)) return false;
                if (elevated == 0) return false;
                var integrity = ReadIntegrityRid(token);
                return integrity == null || integrity >= HighIntegrityRid;
            }
            finally
            {
                CloseHandle(token);
            }
        }
        catch
        {
            return false;
        }
    }

    private static string ReadIntegrityText()
    {
        try
        {
            if (!OpenProcessToken(GetCurrentProcess(), TokenQuery, out var token)) return "未知";
            try
            {
                var rid = ReadIntegrityRid(token);
                if (rid == null) return "未知";
                // Arms are checked top-down against the RID. For example, 0x2000 fails the first
                // two arms and gets the medium label, 0x1000 gives low, and anything below 0x1000
                // is untrusted.
                return rid switch
                {
                    >= 0x4000 => "系统",
                    >= HighIntegrityRid => "高",
                    >= 0x2000 => "中",
                    >= 0x1000 => "低",
                    _ => "不受信任"
                };
            }
            finally
            {
                CloseHandle(token);
            }
        }
        catch
        {
            return "未知";
        }
    }

    /// <summary>
    /// Uses the two-call pattern: the first call passes no buffer and only reports the needed
    /// length. The last sub-authority of the label SID is then read as the integrity RID.
    /// </summary>
    private static int? ReadIntegrityRid(IntPtr token)
    {
        try
        {
            GetTokenInformation(token, TokenIntegrityLevelClass, IntPtr.Zero, 0, out var length);
            if (length <= 0) return null;
            var buffer = Marshal.AllocHGlobal(length);
            try
            {
                if (!GetTokenInformation(token, TokenIntegrityLevelClass, buffer, length, out _)) return null;
                // The buffer starts with a SID_AND_ATTRIBUTES whose Sid points into that same
                // buffer, so the pointer is valid only until the FreeHGlobal below.
                var label = (SidAndAttributes)Marshal.PtrToStructure(buffer, typeof(SidAndAttributes))!;
                if (label.Sid == IntPtr.Zero) return null;
                var countPtr = GetSidSubAuthorityCount(label.Sid);
                if (countPtr == IntPtr.Zero) return null;
                var count = Marshal.ReadByte(countPtr);
                if (count == 0) return null;
                // Sub-authorities are zero-based, so the last one is at count - 1. The zero check
                // above keeps this index from wrapping to uint.MaxValue.
                var ridPtr = GetSidSubAuthority(label.Sid, (uint)(count - 1));
                return ridPtr == IntPtr.Zero ? null : Marshal.ReadInt32(ridPtr);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        catch
        {
            return null;
        }
    }

    private static bool TryReadTokenInt(IntPtr token, int informationClass, int size, out int value)
    {
        value = 0;
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            if (!GetTokenInformation(token, informationClass, buffer, size, out _)) return false;
            value = Marshal.ReadInt32(buffer);
            return true;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SidAndAttributes
    {
        public IntPtr Sid;
        public int Attributes;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct TokenElevation
    {
        public int TokenIsElevated;
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(IntPtr token, int informationClass, IntPtr information, int informationLength, out int returnLength);

    [DllImport("advapi32.dll")]
    private static extern IntPtr GetSidSubAuthorityCount(IntPtr sid);

    [DllImport("advapi32.dll")]
    private static extern IntPtr GetSidSubAuthority(IntPtr sid, uint subAuthorityIndex);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}
