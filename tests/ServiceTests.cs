/*
 * Tests Windows service helpers: the PowerShell cleanup script and how scripts reach PowerShell,
 * size and hash checks of an update file, refusal of paths under a symbolic link, the upgrade
 * switch with rollback, and refusal to license or trust updates without the official keys.
 */
using System.Security.Cryptography;
using System.Text;
using Hive.Vpn;
using Hive.Windows.Services;

namespace Hive.Tests;

public class ServiceTests
{
    [Fact]
    public void LegacyCleanup_removes_only_the_old_NAT_of_the_normalised_subnet()
    {
        // The subnet is matched after normalising .77/24 to .0/24. Index 12 with false adds the
        // step that disables IPv4 forwarding, while true or index 0 omits it. A negative index or
        // a subnet without a prefix throws.
        string script = VpnPlatform.LegacyCleanup("192.168.10.77/24", 12, false);
        Assert.Contains("-eq '192.168.10.0/24'", script);
        Assert.Contains("Set-NetIPInterface -InterfaceIndex 12 -AddressFamily IPv4 -Forwarding Disabled", script);
        Assert.DoesNotContain("Set-NetIPInterface", VpnPlatform.LegacyCleanup("192.168.10.0/24", 12, true));
        Assert.DoesNotContain("Set-NetIPInterface", VpnPlatform.LegacyCleanup("192.168.10.0/24", 0, false));
        Assert.Throws<ArgumentOutOfRangeException>(() => VpnPlatform.LegacyCleanup("192.168.10.0/24", -1, false));
        Assert.Throws<InvalidDataException>(() => VpnPlatform.LegacyCleanup("192.168.10.0", 1, false));
    }

    [Fact]
    public void Arguments_carry_the_script_encoded_inside_the_error_wrapper()
    {
        var arguments = VpnPlatform.Arguments("Remove-Thing 'x'");
        Assert.Equal("-EncodedCommand", arguments[^2]);
        // The last argument is base64 of UTF-16LE text, the form -EncodedCommand expects. The
        // script sits inside a try/catch whose text includes exit 1.
        string decoded = Encoding.Unicode.GetString(Convert.FromBase64String(arguments[^1]));
        Assert.Contains("try {\nRemove-Thing 'x'\n} catch {", decoded);
        Assert.Contains("exit 1", decoded);
    }

    [Fact]
    public async Task VerifyFile_refuses_a_file_unlike_its_manifest()
    {
        string path = Path.GetTempFileName();
        try
        {
            byte[] content = Encoding.UTF8.GetBytes("service build");
            await File.WriteAllBytesAsync(path, content);
            // The manifest carries the file's true size and its uppercase hex SHA-256. A size one
            // byte too large or an all-zero hash makes verification throw.
            var manifest = new SignedServiceUpdate("1.0.1", "service.exe", content.Length, Convert.ToHexString(SHA256.HashData(content)), DateTimeOffset.MaxValue, "");
            await ServiceUpdateTrust.VerifyFile(manifest, path);
            await Assert.ThrowsAsync<InvalidDataException>(() => ServiceUpdateTrust.VerifyFile(manifest with { Size = content.Length + 1 }, path));
            await Assert.ThrowsAsync<InvalidDataException>(() => ServiceUpdateTrust.VerifyFile(manifest with { Sha256 = new string('0', 64) }, path));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void RejectLinks_refuses_a_folder_below_a_link()
    {
        var target = Directory.CreateTempSubdirectory("hive-target-");
        string link = target.FullName + "-link";
        // The link sits beside the target. The real folder passes, while a path reached through
        // the link is refused even though no service folder exists.
        Directory.CreateSymbolicLink(link, target.FullName);
        try
        {
            ServiceFiles.RejectLinks(target.FullName);
            Assert.Throws<InvalidDataException>(() => ServiceFiles.RejectLinks(Path.Combine(link, "service")));
        }
        finally { Directory.Delete(link); target.Delete(); }
    }

    /// <summary>
    /// Records the order of steps Switch takes. With startFails only the first start throws a
    /// timeout, and confirmed is what the confirmation callback returns.
    /// </summary>
    static async Task<List<string>> Switch(bool confirmed, bool startFails = false)
    {
        var steps = new List<string>();
        bool first = true;
        Task Step(string name) { steps.Add(name); return Task.CompletedTask; }
        var switching = ServiceUpgradeTransaction.Switch(() => Step("stop"), () => Step("reconfigure"),
            () => { steps.Add("start"); if (startFails && first) { first = false; throw new TimeoutException(); } return Task.CompletedTask; },
            () => Task.FromResult(confirmed), () => Step("rollback"));
        if (confirmed && !startFails) await switching;
        else await Assert.ThrowsAsync<InvalidOperationException>(() => switching);
        return steps;
    }

    [Fact]
    public async Task Switch_rolls_back_and_starts_the_previous_service_unless_the_new_one_confirms()
    {
        Assert.Equal(["stop", "reconfigure", "start"], await Switch(true));
        // Without confirmation, or when the new start fails, Switch stops, rolls back and starts
        // again, then throws InvalidOperationException.
        Assert.Equal(["stop", "reconfigure", "start", "stop", "rollback", "start"], await Switch(false));
        Assert.Equal(["stop", "reconfigure", "start", "stop", "rollback", "start"], await Switch(true, startFails: true));
    }

    [Fact]
    public void Without_the_official_keys_the_service_neither_licenses_nor_trusts_an_update()
    {
        // Without the official keys, constructing ServiceLicense and verifying any manifest both
        // throw InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => new ServiceLicense());
        Assert.Throws<InvalidOperationException>(() =>
            ServiceUpdateTrust.Verify(new SignedServiceUpdate("9.0.0", "service.exe", 1, "", DateTimeOffset.MaxValue, ""), DateTimeOffset.UtcNow));
    }
}
