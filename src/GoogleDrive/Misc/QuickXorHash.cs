using System.Buffers.Binary;
using System.Security.Cryptography;

namespace CloudProviders.GoogleDrive.Misc;

/// <summary>
/// OneDrive's quickXorHash: every byte of the data is XORed into a 160-bit register at a bit
/// offset that moves on by 11 for each byte, wrapping round; the data's length, as 8
/// little-endian bytes, is XORed into the last 8 bytes of the result.
/// </summary>
public class QuickXorHash : HashAlgorithm
{
    private const int WidthInBits = 160;
    private const int Shift = 11;

    /// <summary>Bit n of the register is bit n % 8 of byte n / 8.</summary>
    private byte[] register = new byte[WidthInBits / 8];
    private long length = 0;

    public QuickXorHash()
    {
        HashSizeValue = WidthInBits;
    }

    public override void Initialize()
    {
        register = new byte[WidthInBits / 8];
        length = 0;
    }

    protected override void HashCore(byte[] array, int ibStart, int cbSize)
    {
        for (int i = ibStart; i < ibStart + cbSize; i++, length++)
        {
            int bit = (int)(length * Shift % WidthInBits);
            // A byte that starts inside a register byte spills its high bits into the next one.
            register[bit / 8] ^= (byte)(array[i] << (bit % 8));
            register[(bit / 8 + 1) % register.Length] ^= (byte)(array[i] >> (8 - bit % 8));
        }
    }

    protected override byte[] HashFinal()
    {
        byte[] result = (byte[])register.Clone();
        Span<byte> lengthBytes = stackalloc byte[8];
        BinaryPrimitives.WriteInt64LittleEndian(lengthBytes, length);
        for (int i = 0; i < lengthBytes.Length; i++)
            result[result.Length - lengthBytes.Length + i] ^= lengthBytes[i];
        return result;
    }
}
