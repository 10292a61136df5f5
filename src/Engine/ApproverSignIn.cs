using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;

namespace Dordatra.Engine;

/// <summary>
/// Lets an approver ratify a run with their own Windows account instead of the shared approval password: the account
/// signs in with Windows, and it must be a member of the approvers group (<see cref="Approval.ApproverGroup"/>).
/// Windows only.
/// </summary>
public static class ApproverSignIn
{
    /// <summary>Whether an approver can be checked with Windows on this computer, and why not when not.</summary>
    public sealed record State(bool Usable, string Why);

    /// <summary>Whether the approvers group (by default the one <see cref="Approval.ApproverGroup"/> names) is a group
    /// Windows knows on this computer.</summary>
    public static State Read(string? group = null)
    {
        group ??= Approval.ApproverGroup();
        try
        {
            new NTAccount(group).Translate(typeof(SecurityIdentifier));
            return new State(true, "An approver signs in with Windows as a member of the approvers group '" + group + "'.");
        }
        catch (SystemException)
        {
            return new State(false, "The approvers group '" + group + "' is not known to Windows on this computer, so an approver cannot sign in.");
        }
    }

    /// <summary>Signs the account in with Windows (<c>DOMAIN\user</c>, or a UPN) and checks that it is a member of
    /// <paramref name="group"/>. On true, <paramref name="who"/> is the account's Windows name; on false,
    /// <paramref name="why"/> is the sentence to show.</summary>
    public static bool Check(string user, SecureString password, string group, out string who, out string why)
    {
        who = "";
        why = "";
        string? domain = null;
        var name = user;
        int slash = user.IndexOf('\\');
        if (slash >= 0)
        {
            domain = user[..slash];
            name = user[(slash + 1)..];
        }
        // The password is copied out only for the call and wiped straight after it.
        var text = Marshal.SecureStringToGlobalAllocUnicode(password);
        var token = IntPtr.Zero;
        try
        {
            if (!LogonUserW(name, domain, text, LogonNetwork, ProviderDefault, out token))
            {
                why = "Windows did not accept the account '" + user + "' with that password.";
                return false;
            }
            using var id = new WindowsIdentity(token);
            if (!new WindowsPrincipal(id).IsInRole(group))
            {
                why = id.Name + " is not a member of the approvers group '" + group + "'.";
                return false;
            }
            who = id.Name;
            return true;
        }
        finally
        {
            Marshal.ZeroFreeGlobalAllocUnicode(text);
            if (token != IntPtr.Zero) CloseHandle(token);
        }
    }

    private const int LogonNetwork = 3, ProviderDefault = 0;

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LogonUserW(string user, string? domain, IntPtr password, int logonType, int provider, out IntPtr token);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool CloseHandle(IntPtr handle);
}
