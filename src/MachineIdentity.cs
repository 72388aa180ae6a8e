/*
 * Derives the machine id as the lowercase hex SHA-256 of a prefixed, trimmed, lowercased source
 * string. The source is the Windows MachineGuid registry value or, when that is blank or
 * unreadable, the machine name plus the OS version.
 */
using System.Security.Cryptography;
using Microsoft.Win32;

namespace VelbeLia;

internal static class MachineIdentity
{
    public static string GetStableMachineId()
    {
        var raw = ReadWindowsMachineGuid();
        if (string.IsNullOrWhiteSpace(raw))
            raw = Environment.MachineName + "|" + Environment.OSVersion.VersionString;

        var bytes = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("AlnoLia|" + raw.Trim().ToLowerInvariant()));
        // The 32 hash bytes become 64 lowercase hex characters.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    private static string ReadWindowsMachineGuid()
    {
        try
        {
            // Opening the 64-bit view reads the same key even from a 32-bit process.
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid")?.ToString() ?? "";
        }
        catch (Exception ex)
        {
            Logger.Error("MachineGuid read failed: " + ex.Message);
            return "";
        }
    }
}
