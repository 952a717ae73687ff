/*
 * Builds PowerShell scripts and the command-line arguments that run them. LegacyCleanup produces a
 * script that removes the HiveGateway NAT for one subnet and can also turn off IPv4 forwarding on
 * a LAN interface. Arguments wraps any script so that a failure prints the error message and exits
 * with code 1.
 */
using System.Text;
using Hive.Core;

namespace Hive.Windows.Services;

static class VpnPlatform
{
    internal static string LegacyCleanup(string subnet, int lanIndex, bool wasForwarding)
    {
        // Parsing and reprinting the subnet rejects bad input and yields the exact text that is
        // compared with the NAT's prefix.
        string expectedSubnet = Ipv4Network.Parse(subnet).ToString();
        if (lanIndex < 0)
            throw new ArgumentOutOfRangeException(nameof(lanIndex));
        // The NAT is removed only if its prefix equals that subnet. Forwarding is reset only when
        // wasForwarding is false and lanIndex is not 0, so index 12 yields Set-NetIPInterface
        // -InterfaceIndex 12 ... -Forwarding Disabled.
        return "$ErrorActionPreference = 'Stop'\n"
            + "$nat = $null\n"
            + "if (Get-Command Get-NetNat -ErrorAction SilentlyContinue) {\n"
            + "    try { $nat = Get-NetNat -Name 'HiveGateway' -ErrorAction Stop } catch { $nat = $null }\n"
            + "}\n"
            + "if ($nat -and $nat.Name -eq 'HiveGateway' -and $nat.InternalIPInterfaceAddressPrefix -eq '" + expectedSubnet + "') {\n"
            + "    $nat | Remove-NetNat -Confirm:$false\n"
            + "}\n"
            + ((wasForwarding || lanIndex == 0) ? "" : "if (Get-NetIPInterface -InterfaceIndex " + lanIndex + " -AddressFamily IPv4 -ErrorAction SilentlyContinue) { Set-NetIPInterface -InterfaceIndex " + lanIndex + " -AddressFamily IPv4 -Forwarding Disabled }");
    }

    internal static string[] Arguments(string script)
    {
        string wrapped = "$ProgressPreference = 'SilentlyContinue'\n"
                         + "$ErrorActionPreference = 'Stop'\n"
                         + "try {\n" + script + "\n}"
                         + " catch {\n"
                         + "    [Console]::Error.WriteLine($_.Exception.Message)\n"
                         + "    exit 1\n"
                         + "}";
        // -EncodedCommand takes Base64 of the UTF-16LE script text, which Encoding.Unicode
        // produces, so the script needs no quoting on the command line.
        return [
            "-NoLogo", "-NoProfile", "-NonInteractive", "-OutputFormat", "Text",
            "-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes(wrapped))
        ];
    }
}
