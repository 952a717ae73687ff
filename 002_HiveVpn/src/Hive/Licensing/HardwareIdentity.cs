using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Hive.Licensing;

public static class HardwareIdentity
{
    /// <summary>
    /// A hash of the Windows machine id, so the app and the service bind a lease to the same value
    /// without exposing the id itself.
    /// </summary>
    public static string GetId()
    {
        using var machineKeys = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = machineKeys.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        var machine = key?.GetValue("MachineGuid") as string;
        if (string.IsNullOrWhiteSpace(machine)) throw new InvalidOperationException("The Windows machine id is unavailable.");
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("Hive.Hardware." + machine.Trim().ToLowerInvariant())))[..32];
    }
}
