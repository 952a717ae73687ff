/*
 * Updates the VPN service in two stages. Prepare runs inside the service: it fetches and verifies
 * a signed manifest, downloads the newer executable into a uniquely named partial file capped at
 * the signed size, verifies it, and stores it as the candidate. It then copies the running
 * executable to a maintenance helper, starts that helper with --service-maintenance and stops the
 * service. Apply runs in that helper: it requires administrator rights and the helper's own path,
 * verifies the manifest and candidate again, refuses versions that are not newer than the
 * installed one, and installs into a versioned path. It then repoints the service through a
 * transaction with a readiness probe and a rollback to the previous path.
 */
using Hive.Core;
using System.Net.Http.Json;
using System.Text.Json;

namespace Hive.Vpn;

public static class ServiceUpdater
{
    private static string ManifestPath=>Path.Combine(ServiceFiles.Data,"service-update.json");
    private static string CandidatePath=>Path.Combine(ServiceFiles.Data,"service-update.exe");

    public static async Task<string> Prepare(Action stopService)
    {
        // One 80-second deadline covers the manifest request, the download request and every read
        // of the download.
        using var deadline=new CancellationTokenSource(TimeSpan.FromSeconds(80));
        var stop=deadline.Token;
        // With redirects disabled, every response comes from the configured base address.
        using var handler=new HttpClientHandler{AllowAutoRedirect=false};
        using var http=new HttpClient(handler){BaseAddress=new("https://updates.example/gateway/"),Timeout=TimeSpan.FromSeconds(80)};
        var manifest=await http.GetFromJsonAsync<SignedServiceUpdate>("downloads/service-update.json",Json.Options,stop)
            ??throw new InvalidDataException("VPN service update metadata is unavailable.");
        ServiceUpdateTrust.Verify(manifest,DateTimeOffset.UtcNow);
        // Version.Parse throws on a malformed version string instead of treating it as older.
        if(Version.Parse(manifest.Version)<=Version.Parse(ServiceFiles.Version))return "VPN service is up to date.";
        ServiceFiles.RejectLinks(ServiceFiles.Data);
        using var response=await http.GetAsync("downloads/"+manifest.FileName,HttpCompletionOption.ResponseHeadersRead,stop);response.EnsureSuccessStatusCode();
        // A fresh GUID name with FileMode.CreateNew means an existing file is never opened or
        // overwritten.
        var staging=Path.Combine(ServiceFiles.Data,"download-"+Guid.NewGuid().ToString("N")+".partial");
        try{
            await using(var input=await response.Content.ReadAsStreamAsync(stop))
            await using(var output=new FileStream(staging,FileMode.CreateNew,FileAccess.Write,FileShare.None))
            {
                var bytes=new byte[65536];long total=0;int read;
                while((read=await input.ReadAsync(bytes,stop))>0)
                {
                    // The size is checked before the chunk is written: with Size 1000 and two
                    // 600-byte reads, the total reaches 1200 on the second read and throws, and
                    // the finally block deletes the partial file.
                    total+=read;if(total>manifest.Size)throw new InvalidDataException("VPN service update exceeded its signed size.");
                    await output.WriteAsync(bytes.AsMemory(0,read),stop);
                }
                // Flushing to disk before verification makes the hash check read what is actually
                // stored.
                output.Flush(true);
            }
            await ServiceUpdateTrust.VerifyFile(manifest,staging,stop);
            // After the move the staging path no longer exists, so the finally delete only removes
            // a failed download.
            ServiceFiles.ProtectFile(staging);File.Move(staging,CandidatePath,true);
        }finally{if(File.Exists(staging))File.Delete(staging);}
        await ServiceFiles.WriteProtected(ManifestPath,JsonSerializer.SerializeToUtf8Bytes(manifest,Json.Options));
        var helper=Path.Combine(ServiceFiles.Data,"service-maintenance.exe");
        // The helper is a byte copy of the running executable, so Apply runs the same code from a
        // path in the data directory.
        await ServiceFiles.WriteProtected(helper,await File.ReadAllBytesAsync(Environment.ProcessPath!));
        using var process=System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(helper)
        {
            UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=ServiceFiles.Data,ArgumentList={"--service-maintenance"}
        })??throw new InvalidOperationException("Could not start VPN service maintenance.");
        stopService();
        return "Verified VPN service update is restarting.";
    }

    public static async Task Apply()
    {
        ServiceFiles.RequireAdministrator();ServiceFiles.RejectLinks(ServiceFiles.Data);
        // Only a process started from the helper path, compared case-insensitively, may apply an
        // update.
        if(!string.Equals(Path.GetFullPath(Environment.ProcessPath!),Path.Combine(ServiceFiles.Data,"service-maintenance.exe"),StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("Service maintenance must run from the protected installation directory.");
        var previous=ServiceInstallation.ValidateInstalledPath();
        var manifest=JsonSerializer.Deserialize<SignedServiceUpdate>(await File.ReadAllTextAsync(ManifestPath),Json.Options)
            ??throw new InvalidDataException("Missing signed service update.");
        ServiceUpdateTrust.Verify(manifest,DateTimeOffset.UtcNow);
        // The installed executable's folder name is taken as its version: a path under 2.1.0 with
        // a manifest of 2.1.0 is refused.
        if(Version.Parse(manifest.Version)<=Version.Parse(Path.GetFileName(Path.GetDirectoryName(previous)!)))
            throw new InvalidDataException("Refusing a service downgrade.");
        await ServiceUpdateTrust.VerifyFile(manifest,CandidatePath);
        var installed=ServiceFiles.Executable(manifest.Version);
        ServiceFiles.SecureDirectory(Path.GetDirectoryName(installed)!,true);
        File.Copy(CandidatePath,installed,true);ServiceFiles.ProtectFile(installed,true);
        // The copy in the installed location is hashed again, because it is the file the service
        // will actually run.
        await ServiceUpdateTrust.VerifyFile(manifest,installed);
        await ServiceUpgradeTransaction.Switch(ServiceInstallation.Stop,
            ()=>ServiceInstallation.Sc("config","HiveGatewayVpn","binPath=","\""+installed+"\""),
            ServiceInstallation.Start,
            async()=>{
                // Polls every half second for up to 35 seconds and succeeds only when the local
                // service is running and the broker reports the manifest's version.
                var deadline=DateTime.UtcNow.AddSeconds(35);
                while(DateTime.UtcNow<deadline){using var controller=new System.ServiceProcess.ServiceController("HiveGatewayVpn");await Task.Delay(500);
                    controller.Refresh();if(controller.Status==System.ServiceProcess.ServiceControllerStatus.Running&&controller.MachineName==".")
                    {var status=await BrokerClient.TryStatus();if(status?.Version==manifest.Version)return true;}}
                return false;
            },
            ()=>ServiceInstallation.Sc("config","HiveGatewayVpn","binPath=","\""+previous+"\""));
    }
}
