/*
 * Builds test input files in memory: a zero-filled byte array whose setters write integers, floats
 * and ASCII text at given offsets and return the same object, so calls chain. Save writes the
 * image to a fresh temporary folder.
 */
using System;
using System.IO;
using System.Text;

namespace Spectra_Viewer.Tests;

/// <summary>
/// A file image that a test fills byte by byte at the offsets the readers use.
/// </summary>
public class Bytes
{
    public byte[] Data;

    public Bytes(int length)
    {
        Data = new byte[length];
    }

    /// <summary>
    /// The value is cast to short, so only its low 16 bits are written.
    /// </summary>
    public Bytes I16(int offset, int value) { BitConverter.GetBytes((short)value).CopyTo(Data, offset); return this; }
    public Bytes I32(int offset, int value) { BitConverter.GetBytes(value).CopyTo(Data, offset); return this; }
    /// <summary>
    /// Floats go 4 bytes apart from the offset, so an array is laid out as one block.
    /// </summary>
    public Bytes F32(int offset, params float[] values) { for (int i = 0; i < values.Length; i++) BitConverter.GetBytes(values[i]).CopyTo(Data, offset + 4 * i); return this; }
    public Bytes F64(int offset, params double[] values) { for (int i = 0; i < values.Length; i++) BitConverter.GetBytes(values[i]).CopyTo(Data, offset + 8 * i); return this; }
    public Bytes Text(int offset, string text) { Encoding.ASCII.GetBytes(text).CopyTo(Data, offset); return this; }

    public string Save(string name)
    {
        string file = TempFile(name);
        File.WriteAllBytes(file, Data);
        return file;
    }

    public static string TempFile(string name)
    {
        // A new GUID-named folder for each file keeps tests from overwriting each other's files
        // even when names repeat.
        string dir = Path.Combine(Path.GetTempPath(), "spectra_viewer_tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, name);
    }
}
