using System.Security.Cryptography;

namespace CloudProviders.GoogleDrive.Misc;

/// <summary>
/// CRC-32 as a HashAlgorithm; the digest is the little-endian bytes of the checksum.
/// </summary>
public class Crc32 : HashAlgorithm
{
    private readonly System.IO.Hashing.Crc32 crc = new();

    public Crc32()
    {
        HashSizeValue = 32;
    }

    public override void Initialize() => crc.Reset();

    protected override void HashCore(byte[] array, int ibStart, int cbSize) => crc.Append(array.AsSpan(ibStart, cbSize));

    protected override byte[] HashFinal() => crc.GetHashAndReset();
}
