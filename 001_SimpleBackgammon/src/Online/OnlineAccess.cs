/*
 * Keeps the player's online access tokens on disk. The active token and a short newest-first list
 * of accounts are encrypted with Windows DPAPI under the persistent data folder. Readable JSON ID
 * files go to a separate folder where the player can find them. Protect is the only encryption
 * path, used by Load, Save, LoadAccounts and SaveAccounts, and their writes go to a .tmp file that
 * then replaces or becomes the target. Tokens are checked as 64 lowercase hex characters before
 * they are stored or returned. Outside Windows the encrypted stores are skipped, so Load returns
 * null and LoadAccounts an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace SimpleBackgammon.Online {
public static class OnlineAccess {
    /// <summary>
    /// Cap on cached accounts; UpsertAccount trims the list to this length after putting the newest
    /// entry at the front.
    /// </summary>
    public const int MaxAccounts = 5;
    private const string IdFileExtension = ".sbgid";

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Blob {
        public int Length;
        public IntPtr Data;
    }

    /// <summary>
    /// DPAPI encryption is bound to the current Windows user, and the output buffer is allocated by
    /// the system, so it must be released with LocalFree.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref Blob input, string description,
        IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, out Blob output);

    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(ref Blob input, IntPtr description,
        IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, out Blob output);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);

    /// <summary>
    /// The crypt32 calls exist only on Windows, so on every other platform the access and account
    /// stores are skipped.
    /// </summary>
    public static bool Persistent =>
        Application.platform == RuntimePlatform.WindowsPlayer ||
        Application.platform == RuntimePlatform.WindowsEditor;

    /// <summary>
    /// File holding the encrypted active token; AccountsPathName below shares its folder.
    /// </summary>
    private static string PathName => Path.Combine(Application.persistentDataPath,
        "Online", "access.bin");

    private static string AccountsPathName => Path.Combine(Application.persistentDataPath,
        "Online", "accounts.bin");

    /// <summary>
    /// Runs one DPAPI call in either direction. It copies the managed bytes into unmanaged memory,
    /// encrypts or decrypts them, and copies the system-allocated result back. Both buffers are
    /// freed in finally, the output only if the call filled it, so a failed call throws IOException
    /// without leaking either buffer.
    /// </summary>
    private static byte[] Protect(byte[] data, bool encrypt) {
        var input = new Blob {
            Length = data.Length,
            Data = Marshal.AllocHGlobal(data.Length)
        };
        var output = new Blob();
        try {
            Marshal.Copy(data, 0, input.Data, data.Length);
            var ok = encrypt
                ? CryptProtectData(ref input, "Simple Backgammon account",
                    IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, out output)
                : CryptUnprotectData(ref input, IntPtr.Zero,
                    IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, out output);
            // Data written by another Windows user fails to decrypt here and surfaces as
            // IOException, which the loading methods catch.
            if (!ok) throw new IOException("Credential protection failed.");
            var result = new byte[output.Length];
            Marshal.Copy(output.Data, result, 0, result.Length);
            return result;
        } finally {
            Marshal.FreeHGlobal(input.Data);
            if (output.Data != IntPtr.Zero) LocalFree(output.Data);
        }
    }

    public static string Load() {
        if (!Persistent || !File.Exists(PathName)) return null;
        try {
            var token = Encoding.UTF8.GetString(Protect(File.ReadAllBytes(PathName), false));
            // Decrypted bytes that are not a 64-character lowercase hex token count as no token
            // rather than as an error.
            return Protocol.Hex(token, 64) ? token : null;
        } catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException) {
            Debug.LogWarning("Online access could not be restored.");
            return null;
        }
    }

    /// <summary>
    /// Acts only when the token on disk is still the one passed in, so a newer login is not
    /// discarded. The file is moved aside under a unique .rejected- name rather than deleted. Cache
    /// removal errors are swallowed so they cannot undo the move.
    /// </summary>
    public static void Reject(string token) {
        if (!Persistent || Load() != token) return;
        File.Move(PathName, PathName + ".rejected-" + Guid.NewGuid().ToString("N"));
        try { RemoveAccount(token); } catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException) {}
    }

    // Only the active marker: the account list and local IDs stay.
    public static void ClearActive() {
        if (!Persistent || !File.Exists(PathName)) return;
        try {
            File.Delete(PathName);
        } catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException) {
            Debug.LogWarning("Active online access could not be cleared.");
        }
    }

    /// <summary>
    /// Validation runs before the platform check, so a bad token throws on every platform.
    /// </summary>
    public static void Save(string token) {
        if (!Protocol.Hex(token, 64)) throw new ArgumentException("Invalid access token.");
        if (!Persistent) return;
        Directory.CreateDirectory(Path.GetDirectoryName(PathName));
        var temporary = PathName + ".tmp";
        File.WriteAllBytes(temporary, Protect(Encoding.UTF8.GetBytes(token), true));
        // File.Replace swaps the temporary file in over the old one; Move is used the first time,
        // because Replace needs an existing target.
        if (File.Exists(PathName)) File.Replace(temporary, PathName, null, true);
        else File.Move(temporary, PathName);
    }

    [Serializable]
    public sealed class AccountEntry {
        public string token = "";
        public string name = "";
        public string code = "";
    }

    /// <summary>
    /// Wrapper object, because JsonUtility cannot serialize a bare array or list at the top level.
    /// </summary>
    [Serializable]
    private sealed class AccountList {
        public AccountEntry[] items = Array.Empty<AccountEntry>();
    }

    public static List<AccountEntry> LoadAccounts() {
        if (!Persistent || !File.Exists(AccountsPathName))
            return new List<AccountEntry>();
        try {
            var json = Encoding.UTF8.GetString(Protect(File.ReadAllBytes(AccountsPathName), false));
            var list = JsonUtility.FromJson<AccountList>(json);
            // A null result or a null items array yields an empty list; malformed JSON raises
            // ArgumentException, which is caught below.
            return new List<AccountEntry>(list?.items ?? Array.Empty<AccountEntry>());
        } catch (Exception exception) when (exception is IOException ||
            exception is UnauthorizedAccessException || exception is ArgumentException) {
            Debug.LogWarning("Cached accounts could not be restored.");
            return new List<AccountEntry>();
        }
    }

    private static void SaveAccounts(List<AccountEntry> accounts) {
        if (!Persistent) return;
        Directory.CreateDirectory(Path.GetDirectoryName(AccountsPathName));
        var temporary = AccountsPathName + ".tmp";
        var json = JsonUtility.ToJson(new AccountList { items = accounts.ToArray() });
        File.WriteAllBytes(temporary, Protect(Encoding.UTF8.GetBytes(json), true));
        if (File.Exists(AccountsPathName)) File.Replace(temporary, AccountsPathName, null, true);
        else File.Move(temporary, AccountsPathName);
    }

    // Local cache of own accounts; up to MaxAccounts are kept.
    public static void UpsertAccount(string token, string name, string code) {
        // Invalid tokens are ignored here without an error, unlike Save, which throws.
        if (!Protocol.Hex(token, 64) || !Persistent) return;
        try {
            var accounts = LoadAccounts();
            // Removing any older entry first keeps each token once and moves it to the front. For
            // example, with five entries and a new token the insert makes six, and RemoveRange
            // drops the oldest one at index 5.
            accounts.RemoveAll(a => a.token == token);
            accounts.Insert(0, new AccountEntry { token = token, name = name ?? "", code = code ?? "" });
            if (accounts.Count > MaxAccounts) accounts.RemoveRange(MaxAccounts, accounts.Count - MaxAccounts);
            SaveAccounts(accounts);
        } catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException) {
            Debug.LogWarning("Account cache could not be updated.");
        }
    }

    /// <summary>
    /// Unlike UpsertAccount, save failures reach the caller; Reject catches them.
    /// </summary>
    public static void RemoveAccount(string token) {
        if (!Persistent) return;
        var accounts = LoadAccounts();
        // The file is rewritten only when an entry was actually removed.
        if (accounts.RemoveAll(a => a.token == token) > 0) SaveAccounts(accounts);
    }

    public static string IdFolder {
        get {
            // Desktop platforms use the user's Documents folder; all others fall back to the app's
            // persistent data path.
            var isPC = Application.platform == RuntimePlatform.WindowsPlayer ||
                       Application.platform == RuntimePlatform.WindowsEditor ||
                       Application.platform == RuntimePlatform.OSXPlayer ||
                       Application.platform == RuntimePlatform.OSXEditor ||
                       Application.platform == RuntimePlatform.LinuxPlayer ||
                       Application.platform == RuntimePlatform.LinuxEditor;
            var root = isPC
                ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                : Application.persistentDataPath;
            return Path.Combine(root, "Simple Backgammon", "Spieler-IDs");
        }
    }

    [Serializable]
    public sealed class IdFilePayload {
        public string token = "";
        public string code = "";
        public string name = "";
    }

    public sealed class IdFileEntry {
        public string Path = "";
        public IdFilePayload Data;
    }

    /// <summary>
    /// Replaces each character the file system rejects with an underscore, then trims surrounding
    /// spaces; for example "A/B " becomes "A_B".
    /// </summary>
    private static string SanitizeFileName(string name) {
        foreach (var invalid in Path.GetInvalidFileNameChars()) name = name.Replace(invalid, '_');
        return name.Trim();
    }

    // One readable .sbgid file per ID.
    public static string SaveIdFile(string token, string code, string name) {
        if (!Protocol.Hex(token, 64)) throw new ArgumentException("Invalid access token.");
        Directory.CreateDirectory(IdFolder);
        // The name is the code, or "Konto" when no code is given, plus " - name" when a name
        // exists; code AB12 with name Guest gives "AB12 - Guest.sbgid". A file with the same name
        // is overwritten.
        var file = SanitizeFileName(string.IsNullOrEmpty(code) ? "Konto" : code) +
                   (string.IsNullOrEmpty(name) ? "" : " - " + SanitizeFileName(name)) + IdFileExtension;
        var path = Path.Combine(IdFolder, file);
        // Stored as indented plain JSON rather than through Protect, so it can be read on any
        // platform.
        var json = JsonUtility.ToJson(new IdFilePayload { token = token, code = code ?? "", name = name ?? "" }, true);
        File.WriteAllText(path, json);
        return path;
    }

    /// <summary>
    /// Scans only the top level of IdFolder for .sbgid files. A missing folder gives an empty list,
    /// and a file that fails to read or parse is skipped with a warning.
    /// </summary>
    public static List<IdFileEntry> ListIdFiles() {
        var result = new List<IdFileEntry>();
        if (!Directory.Exists(IdFolder)) return result;
        foreach (var file in Directory.GetFiles(IdFolder, "*" + IdFileExtension)) {
            try {
                var data = JsonUtility.FromJson<IdFilePayload>(File.ReadAllText(file));
                // Files whose token is not 64 lowercase hex characters are dropped without a
                // warning.
                if (data != null && Protocol.Hex(data.token, 64))
                    result.Add(new IdFileEntry { Path = file, Data = data });
            } catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is ArgumentException) {
                Debug.LogWarning("Player ID file could not be read: " + file);
            }
        }
        return result;
    }
}
}
