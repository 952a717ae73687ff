/*
 * Creates the service's locked-down named pipe and identifies who connected to it by impersonating
 * the client.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Hive.Vpn;

public static class NativePipe
{
    /// <summary>One pipe instance that only the owner account and LocalSystem may open, local callers only.</summary>
    public static NamedPipeServerStream CreateServer(string name, string ownerSid)
    {
        var security = new PipeSecurity();
        // Inherited rules are dropped, so only the rules added below apply.
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(ownerSid), PipeAccessRights.ReadWrite | PipeAccessRights.Synchronize, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        // Deny rules outrank allow rules, so a network logon is refused even under the owner
        // account.
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
        // There is one instance, and with FirstPipeInstance, creation fails if the name already
        // exists.
        return NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance, 0, 0, security);
    }

    /// <summary>The connected client's account, read from its token while impersonating it.</summary>
    public static string CallerSid(NamedPipeServerStream pipe)
    {
        string? sid = null;
        pipe.RunAsClient(() =>
        {
            // Inside RunAsClient the current identity is the caller's token, and Query access is
            // enough to read its user.
            using var identity = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
            sid = identity.User?.Value;
        });
        return sid ?? throw new UnauthorizedAccessException("The VPN service caller could not be identified.");
    }
}
