/*
 * Builds the security descriptor for the service's named pipe: a protected access list holding an
 * explicit deny of full control for network logons, full control for the local system account, and
 * a narrower connect set for interactive logons.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace RalmeRo.Service.Ipc;

/// <summary>
/// IPC-канал сервиса: <b>локальный SYSTEM</b> — полный доступ, <b>интерактивные пользователи</b> —
/// только подключение, <b>сетевой доступ запрещён явным Deny</b>.
/// </summary>
internal static class PipeSecurityFactory
{
    public static PipeSecurity Create()
    {
        var sec = new PipeSecurity();
        // Protecting the list drops inherited entries, so only the three rules added below decide
        // access.
        sec.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

        // The deny is meant to win over the allows below, so neither allow opens the pipe to
        // network callers.
        sec.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Deny));

        sec.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));

        // This set leaves out CreateNewInstance, ChangePermissions, TakeOwnership and Delete, so
        // interactive users can read, write and query the pipe but cannot create another server
        // instance or alter its security.
        sec.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
            PipeAccessRights.ReadData
            | PipeAccessRights.WriteData
            | PipeAccessRights.ReadExtendedAttributes
            | PipeAccessRights.WriteExtendedAttributes
            | PipeAccessRights.ReadAttributes
            | PipeAccessRights.WriteAttributes
            | PipeAccessRights.ReadPermissions
            | PipeAccessRights.Synchronize,
            AccessControlType.Allow));
        return sec;
    }
}
