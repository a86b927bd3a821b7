/*
 * Reads entries from an archive split into an index of 32-byte records and one data file. Read
 * checks an entry's four int64 fields, reads its stored bytes, and returns them as they are or
 * passes them to Decompress. Decompress inflates the bytes block by block and verifies each
 * block's Adler-32. The data stream stays open until Dispose.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace PokoHex.Parsing;

public sealed class GameArchive : IDisposable
{
    private readonly byte[] Index;
    private readonly FileStream Data;

    public int EntryCount => Index.Length / 32;

    public GameArchive(string folder)
    {
        Index = File.ReadAllBytes(Path.Combine(folder, "LI_C0_R.IDX"));
        if (Index.Length == 0 || Index.Length % 32 != 0)
            throw new InvalidDataException("The game archive index is invalid.");
        Data = File.OpenRead(Path.Combine(folder, "LD_C0_R.BIN"));
    }

    public byte[]? Read(int index)
    {
        // The uint cast turns negative indexes into large ones, so one comparison rejects both.
        if ((uint)index >= Index.Length / 32)
            throw new InvalidDataException("The game archive version is not supported.");
        Span<byte> entry = Index.AsSpan(index * 32, 32);
        long offset = BinaryPrimitives.ReadInt64LittleEndian(entry);
        long size = BinaryPrimitives.ReadInt64LittleEndian(entry[8..]);
        long storedSize = BinaryPrimitives.ReadInt64LittleEndian(entry[16..]);
        long type = BinaryPrimitives.ReadInt64LittleEndian(entry[24..]);
        // Type 0 entries are stored as they are and need equal sizes; type 1 entries take
        // storedSize bytes and inflate to size. Both are capped at 64 MiB.
        long length = type == 0 ? size : storedSize;
        if ((type != 0 && type != 1) || size < 0 || size > 64L << 20 ||
            storedSize < 0 || storedSize > 64L << 20 ||
            (type == 0 && storedSize != size) || (length == 0 && size != 0) ||
            offset < 0 || offset > Data.Length - length)
            throw new InvalidDataException("The game archive entry is invalid.");
        if (length == 0)
            return [];
        byte[] stored = new byte[(int)length];
        Data.Position = offset;
        Data.ReadExactly(stored);
        return type == 0 ? stored : Decompress(stored, (int)size);
    }

    private static byte[] Decompress(byte[] data, int rawSize)
    {
        // The header holds the int32 block size at +0, the block count at +4 and the raw size at
        // +8, then one int32 stored length per block.
        if (data.Length < 12 || BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(8)) != rawSize)
            throw new InvalidDataException("The compressed archive header is invalid.");
        int blockSize = BinaryPrimitives.ReadInt32LittleEndian(data);
        if (blockSize is not (1 << 16 or 1 << 17 or 1 << 19))
            throw new InvalidDataException("The archive block size is not supported.");
        int blocks = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(4));
        if (blocks < 0 || blocks != (rawSize + blockSize - 1) / blockSize)
            throw new InvalidDataException("The archive block count is invalid.");
        int table = 12 + blocks * 4;
        // Block data starts at the next 128-byte boundary, with zeros in between: 4 blocks end the
        // table at 28, so data starts at 128.
        int offset = (table + 127) & ~127;
        if (offset > data.Length || data.AsSpan(table, offset - table).ContainsAnyExcept((byte)0))
            throw new InvalidDataException("The archive block table is invalid.");
        byte[] result = new byte[rawSize];
        int written = 0;
        for (int i = 0; i < blocks; i++)
        {
            int stored = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(12 + i * 4));
            if (stored <= 0 || stored > data.Length - offset)
                throw new InvalidDataException("The archive block length is invalid.");
            int length = Math.Min(blockSize, result.Length - written);
            // A block as long as its output is stored as it is. Any other block holds an int32
            // zlib length, equal to the stored length minus 4, followed by that zlib stream.
            if (stored == length)
                data.AsSpan(offset, stored).CopyTo(result.AsSpan(written, length));
            else
            {
                if (stored <= 4)
                    throw new InvalidDataException("The archive block length is invalid.");
                int size = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(offset));
                if (size < 6 || size != stored - 4)
                    throw new InvalidDataException("The archive block length is invalid.");
                using MemoryStream packed = new(data, offset + 4, size, false);
                using ZLibStream inflater = new(packed, CompressionMode.Decompress);
                inflater.ReadExactly(result.AsSpan(written, length));
                // The stream must end right after the block's output.
                if (inflater.ReadByte() != -1)
                    throw new InvalidDataException("The archive block size is invalid.");
                // The block's last four bytes, read big-endian, must match the Adler-32 of its
                // output.
                if (GetAdler32(result.AsSpan(written, length)) !=
                    BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(offset + stored - 4)))
                    throw new InvalidDataException("The archive block checksum is invalid.");
            }
            written += length;
            int end = offset + stored;
            // A block ending at 1128 puts the next at 1152, and bytes 1128 to 1151 must be zero.
            offset = (end + 127) & ~127;
            if (offset > data.Length || data.AsSpan(end, offset - end).ContainsAnyExcept((byte)0))
                throw new InvalidDataException("The archive block padding is invalid.");
        }
        if (offset != data.Length)
            throw new InvalidDataException("The compressed archive length is invalid.");
        return result;
    }

    /// <summary>
    /// Both sums are taken mod 65521 with the lower one starting at 1; the single byte 0x61 gives
    /// 0x00620062.
    /// </summary>
    private static uint GetAdler32(ReadOnlySpan<byte> data)
    {
        const uint modulo = 65521;
        uint lower = 1, upper = 0;
        foreach (byte value in data)
        {
            lower = (lower + value) % modulo;
            upper = (upper + lower) % modulo;
        }
        return (upper << 16) | lower;
    }

    public void Dispose() => Data.Dispose();
}
