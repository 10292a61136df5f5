using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;

namespace Dordatra.Engine;

/// <summary>
/// What stays in memory for the finished session. A password is NEVER stored in this
/// application's settings — only the user name, and the password
/// only as a DPAPI blob that cannot be decrypted outside this Windows account.
/// </summary>
public sealed record SignIn(string User, string Blob)
{
    /// <summary>Encrypt immediately and zero the intermediate copies.</summary>
    public static SignIn From(string user, SecureString password) => new(user, Protect(password));

    static string Protect(SecureString password)
    {
        IntPtr raw = Marshal.SecureStringToGlobalAllocUnicode(password);
        // UTF-16 uses two bytes per character, matching the unmanaged copy.
        byte[] bytes = new byte[password.Length * 2];
        try
        {
            Marshal.Copy(raw, bytes, 0, bytes.Length);
            // No extra entropy, so only the CurrentUser scope binds the blob. Hex doubles the
            // size: a 200-byte blob gives 400 characters.
            return Convert.ToHexString(ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser)).ToLowerInvariant();
        }
        finally
        {
            // Both plaintext copies, managed and unmanaged, are zeroed even if Protect throws.
            Array.Clear(bytes);
            Marshal.ZeroFreeGlobalAllocUnicode(raw);
        }
    }
}

/// <summary>One cluster or host (for a virtual machine: its host, or host group), with the datacenter it sits in.
/// CpuTotal/Used and MemTotal/Used ride along so a table can show how full each current host is —
/// left zero for context-only hosts, which nothing is chosen FROM.</summary>
public sealed record LookupRow(string Name, string Detail, string Server, string Datacenter = "",
    string Cluster = "", string State = "", string Image = "", string RuleImage = "",
    double CpuTotal = 0, double CpuUsed = 0, double MemTotal = 0, double MemUsed = 0);
