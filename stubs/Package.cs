// Stand-in for the host game's network package: a plain byte buffer that writes values and
// reads them back in the same order. Not the game's own code.
using System;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Keeps one MemoryStream under both a BinaryWriter and a BinaryReader, so writes and reads move
/// the same position, and values must be read back in the order they were written. A package built
/// from bytes is rewound to position 0. Byte arrays and nested packages carry an int length prefix.
/// A ZDOID is written as a long, then a uint.
/// </summary>
public class ZPackage
{
    private MemoryStream _stream;
    private BinaryWriter _writer;
    private BinaryReader _reader;

    public ZPackage() { Open(new MemoryStream()); }
    public ZPackage(byte[] data) { Open(new MemoryStream()); _stream.Write(data, 0, data.Length); _stream.Position = 0; }

    private void Open(MemoryStream stream)
    {
        _stream = stream;
        _writer = new BinaryWriter(stream, Encoding.UTF8, true);
        _reader = new BinaryReader(stream, Encoding.UTF8, true);
    }

    public byte[] GetArray() { _writer.Flush(); return _stream.ToArray(); }
    public void SetPos(int pos) { _stream.Position = pos; }
    public int GetPos() { return (int)_stream.Position; }
    public int Size() { return (int)_stream.Length; }

    public void Write(int v) { _writer.Write(v); }
    public void Write(uint v) { _writer.Write(v); }
    public void Write(long v) { _writer.Write(v); }
    public void Write(float v) { _writer.Write(v); }
    public void Write(double v) { _writer.Write(v); }
    public void Write(bool v) { _writer.Write(v); }
    public void Write(string v) { _writer.Write(v ?? ""); }
    public void Write(byte[] v) { _writer.Write(v.Length); _writer.Write(v); }
    public void Write(ZPackage v) { Write(v.GetArray()); }
    public void Write(ZDOID v) { _writer.Write(v.UserID); _writer.Write(v.ID); }
    public void Write(Vector3 v) { _writer.Write(v.x); _writer.Write(v.y); _writer.Write(v.z); }
    public void Write(Quaternion v) { _writer.Write(v.x); _writer.Write(v.y); _writer.Write(v.z); _writer.Write(v.w); }

    public int ReadInt() { return _reader.ReadInt32(); }
    public uint ReadUInt() { return _reader.ReadUInt32(); }
    public long ReadLong() { return _reader.ReadInt64(); }
    public float ReadSingle() { return _reader.ReadSingle(); }
    public double ReadDouble() { return _reader.ReadDouble(); }
    public bool ReadBool() { return _reader.ReadBoolean(); }
    public string ReadString() { return _reader.ReadString(); }
    public byte[] ReadByteArray() { return _reader.ReadBytes(_reader.ReadInt32()); }
    public ZPackage ReadPackage() { return new ZPackage(ReadByteArray()); }
    public ZDOID ReadZDOID() { return new ZDOID(_reader.ReadInt64(), _reader.ReadUInt32()); }
    public Vector3 ReadVector3() { return new Vector3(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle()); }
    public Quaternion ReadQuaternion() { return new Quaternion(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle()); }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);
    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long user, uint id) { UserID = user; ID = id; }

    public bool IsNone() { return UserID == 0L && ID == 0U; }
    public bool Equals(ZDOID other) { return UserID == other.UserID && ID == other.ID; }
    public override bool Equals(object obj) { return obj is ZDOID other && Equals(other); }
    public override int GetHashCode() { return UserID.GetHashCode() ^ (int)ID; }
    public static bool operator ==(ZDOID a, ZDOID b) { return a.Equals(b); }
    public static bool operator !=(ZDOID a, ZDOID b) { return !a.Equals(b); }
    public override string ToString() { return UserID + ":" + ID; }
}

public static class StringExtensionMethods
{
    // A stable (process-independent) hash of a name, used as the prefab id.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in str ?? "") hash = hash * 33 + c;
            return hash;
        }
    }
}
