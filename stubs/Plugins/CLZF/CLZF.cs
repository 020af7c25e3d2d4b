// Compression stand-in for the CLZF string compressor (written for this project): text is deflated with System.IO.Compression and carried as Base64, so the compressed form is itself a string.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

public static class CLZF
{
    /// <summary>UTF-8 text, deflated, as Base64; null stays null.</summary>
    public static string CompressString(string text)
    {
        if (text == null) return null;
        var output = new MemoryStream();
        using (var deflate = new DeflateStream(output, CompressionLevel.Optimal, true))
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            deflate.Write(bytes, 0, bytes.Length);
        }
        return Convert.ToBase64String(output.ToArray());
    }

    /// <summary>The text CompressString was given; throws FormatException or InvalidDataException
    /// on anything CompressString did not make.</summary>
    public static string DecompressString(string compressed)
    {
        if (compressed == null) return null;
        using (var deflate = new DeflateStream(new MemoryStream(Convert.FromBase64String(compressed)), CompressionMode.Decompress))
        using (var reader = new StreamReader(deflate, Encoding.UTF8))
            return reader.ReadToEnd();
    }
}
