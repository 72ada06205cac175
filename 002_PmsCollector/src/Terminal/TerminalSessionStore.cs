using System.Text.Json;
using System.Security.Cryptography;

namespace PmsCollector.Terminal;

/// <summary>
/// One signed-in Obtafen Terminal user, as stored on this PC.
///
/// <c>UserId</c> doubles as the file name, so the same user always overwrites, and only ever one record
/// per user exists.
///
/// Tokens are kept as they are, encrypted at rest. They cannot be hashed: the PMS must be able to
/// re-present them on a later call.
/// </summary>
public sealed record TerminalSessionRecord(
    string UserId,
    string Email,
    string FullName,
    string SessionId,
    string AuthToken,
    string LocationToken,
    string SelectJson,
    long SavedAt,
    long ExpiresAt);

/// <summary>
/// The local credential store for Obtafen Terminal: it stores the signed-in user's session.
///
/// Records live in:
///
///     %LOCALAPPDATA%\PiaCompanion\sessions\{userId}.bin
///
/// encrypted with Windows Data Protection (DPAPI, per-user).
/// </summary>
public sealed class TerminalSessionStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly string _directory;

    /// <summary>
    /// Pass a directory to override the default location (used by tests, where <c>%LOCALAPPDATA%</c>
    /// belongs to the machine running them).
    /// </summary>
    public TerminalSessionStore(string? directory = null)
    {
        // The directory is created up front so List and Clear can enumerate it without checking
        // that it exists.
        _directory = directory ?? Path.Combine(TerminalWebView2.CompanionDataRoot, "sessions");
        Directory.CreateDirectory(_directory);
    }

    /// <summary>The stored record for a user, or <c>null</c> when there is none (or the one on disk is past its expiry).</summary>
    public TerminalSessionRecord? Load(string userId)
    {
        var path = PathFor(userId);
        // An id that cannot name a file is treated the same as no record, so Load never throws for
        // bad ids.
        if (path is null || !File.Exists(path)) return null;

        TerminalSessionRecord? record;
        try
        {
            record = JsonSerializer.Deserialize<TerminalSessionRecord>(
                ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser), Json);
        }
        catch (CryptographicException)
        {
            // DPAPI CurrentUser: a file copied from another Windows account or PC fails to decrypt
            // here and is then deleted below.
            record = null;    // tampered, or encrypted under another user / machine
        }
        catch (JsonException)
        {
            record = null;
        }

        // Unreadable and expired records are both deleted on read, so the directory cleans itself
        // as it is used.
        if (record is null || IsExpired(record))
        {
            File.Delete(path);
            return null;
        }

        return record;
    }

    /// <summary>Every record on this PC that is still inside its expiry window, newest save first.</summary>
    public IReadOnlyList<TerminalSessionRecord> List()
    {
        var records = new List<TerminalSessionRecord>();
        foreach (var file in Directory.EnumerateFiles(_directory, "*.bin"))
        {
            // The file name is run back through Load, so a file whose name is not a valid id is
            // skipped and never deleted here.
            var record = Load(Path.GetFileNameWithoutExtension(file));
            if (record is not null) records.Add(record);
        }
        // Sorted by SavedAt with the newest first; records with equal SavedAt keep no guaranteed
        // order.
        return records.OrderByDescending(r => r.SavedAt).ToArray();
    }

    /// <summary>
    /// Store a record, overwriting whatever that user had before.
    ///
    /// Because the file is keyed by <c>UserId</c> alone, signing the same account in again — after
    /// signing out, or after being revoked and logging back in — replaces the old record rather than
    /// leaving a second one behind.
    /// </summary>
    public void Save(TerminalSessionRecord record)
    {
        // Throws rather than returning false, since losing a session silently would look like a
        // successful sign-in.
        var path = PathFor(record.UserId) ?? throw new ArgumentException($"Unstorable user id '{record.UserId}'.", nameof(record));
        var cipher = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(record, Json), null, DataProtectionScope.CurrentUser);
        // Overwrites any existing file for this user, which keeps the store at one record per
        // user.
        File.WriteAllBytes(path, cipher);
    }

    public bool Delete(string userId)
    {
        var path = PathFor(userId);
        if (path is null || !File.Exists(path)) return false;
        File.Delete(path);
        return true;
    }

    /// <summary>Remove every stored session.</summary>
    public int Clear()
    {
        var count = 0;
        // Deletes every .bin file, including ones Load would have rejected, and returns the count
        // removed.
        foreach (var file in Directory.EnumerateFiles(_directory, "*.bin"))
        {
            File.Delete(file);
            count++;
        }
        return count;
    }

    /// <summary>
    /// Both values are Unix milliseconds; a record becomes expired at the exact ExpiresAt instant,
    /// not one tick later.
    /// </summary>
    private static bool IsExpired(TerminalSessionRecord record) =>
        DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() >= record.ExpiresAt;

    /// <summary>The file for a user, or <c>null</c> when the id could not safely name one.</summary>
    private string? PathFor(string userId)
    {
        // The id is server-issued, but it still becomes a file name, so it must never be a path.
        if (userId.Length == 0 || !userId.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')) return null;
        // Letters, digits, '-' and '_' only, so "..", separators and drive letters can never reach
        // Path.Combine.
        return Path.Combine(_directory, userId + ".bin");
    }
}
