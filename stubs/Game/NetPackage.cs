// Stand-in for the game's ZPackage and string hash (the game is not on these machines): only what Clans calls.
// A ZPackage is a BinaryWriter/BinaryReader over one buffer (little-endian, strings length-prefixed UTF-8).
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Splatform;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_stream = new MemoryStream();
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public ZPackage(string base64) : this(Convert.FromBase64String(base64))
    {
    }

    public void Write(byte v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(short v) => m_writer.Write(v);
    public void Write(ushort v) => m_writer.Write(v);
    public void Write(int v) => m_writer.Write(v);
    public void Write(uint v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(double v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? "");

    // null is written as an empty array.
    public void Write(byte[] v)
    {
        v = v ?? Array.Empty<byte>();
        m_writer.Write(v.Length);
        m_writer.Write(v);
    }

    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public void Write(Vector3 v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
        m_writer.Write(v.z);
    }

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public void Write(PlatformUserID id) => Write(id.ToString());

    // The package's bytes, gzipped, written as one byte array.
    public void WriteCompressed(ZPackage pkg)
    {
        using (var packed = new MemoryStream())
        {
            using (var gz = new GZipStream(packed, CompressionLevel.Fastest))
            {
                byte[] bytes = pkg.GetArray();
                gz.Write(bytes, 0, bytes.Length);
            }
            Write(packed.ToArray());
        }
    }

    public byte ReadByte() => m_reader.ReadByte();
    public bool ReadBool() => m_reader.ReadBoolean();
    public short ReadShort() => m_reader.ReadInt16();
    public ushort ReadUShort() => m_reader.ReadUInt16();
    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public string ReadString() => m_reader.ReadString();

    public byte[] ReadByteArray()
    {
        int length = m_reader.ReadInt32();
        if (length < 0 || length > m_stream.Length - m_stream.Position)
        {
            throw new EndOfStreamException("byte array of " + length + " bytes past the end of the package");
        }
        return m_reader.ReadBytes(length);
    }

    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());

    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());

    public PlatformUserID ReadPlatformUserID() =>
        PlatformUserID.TryParse(ReadString(), out PlatformUserID id) ? id : PlatformUserID.None;

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public string GetBase64() => Convert.ToBase64String(GetArray());

    public int Size()
    {
        m_writer.Flush();
        return (int)m_stream.Length;
    }

    public int GetPos() => (int)m_stream.Position;

    // RPC arguments travel by their runtime type and are read back by the handler's parameter types.
    internal void StandInWriteArgs(object[] args)
    {
        foreach (object arg in args)
        {
            WriteArg(arg);
        }
    }

    internal object[] StandInReadArgs(Type[] types)
    {
        var args = new object[types.Length];
        for (int i = 0; i < args.Length; i++)
        {
            args[i] = ReadArg(types[i]);
        }
        return args;
    }

    private void WriteArg(object arg)
    {
        // The game's RPC serializer also carries types such as a Quaternion or a List<string>;
        // this switch has no case for them, so such an argument throws ArgumentException here
        // instead of being written.
        switch (arg)
        {
            case int v: Write(v); break;
            case uint v: Write(v); break;
            case long v: Write(v); break;
            case byte v: Write(v); break;
            case bool v: Write(v); break;
            case float v: Write(v); break;
            case string v: Write(v); break;
            case byte[] v: Write(v); break;
            case ZPackage v: Write(v); break;
            case Vector3 v: Write(v); break;
            case ZDOID v: Write(v); break;
            case PlatformUserID v: Write(v); break;
            case UserInfo v:
                Write(v.m_name);
                Write(v.m_id);
                break;
            default: throw new ArgumentException("an RPC cannot carry " + (arg == null ? "null" : arg.GetType().Name));
        }
    }

    private object ReadArg(Type type)
    {
        if (type == typeof(int)) return ReadInt();
        if (type == typeof(uint)) return ReadUInt();
        if (type == typeof(long)) return ReadLong();
        if (type == typeof(byte)) return ReadByte();
        if (type == typeof(bool)) return ReadBool();
        if (type == typeof(float)) return ReadSingle();
        if (type == typeof(string)) return ReadString();
        if (type == typeof(byte[])) return ReadByteArray();
        if (type == typeof(ZPackage)) return ReadPackage();
        if (type == typeof(Vector3)) return ReadVector3();
        if (type == typeof(ZDOID)) return ReadZDOID();
        if (type == typeof(PlatformUserID)) return ReadPlatformUserID();
        if (type == typeof(UserInfo)) return new UserInfo { m_name = ReadString(), m_id = ReadPlatformUserID() };
        throw new ArgumentException("an RPC cannot carry " + type.Name);
    }
}

public static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: the same number in every process (string.GetHashCode is not).
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // The game's own GetStableHashCode runs a different formula over the string, so a hash
            // made by this stub does not equal the game's hash of the same string, though it stays
            // the same from one process of this host to the next.
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }
    }
}
