// Stand-in for HiveUserspace.exe, the site gateway's userspace WireGuard tunnel with NAT to the LAN.
// The real helper is no part of this repository and no package does its work; this one speaks its
// protocol with UserspaceGatewayProcess and forwards nothing. It reads the one configuration line,
// refuses one that lacks a key, endpoint, address or subnet with an error line, and otherwise reports
// ready (all counters zero) at once and every few seconds until its standard input closes.
using System.Text.Json;
using System.Text.Json.Nodes;

string? refusal = null;
try
{
    var config = JsonNode.Parse(Console.ReadLine() ?? "") as JsonObject;
    foreach (var name in new[] { "privateKey", "peerPublicKey", "endpoint", "address", "overlaySubnet", "lanSubnet" })
        if (string.IsNullOrWhiteSpace(config?[name]?.GetValue<string>())) refusal ??= "The gateway configuration lacks " + name + ".";
}
catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException)
{
    refusal = "The gateway configuration is not valid JSON.";
}
if (refusal is not null)
{
    Console.WriteLine(new JsonObject { ["error"] = refusal }.ToJsonString());
    return 1;
}
var status = new JsonObject { ["ready"] = true, ["lastHandshake"] = 0, ["tcp"] = 0, ["udp"] = 0, ["received"] = 0, ["sent"] = 0, ["rejected"] = 0 }.ToJsonString();
var output = new object();
void Report() { lock (output) Console.WriteLine(status); }
Report();
using var timer = new Timer(_ => Report(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
while (Console.ReadLine() is not null) { }
return 0;
