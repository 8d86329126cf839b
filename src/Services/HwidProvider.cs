/*
 * A stable id of this computer for the backend's device list: the OS machine id (Linux machine-id,
 * the Windows MachineGuid, the macOS platform UUID) hashed with SHA-256, so the raw id never leaves
 * the machine. Without one, a random id is made once and kept in the app's data folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace TorvaRo.Services;

public sealed class HwidProvider
{
    public HwidProvider()
    {
        string raw = ReadMachineId() ?? StoredRandomId();
        Hwid = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
    }

    /// <summary>SHA-256 (hex) идентификатора машины.</summary>
    public string Hwid { get; }

    public string DeviceName { get; } = Environment.MachineName;

    private static string? ReadMachineId()
    {
        try
        {
            if (OperatingSystem.IsWindows())
                return Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
            if (OperatingSystem.IsMacOS())
            {
                using var p = Process.Start(new ProcessStartInfo("ioreg", "-rd1 -c IOPlatformExpertDevice") { RedirectStandardOutput = true });
                var m = Regex.Match(p?.StandardOutput.ReadToEnd() ?? "", "\"IOPlatformUUID\" = \"([^\"]+)\"");
                return m.Success ? m.Groups[1].Value : null;
            }
            foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } id)
                    return id;
        }
        catch { }
        return null;
    }

    private static string StoredRandomId()
    {
        string path = SecretFile.PathFor("device-id");
        if (SecretFile.Read(path)?.Trim() is { Length: > 0 } id) return id;
        id = Guid.NewGuid().ToString("N");
        SecretFile.Write(path, id);
        return id;
    }
}
