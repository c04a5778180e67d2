/*
 * The payload format. A bundle is a run of entries, each a BinaryWriter string (the name), an
 * Int32 length and the bytes. The packed form cuts the bundle into blocks of at most Block bytes,
 * each an Int32 raw size, an Int32 stored size and the stored bytes: LZMS-compressed by wimlib, or
 * the raw bytes themselves where the stored size equals the raw size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

static class Lzms {
    const int LZMS = 3, Block = 8 << 20;

    [DllImport("libwim", CallingConvention = CallingConvention.Cdecl)]
    static extern int wimlib_create_compressor(int ctype, UIntPtr maxBlock, uint level, out IntPtr comp);
    [DllImport("libwim", CallingConvention = CallingConvention.Cdecl)]
    static extern UIntPtr wimlib_compress(byte[] src, UIntPtr srcSize, byte[] dst, UIntPtr dstAvail, IntPtr comp);
    [DllImport("libwim", CallingConvention = CallingConvention.Cdecl)]
    static extern void wimlib_free_compressor(IntPtr comp);
    [DllImport("libwim", CallingConvention = CallingConvention.Cdecl)]
    static extern int wimlib_create_decompressor(int ctype, UIntPtr maxBlock, out IntPtr dec);
    [DllImport("libwim", CallingConvention = CallingConvention.Cdecl)]
    static extern int wimlib_decompress(byte[] src, UIntPtr srcSize, byte[] dst, UIntPtr dstSize, IntPtr dec);
    [DllImport("libwim", CallingConvention = CallingConvention.Cdecl)]
    static extern void wimlib_free_decompressor(IntPtr dec);

    /// <summary>
    /// Every file below dir, in ordinal order of its path, named by that path relative to dir.
    /// </summary>
    public static byte[] Bundle(string dir) {
        dir = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var ms = new MemoryStream(); var w = new BinaryWriter(ms, Encoding.UTF8);
        foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal)) {
            byte[] d = File.ReadAllBytes(f);
            w.Write(f.Substring(dir.Length)); w.Write(d.Length); w.Write(d);
        }
        w.Flush(); return ms.ToArray();
    }

    public static IEnumerable<KeyValuePair<string, byte[]>> Unbundle(byte[] bundle) {
        var r = new BinaryReader(new MemoryStream(bundle), Encoding.UTF8);
        while (r.BaseStream.Position < bundle.Length) {
            string name = r.ReadString(); int n = r.ReadInt32();
            byte[] d = r.ReadBytes(n); if (d.Length != n) throw new InvalidDataException("payload entry cut short: " + name);
            yield return new KeyValuePair<string, byte[]>(name, d);
        }
    }

    public static byte[] Pack(byte[] raw) {
        IntPtr c; int e = wimlib_create_compressor(LZMS, (UIntPtr)Block, 0, out c);
        if (e != 0) throw new InvalidOperationException("wimlib_create_compressor: " + e);
        try {
            var ms = new MemoryStream(); var w = new BinaryWriter(ms);
            for (int off = 0; off < raw.Length; off += Block) {
                int n = Math.Min(Block, raw.Length - off);
                byte[] src = new byte[n], dst = new byte[n]; Buffer.BlockCopy(raw, off, src, 0, n);
                // Output must be smaller than the block; 0 means it was not, and the block is stored.
                int z = (int)wimlib_compress(src, (UIntPtr)n, dst, (UIntPtr)(n - 1), c);
                w.Write(n); w.Write(z == 0 ? n : z); w.Write(z == 0 ? src : dst, 0, z == 0 ? n : z);
            }
            w.Flush(); return ms.ToArray();
        } finally { wimlib_free_compressor(c); }
    }

    public static byte[] Unpack(byte[] packed) {
        IntPtr dec; int e = wimlib_create_decompressor(LZMS, (UIntPtr)Block, out dec);
        if (e != 0) throw new InvalidOperationException("wimlib_create_decompressor: " + e);
        try {
            var r = new BinaryReader(new MemoryStream(packed)); var ms = new MemoryStream();
            while (r.BaseStream.Position < packed.Length) {
                int n = r.ReadInt32(), z = r.ReadInt32(); byte[] src = r.ReadBytes(z);
                if (n < 0 || n > Block || z > n || src.Length != z) throw new InvalidDataException("bad payload block");
                byte[] dst = src;
                if (z < n) { dst = new byte[n]; if (wimlib_decompress(src, (UIntPtr)z, dst, (UIntPtr)n, dec) != 0) throw new InvalidDataException("LZMS block does not decompress"); }
                ms.Write(dst, 0, n);
            }
            return ms.ToArray();
        } finally { wimlib_free_decompressor(dec); }
    }
}
