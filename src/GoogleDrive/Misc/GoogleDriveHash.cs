/*
 * Checks whether a local file matches a set of remote hash strings, and picks the first non-blank
 * remote hash. IsSameFile reads the whole file into memory, then tries SHA-1, CRC32, SHA-256 and
 * QuickXor in that order. Each check runs only when its remote value is non-empty, and the first
 * case-insensitive match of the lower-case hex digest returns true. GetFirstValidHash walks the
 * same order but only reads the strings.
 */
using Microsoft.Graph;

using System.Security.Cryptography;

namespace CloudProviders.GoogleDrive.Misc;
public static class GoogleDriveHash
{
    private static string Sha1(byte[] data)
    {
        byte[] hash = SHA1.Create().ComputeHash(data);
        // Each byte becomes two lower-case hex digits, so 0x0A gives "0a"; the same formatting is
        // used by all four digest helpers.
        return string.Concat(hash.Select(b => b.ToString("x2")));
    }
    private static string Crc32(byte[] data)
    {
        Crc32 crc32 = new Crc32();
        byte[] hash = crc32.ComputeHash(data);
        return string.Concat(hash.Select(b => b.ToString("x2")));
    }
    private static string Sha256(byte[] data)
    {
        byte[] hash = SHA256.Create().ComputeHash(data);
        return string.Concat(hash.Select(b => b.ToString("x2")));
    }
    private static string QuickXor(byte[] data)
    {
        QuickXorHash quickXor = new QuickXorHash();
        byte[] hash = quickXor.ComputeHash(data);
        return string.Concat(hash.Select(b => b.ToString("x2")));
    }

    /// <summary>
    /// Returns false when the file is missing or when no supplied hash matches. A mismatch on one
    /// hash does not stop the next one from being tried, so one matching algorithm is enough.
    /// </summary>
    public static bool IsSameFile(string file, Hashes hashes)
    {
        if (!System.IO.File.Exists(file))
            return false;

        byte[] data = System.IO.File.ReadAllBytes(file);

        if (!string.IsNullOrEmpty(hashes.Sha1Hash))
            if (Sha1(data).ToLower() == hashes.Sha1Hash.ToLower()) return true;

        if (!string.IsNullOrEmpty(hashes.Crc32Hash))
            if (Crc32(data).ToLower() == hashes.Crc32Hash.ToLower()) return true;

        if (!string.IsNullOrEmpty(hashes.Sha256Hash))
            if (Sha256(data).ToLower() == hashes.Sha256Hash.ToLower()) return true;

        if (!string.IsNullOrEmpty(hashes.QuickXorHash))
            if (QuickXor(data).ToLower() == hashes.QuickXorHash.ToLower()) return true;


        return false;
    }

    /// <summary>
    /// Blank or whitespace-only entries are skipped, and an empty string comes back when none is
    /// left. A null argument is rejected with an explicit NullReferenceException.
    /// </summary>
    public static string GetFirstValidHash(this Hashes hashes)
    {
        if (hashes == null)
            throw new NullReferenceException("'hashes' cannot be Null!");

        if (!string.IsNullOrWhiteSpace(hashes.Sha1Hash))
            return hashes.Sha1Hash;
        else if (!string.IsNullOrWhiteSpace(hashes.Crc32Hash))
            return hashes.Crc32Hash;
        else if (!string.IsNullOrWhiteSpace(hashes.Sha256Hash))
            return hashes.Sha256Hash;
        else if (!string.IsNullOrWhiteSpace(hashes.QuickXorHash))
            return hashes.QuickXorHash;
        else
            return "";
    }
}
