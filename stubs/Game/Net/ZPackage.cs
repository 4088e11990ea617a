// Stand-in for the game's ZPackage (assembly_valheim): a binary package that really serialises ints, longs, strings, bools, floats, byte arrays, nested packages and vectors.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

public partial class ZPackage
{
    MemoryStream m_stream = new MemoryStream();
    BinaryWriter m_writer;
    BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8, true);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8, true);
    }

    public ZPackage(byte[] data) : this()
    {
        if (data != null)
        {
            m_stream.Write(data, 0, data.Length);
            m_stream.Position = 0L;
        }
    }

    /// <summary>Replaces the content with the given bytes and rewinds.</summary>
    public void Load(byte[] data)
    {
        Clear();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0L;
    }

    public void Clear()
    {
        m_writer.Flush();
        m_stream.SetLength(0L);
        m_stream.Position = 0L;
    }

    public void Write(ZPackage pkg)
    {
        byte[] array = pkg.GetArray();
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public void Write(byte[] array)
    {
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public void Write(byte data) => m_writer.Write(data);
    public void Write(char data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(short data) => m_writer.Write(data);
    public void Write(ushort data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(ulong data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    /// <summary>
    /// A null string is written as an empty one in this stub, while the game's ZPackage hands it
    /// straight to BinaryWriter.Write, which throws ArgumentNullException on null.
    /// </summary>
    public void Write(string data) => m_writer.Write(data ?? "");

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public void Write(Vector3 v3)
    {
        m_writer.Write(v3.x);
        m_writer.Write(v3.y);
        m_writer.Write(v3.z);
    }

    public void Write(Vector2i v2)
    {
        m_writer.Write(v2.x);
        m_writer.Write(v2.y);
    }

    public void Write(Quaternion q)
    {
        m_writer.Write(q.x);
        m_writer.Write(q.y);
        m_writer.Write(q.z);
        m_writer.Write(q.w);
    }

    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public bool ReadBool() => m_reader.ReadBoolean();
    public char ReadChar() => m_reader.ReadChar();
    public byte ReadByte() => m_reader.ReadByte();
    public short ReadShort() => m_reader.ReadInt16();
    public ushort ReadUShort() => m_reader.ReadUInt16();
    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public ulong ReadULong() => m_reader.ReadUInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public string ReadString() => m_reader.ReadString();

    public Vector3 ReadVector3()
    {
        Vector3 result = default;
        result.x = m_reader.ReadSingle();
        result.y = m_reader.ReadSingle();
        result.z = m_reader.ReadSingle();
        return result;
    }

    public Vector2i ReadVector2i()
    {
        Vector2i result = default;
        result.x = m_reader.ReadInt32();
        result.y = m_reader.ReadInt32();
        return result;
    }

    public Quaternion ReadQuaternion()
    {
        Quaternion result = default;
        result.x = m_reader.ReadSingle();
        result.y = m_reader.ReadSingle();
        result.z = m_reader.ReadSingle();
        result.w = m_reader.ReadSingle();
        return result;
    }

    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public byte[] ReadByteArray()
    {
        int count = m_reader.ReadInt32();
        // A negative length or one longer than the bytes left throws EndOfStreamException in this
        // stub; the game's ZPackage reads the length and calls BinaryReader.ReadBytes directly,
        // which throws on a negative count and returns a shorter array when the package runs out.
        if (count < 0 || count > m_stream.Length - m_stream.Position)
            throw new EndOfStreamException("Byte array length " + count + " exceeds the package.");
        return m_reader.ReadBytes(count);
    }

    /// <summary>All bytes written so far.</summary>
    public byte[] GetArray()
    {
        m_writer.Flush();
        m_stream.Flush();
        return m_stream.ToArray();
    }

    public void SetPos(int pos) => m_stream.Position = pos;

    public int GetPos() => (int)m_stream.Position;

    public int Size()
    {
        m_writer.Flush();
        m_stream.Flush();
        return (int)m_stream.Length;
    }

    public byte[] GenerateHash()
    {
        byte[] array = GetArray();
        using SHA512 sha = SHA512.Create();
        return sha.ComputeHash(array);
    }
}
