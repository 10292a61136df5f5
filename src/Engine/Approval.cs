using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace Dordatra.Engine;

/// <summary>
/// The shared approval password a <em>run</em> asks for before anything is downloaded or executed: a single
/// hash of the password, stored where only an administrator can write it. It is <b>not</b> time-limited and
/// <b>not</b> per user: whoever was told the current password may ratify a run, and the password stands
/// until an approver sets it again with the script below.
///
/// <para>The file lives at <c>%ProgramData%\CP Midrange Patching Tool\approval.json</c>. Since ordinary
/// users may create folders and files under <c>%ProgramData%</c>, the folder <em>and</em> the file must each
/// be owned by Administrators or <c>SYSTEM</c> and have no write rule for anyone else. A file that fails that
/// check is treated as unusable, so a planted one cannot be used.</para>
///
/// <para>The file may also name an approver group (<see cref="ApproverGroup"/>); it is kept for the record
/// only and is not consulted when a password is checked.</para>
/// </summary>
public static class Approval
{
    /// <summary>The only derivation this code will verify against (a hash stored under any other is not one it can check).</summary>
    public const string Kdf = "PBKDF2-HMAC-SHA256";

    /// <summary>The length of a PBKDF2-SHA256 output, in bytes.</summary>
    private const int HashBytes = 32;

    /// <summary>The smallest salt it will verify against.</summary>
    private const int MinSalt = 16;

    /// <summary>Bounds on the stored work factor, so a tampered value cannot make a check effectively hang.</summary>
    private const int MinIterations = 100_000, MaxIterations = 10_000_000;

    /// <summary>What an approver runs (as administrator) to set the approval password.</summary>
    public const string SetUpScript = @"tools\Set-ApprovalPassword.ps1";

    /// <summary>The filesystem rights that mean <em>write something or re-aim it</em> — everything except reading, executing, listing a folder and waiting on a file. The folder the file sits in is checked against the same set as the file.</summary>
    /// <remarks>Note <c>WriteData</c> is the same bit as <c>CreateFiles</c> and <c>AppendData</c> the same as <c>CreateDirectories</c>, so the one set covers both a file and a folder.</remarks>
    private const FileSystemRights Writes = FileSystemRights.CreateFiles | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes
                                          | FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.WriteAttributes | FileSystemRights.Delete
                                          | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;

    /// <summary>The administrators' group, resolved as its well-known SID (so a machine in another language still compares equal to a rule written against it).</summary>
    private static readonly SecurityIdentifier Admins = new(WellKnownSidType.BuiltinAdministratorsSid, null);

    /// <summary>The local <c>SYSTEM</c> account, the other identity allowed to own or change the file. Named with a trailing underscore only to avoid clashing with the <c>System</c> namespace.</summary>
    private static readonly SecurityIdentifier System_ = new(WellKnownSidType.LocalSystemSid, null);

    /// <summary>Where the approver set-up keeps it.</summary>
    public static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CP Midrange Patching Tool", "approval.json");

    /// <summary>
    /// Whether this machine has been set up to run patching at all (a usable approver password) and, if so,
    /// since when (the <c>Set</c> UTC instant, as a local time).
    /// </summary>
    public static State Read() => Load(out _);

    /// <summary>Reads, checks and summarises the approval file, once (the stored hash comes back only with a usable state; otherwise it is <c>null</c>).</summary>
    /// <remarks>Every way it can fail to be a proper file from the set-up script is reported as unusable (so an unsafe file is reported rather than used). A missing file is "not set up" and every other failure names what is wrong.</remarks>
    private static State Load(out Stored? stored)
    {
        stored = null;
        var path = FilePath;
        try
        {
            if (!File.Exists(path))
            {
                return new State(false, "No approval password is set up on this machine. An approver sets it once with " + SetUpScript + ", run as administrator.", default);
            }
            // The ownership and write rules are checked before the file is parsed, so nothing in a
            // file that fails them is ever read into a state.
            var problem = Unsafe(path);
            if (problem is not null)
            {
                return new State(false, problem, default);
            }
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            // A missing or null Kdf becomes an empty string and fails the Kdf compare below. A
            // non-string value throws InvalidOperationException, which is caught and reported as
            // unreadable.
            var kdf = root.TryGetProperty("Kdf", out var k) ? k.GetString() ?? "" : "";
            // A missing or non-integer work factor becomes 0, which is below MinIterations, so the
            // file is rejected rather than checked with a zero work factor.
            var iterations = root.TryGetProperty("Iterations", out var i) && i.TryGetInt32(out var iv) ? iv : 0;
            // A missing salt becomes an empty array and fails the MinSalt test. Text that is not
            // Base64 throws FormatException, which is caught.
            var salt = root.TryGetProperty("Salt", out var s) ? Convert.FromBase64String(s.GetString() ?? "") : [];
            var hash = root.TryGetProperty("Hash", out var h) ? Convert.FromBase64String(h.GetString() ?? "") : [];
            // A missing or unparseable Set does not make the file unusable; it only leaves the
            // time at default. With RoundtripKind, a trailing "Z" keeps the value as UTC before
            // ToLocalTime converts it.
            var set = root.TryGetProperty("Set", out var se) && DateTime.TryParse(se.GetString(), CultureInfo.InvariantCulture,
                                                                                  DateTimeStyles.RoundtripKind, out var setWhen)
                          ? setWhen.ToLocalTime()
                          : default;

            // This applies only when all three hash fields are absent and the group is present. A
            // file that has some hash fields but not others falls through to the shape check
            // below.
            if (kdf.Length == 0 && hash.Length == 0 && salt.Length == 0 && root.TryGetProperty("ApproverGroup", out _))
            {
                // The older, hashless file that only named the group: not set up for this, and said so the same way.
                return new State(false, "No approval password is set up on this machine. An approver sets it once with " + SetUpScript + ", run as administrator.", default);
            }
            // Every field must pass at once. For example, Iterations 50_000, a 12-byte salt or a
            // 31-byte hash each rejects the whole file.
            if (kdf != Kdf || iterations < MinIterations || iterations > MaxIterations
                || salt.Length < MinSalt || hash.Length != HashBytes)
            {
                return new State(false, "The approval set up on this machine cannot be used: its file is not one " + SetUpScript + " wrote. An approver sets it again with that script.", default);
            }
            stored = new Stored(iterations, salt, hash, set);
            return new State(true, "", set);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or FormatException or InvalidOperationException or SecurityException)
        {
            // Only these exception types become an unusable state. Any other exception propagates
            // to the caller.
            return new State(false, "The approval set up on this machine could not be read: " + ex.Message, default);
        }
    }

    /// <summary>The approver group named in the approval file, or the default one when the file is missing, unsafe, unreadable or names none.</summary>
    public static string ApproverGroup()
    {
        try
        {
            var path = FilePath;
            // The same safety check as Load applies here, so a group name from a planted or
            // writable file is never returned.
            if (!File.Exists(path) || Unsafe(path) is not null)
            {
                return "DORDATRA-Upgrade-Approvers";
            }
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            // A group that is not a string, or that is empty or only spaces after trimming, falls
            // back to the default name.
            return doc.RootElement.TryGetProperty("ApproverGroup", out var g) && g.ValueKind == JsonValueKind.String && g.GetString()?.Trim() is { Length: > 0 } name
                 ? name
                 : "DORDATRA-Upgrade-Approvers";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or SecurityException)
        {
            return "DORDATRA-Upgrade-Approvers";
        }
    }

    /// <summary>Checks a password against the approval file, with the reason a failure is a failure.</summary>
    /// <remarks>The hash compare is constant-time (<see cref="CryptographicOperations.FixedTimeEquals"/>), and the password is copied out of the <see cref="SecureString"/> as UTF-8 and the copies wiped.</remarks>
    public static bool Check(SecureString password, out string why)
    {
        // Loaded here rather than handed in, so the password is weighed against the machine's current file and not a cached account of it.
        var state = Load(out var stored);
        // Stored is set only on the usable path, so the null test matches Usable. Both are tested
        // so the compiler knows stored is non-null below.
        if (!state.Usable || stored is null)
        {
            why = state.Why;
            return false;
        }
        var utf8 = Utf8(password);
        // This starts as an empty array so the finally block can zero it even when Pbkdf2 throws
        // before assigning.
        var derived = Array.Empty<byte>();
        try
        {
            // Load guarantees the stored hash is HashBytes long, so the derived and stored hashes
            // always have equal lengths for the compare.
            derived = Rfc2898DeriveBytes.Pbkdf2(utf8, stored.Salt, stored.Iterations, HashAlgorithmName.SHA256, HashBytes);
            var ok = CryptographicOperations.FixedTimeEquals(derived, stored.Hash);
            why = ok ? "" : "That is not the approval password. Nothing was started.";
            return ok;
        }
        finally
        {
            // The UTF-8 copy and the derived bytes are wiped on both success and failure.
            CryptographicOperations.ZeroMemory(utf8);
            CryptographicOperations.ZeroMemory(derived);
        }
    }

    /// <summary>The password's UTF-8 bytes, with the intermediates that held it in the clear zeroed.</summary>
    private static byte[] Utf8(SecureString password)
    {
        var ptr = IntPtr.Zero;
        // The array is sized from Length, which counts UTF-16 chars, the same unit the unmanaged
        // copy below holds.
        var chars = new char[password.Length];
        try
        {
            ptr = Marshal.SecureStringToGlobalAllocUnicode(password);
            Marshal.Copy(ptr, chars, 0, chars.Length);
            return Encoding.UTF8.GetBytes(chars);
        }
        finally
        {
            // The managed char copy is cleared before the unmanaged buffer is freed. The pointer
            // test covers the case where the marshal call threw before allocating.
            Array.Clear(chars);
            if (ptr != IntPtr.Zero)
            {
                Marshal.ZeroFreeGlobalAllocUnicode(ptr);
            }
        }
    }

    /// <summary>What is wrong with this file or the folder it sits in, if anything (<c>null</c> = nothing found).</summary>
    /// <remarks>The folder is checked as well as the file, since the folder's own permissions govern whether a file inside it can be <em>replaced</em>. For each, the owner is checked first, then the write rules.</remarks>
    private static string? Unsafe(string path)
    {
        // Every rejection ends with the same instruction to the operator.
        const string LeaveItToAdmins = " An approver sets it again with " + SetUpScript + ", run as administrator.";
        const string Lead = "The approval set up on this machine cannot be used: ";
        var folder = Path.GetDirectoryName(path);
        if (folder is not null)
        {
            // The folder is checked first, because whoever may write the folder can replace the
            // file inside it even when the file itself is locked down.
            switch (NotAdministrators(new DirectoryInfo(folder).GetAccessControl(
                       AccessControlSections.Access | AccessControlSections.Owner)))
            {
                case "owner":
                    return Lead + "its folder was not made an administrator's." + LeaveItToAdmins;
                case "write":
                    return Lead + "its folder can be changed by accounts that are not administrators." + LeaveItToAdmins;
            }
        }
        switch (NotAdministrators(new FileInfo(path).GetAccessControl(
                   AccessControlSections.Access | AccessControlSections.Owner)))
        {
            case "owner":
                return Lead + "its file was not put there by an administrator." + LeaveItToAdmins;
            case "write":
                return Lead + "its file can be changed by accounts that are not administrators." + LeaveItToAdmins;
            default:
                return null;
        }
    }

    /// <summary><c>"owner"</c>, <c>"write"</c> or <c>null</c> for one object's security: an owner other than Administrators or <c>SYSTEM</c>, then any allow rule — direct or inherited — that grants a write right to anyone else (an identity that is not a SID counts as someone else). Inherit-only rules and deny rules do not count.</summary>
    private static string? NotAdministrators(FileSystemSecurity acl)
    {
        // An owner that cannot be read as a SID is treated as a wrong owner.
        if (acl.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier is not { } owner ||
            (!owner.Equals(Admins) && !owner.Equals(System_)))
        {
            return "owner";
        }
        // Both explicit and inherited rules are enumerated, since an inherited write grant affects
        // the file just as much as an explicit one.
        foreach (FileSystemAccessRule rule in acl.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            // Inherit-only rules are skipped because they apply to children and not to this
            // object. Deny rules are skipped because only grants are looked for. An identity that
            // is not a SID counts as someone else.
            if (rule.AccessControlType == AccessControlType.Allow
                && (rule.FileSystemRights & Writes) != 0
                && (rule.PropagationFlags & PropagationFlags.InheritOnly) == 0
                && (rule.IdentityReference is not SecurityIdentifier sid
                    || (!sid.Equals(Admins) && !sid.Equals(System_))))
            {
                return "write";
            }
        }
        return null;
    }

    /// <summary>Whether the machine is set up to run patching, why not if it is not, and the file's set time: what <see cref="Read"/> returns. The password itself is not part of it; it is taken where it is checked, in <see cref="Check"/>.</summary>
    public sealed record State(bool Usable, string Why, DateTime Set);

    /// <summary>The verified contents of a usable approval file: the work factor, salt and hash to check a password against, and when it was set.</summary>
    private sealed record Stored(int Iterations, byte[] Salt, byte[] Hash, DateTime Set);
}
