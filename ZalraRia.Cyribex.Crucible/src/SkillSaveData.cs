namespace ZalraRia.Cyribex.Crucible;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>A skill's save data record: vanilla i32 type, f32 level, f32 accumulator.</summary>
public readonly struct SkillRecord(int type, float level, float accumulator)
{
    public int Type { get; } = type;

    public float Level { get; } = level;

    public float Accumulator { get; } = accumulator;
}

/// <summary>
/// The skills block: an i32 version, an i32 count, then per skill an i32
/// type, an f32 level and, from version 2 on, an f32 accumulator, all
/// little-endian.
/// </summary>
public static class SkillSaveData
{
    /// <summary>The savedata version Crucible writes: a version, then skills.</summary>
    public const int Version = 2;

    /// <summary>The largest skill count read.</summary>
    public const int MaximumCount = 4096;

    /// <summary>Reads the skills from the block, at the offset.</summary>
    public static IReadOnlyList<SkillRecord> Read(byte[] data, int offset = 0)
    {
        if (data == null)
        {
            // The offset may equal the length, which gives an empty stream, so the read then fails
            // as truncated.
            throw new ArgumentNullException(nameof(data));
        }
        if (offset < 0 || offset > data.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }
        try
        {
            using BinaryReader reader = new(new MemoryStream(data, offset, data.Length - offset, false));
            return Read(reader);
        }
        catch (EndOfStreamException)
        {
            // Turns a short buffer into a format error; the reader below also does this for
            // streams passed in directly.
            throw new FormatException("The skills block is truncated.");
        }
    }

    /// <summary>
    /// Reads a version, a count and the records from the reader's current position; a count above
    /// 4096 or below zero is rejected before the list is allocated.
    /// </summary>
    public static IReadOnlyList<SkillRecord> Read(BinaryReader reader)
    {
        if (reader == null)
        {
            throw new ArgumentNullException(nameof(reader));
        }
        try
        {
            // The version is not checked against an upper bound; any version of 2 or more is read
            // with accumulators.
            int version = reader.ReadInt32();
            int count = reader.ReadInt32();
            if (count < 0 || count > MaximumCount)
            {
                throw new FormatException("The skills block has an invalid count.");
            }
            List<SkillRecord> records = new(count);
            for (int index = 0; index < count; index++)
            {
                int type = reader.ReadInt32();
                float level = reader.ReadSingle();
                // Versions before 2 stored no accumulator; those skills keep none.
                float accumulator = version >= 2 ? reader.ReadSingle() : 0f;
                records.Add(new SkillRecord(type, level, accumulator));
            }
            return records;
        }
        catch (EndOfStreamException)
        {
            throw new FormatException("The skills block is truncated.");
        }
    }

    /// <summary>
    /// Always writes version 2 with an accumulator for every record, so blocks read from version 1
    /// come back out as version 2.
    /// </summary>
    public static byte[] Write(IEnumerable<SkillRecord> records)
    {
        List<SkillRecord> list = (records ?? throw new ArgumentNullException(nameof(records))).ToList();
        using MemoryStream stream = new();
        using (BinaryWriter writer = new(stream))
        {
            writer.Write(Version);
            writer.Write(list.Count);
            foreach (SkillRecord record in list)
            {
                writer.Write(record.Type);
                writer.Write(record.Level);
                writer.Write(record.Accumulator);
            }
        }
        return stream.ToArray();
    }
}
