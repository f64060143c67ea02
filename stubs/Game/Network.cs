// Stand-in for the game's network object types (ZNetView, ZDO, ZPackage): each networked object
// keeps its values in memory, written only by its owner; packages write and read bytes, ints and
// strings and throw on data that ends early.
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo = new ZDO();
    public bool m_owner = true;

    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_owner;
}

public class ZDO
{
    private readonly Dictionary<string, byte[]> m_byteArrays = new Dictionary<string, byte[]>();
    private readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();

    /// <summary>
    /// Counts the writes, as other clients tell new data by it.
    /// </summary>
    public uint DataRevision;

    public void Set(string name, byte[] value)
    {
        m_byteArrays[name] = value;
        DataRevision++;
    }

    public void Set(string name, float value)
    {
        m_floats[name] = value;
        DataRevision++;
    }

    public byte[] GetByteArray(string name, byte[] defaultValue = null) => m_byteArrays.TryGetValue(name, out byte[] value) ? value : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => m_floats.TryGetValue(name, out float value) ? value : defaultValue;
}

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

    public void Write(byte value) => m_writer.Write(value);
    public void Write(int value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value);
    public byte[] GetArray() => m_stream.ToArray();
    public byte ReadByte() => m_reader.ReadByte();
    public int ReadInt() => m_reader.ReadInt32();
    public string ReadString() => m_reader.ReadString();
}
