/*
 * Each test gets a fresh temporary game folder and an Engine over a Cfg holding only the given
 * actions, then checks the files on disk after Install, Remove and IsInstalled. Failure messages
 * from the Engine callback collect in failures so a test can count them; other messages are
 * dropped. Ar holds the bytes of the shipped ar.txt, found four folders above the test binary, for
 * comparing against installed copies. The registry test writes under a new HKCU subkey and deletes
 * it in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Xunit;

// The rules Install and Remove rest on, through Engine with a Cfg built here and the shipped
// payload (ar.txt, text/...) as data.
public class EngineTests : IDisposable {
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own GUID-named folder, which
    /// Dispose deletes recursively.
    /// </summary>
    readonly string game = Path.Combine(Path.GetTempPath(), "game-" + Guid.NewGuid().ToString("N"));
    readonly List<string> failures = new List<string>();
    static readonly byte[] Ar = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "example", "files", "ar.txt"));

    public EngineTests() { Directory.CreateDirectory(game); }
    public void Dispose() { Directory.Delete(game, true); }

    /// <summary>
    /// The Cfg has no variants or markers, only these actions; a test that needs variants adds them
    /// through e.C afterwards.
    /// </summary>
    Engine E(params Act[] acts) {
        var c = new Cfg(); c.Acts.AddRange(acts);
        return new Engine(c, delegate(string m, bool fail) { if (fail) failures.Add(m); });
    }
    /// <summary>
    /// Arguments fill Src, Dst, then the optional Num, Vanilla and List in order; Root and Variant
    /// stay null.
    /// </summary>
    static Act A(string kind, string src, string dst, string num = null, string vanilla = null, string list = null) {
        return new Act { Kind = kind, Src = src, Dst = dst, Num = num, Vanilla = vanilla, List = list };
    }
    string P(string name) { return Path.Combine(game, name); }
    byte[] Write(string name, byte[] d) { File.WriteAllBytes(P(name), d); return d; }
    string Write(string name, string text) { File.WriteAllText(P(name), text); return text; }
    /// <summary>
    /// Byte i is i*7 wrapped at 256, so Bytes(3) is 0, 7, 14; the tests use these only as known
    /// content of a known length.
    /// </summary>
    static byte[] Bytes(int n) { return Enumerable.Range(0, n).Select(i => (byte)(i * 7)).ToArray(); }

    [Fact]
    public void FirstVariantOfMatchingSizeWinsAndUnknownSizesAreRefused() {
        var e = E(A("copy", "ar.txt", "v1.txt"), A("copy", "ar.txt", "v2.txt"));
        e.C.Acts[0].Variant = "v1"; e.C.Acts[1].Variant = "v2";
        // v2 and v3 both name size 20, and only v2's file appears below, so the first listed match
        // is taken; v1 wants size 10.
        e.C.Variants.Add(new[] { "v1", "game.bin", "10" }); e.C.Variants.Add(new[] { "v2", "game.bin", "20" });
        e.C.Variants.Add(new[] { "v3", "game.bin", "20" });
        Write("game.bin", Bytes(20));
        Assert.True(e.Install(game));
        // v1's action is skipped because game.bin holds 20 bytes, not 10.
        Assert.False(File.Exists(P("v1.txt"))); Assert.True(File.Exists(P("v2.txt")));
        // A grown file is still the variant its .arabic_len sidecar names.
        Write("game.bin", Bytes(30)); Write("game.bin.arabic_len", "10");
        Assert.Equal("v1", e.VariantOf(game));
        File.Delete(P("game.bin.arabic_len"));
        // With the sidecar gone, size 30 matches no variant: Install and Remove each fail and
        // report once, giving the two failures counted, and v2.txt stays.
        Assert.False(e.Install(game)); Assert.False(e.Remove(game)); Assert.False(e.IsInstalled(game));
        Assert.True(File.Exists(P("v2.txt"))); Assert.Equal(2, failures.Count);
    }

    [Fact]
    public void CopyKeepsTheFirstOriginalAndRemoveCleansUpToTheGameFolder() {
        var old = Write("ar.txt", "original");
        var e = E(A("copy", "ar.txt", "ar.txt"), A("copy", "ar.txt", "new/deep/ar.txt"));
        // The second Install runs over a changed ar.txt, yet .arabic_orig must still hold the text
        // from before the first Install.
        Assert.True(e.Install(game)); Write("ar.txt", "changed"); Assert.True(e.Install(game));
        Assert.Equal(Ar, File.ReadAllBytes(P("ar.txt")));
        Assert.Equal(old, File.ReadAllText(P("ar.txt.arabic_orig")));
        Assert.True(e.Remove(game));
        // After Remove only ar.txt remains: the sidecar and the new/deep folders made for the
        // second copy are gone.
        Assert.Equal(new[] { P("ar.txt") }, Directory.GetFileSystemEntries(game));
        Assert.Equal(old, File.ReadAllText(P("ar.txt")));
        // A new file at the top: the emptied game folder itself stays.
        e = E(A("copy", "ar.txt", "other.txt")); File.Delete(P("ar.txt"));
        Assert.True(e.Install(game)); Assert.True(e.Remove(game));
        Assert.True(Directory.Exists(game)); Assert.Empty(Directory.GetFileSystemEntries(game));
    }

    [Fact]
    public void SwapFailsOnAnotherSizeWhileSwapoptOnlySkips() {
        var old = Write("f.bin", Bytes(5));
        // Both actions expect 6 bytes against a 5-byte file; swap fails, while swapopt returns
        // true, leaves the file as it was and makes no sidecar.
        Assert.False(E(A("swap", "ar.txt", "f.bin", "6")).Install(game));
        Assert.True(E(A("swapopt", "ar.txt", "f.bin", "6")).Install(game));
        Assert.Equal(old, File.ReadAllBytes(P("f.bin"))); Assert.False(File.Exists(P("f.bin.arabic_orig")));
        var e = E(A("swapopt", "ar.txt", "f.bin", "5"));
        Assert.True(e.Install(game)); Assert.Equal(Ar, File.ReadAllBytes(P("f.bin")));
        Assert.True(e.Remove(game)); Assert.Equal(old, File.ReadAllBytes(P("f.bin")));
    }

    [Fact]
    public void AppendAndPokeInstallOnceAndRemoveRestoresTheExactBytes() {
        var old = Write("f.bin", Bytes(100));
        // poke writes ar.txt at offset 10, with Vanilla 100 as the original size; append adds it
        // at byte 100, so the file grows to 100 + Ar.Length.
        var e = E(A("poke", "ar.txt", "f.bin", "10", "100"), A("append", "ar.txt", "f.bin", "100"));
        Assert.True(e.Install(game));
        var once = File.ReadAllBytes(P("f.bin"));
        Assert.Equal(100 + Ar.Length, once.Length); Assert.Equal(Ar, once.Skip(10).Take(Ar.Length)); Assert.Equal(Ar, once.Skip(100));
        // A second Install gives identical bytes, so append does not add a second copy.
        Assert.True(e.Install(game)); Assert.Equal(once, File.ReadAllBytes(P("f.bin")));
        Assert.True(e.IsInstalled(game));
        Assert.True(e.Remove(game)); Assert.Equal(old, File.ReadAllBytes(P("f.bin")));
        // Remove leaves no sidecar or backup beside f.bin.
        Assert.Equal(new[] { P("f.bin") }, Directory.GetFileSystemEntries(game));
    }

    [Fact]
    public void FailingAppendOrPokeStopsTheActionsAfterIt() {
        Write("f.bin", Bytes(5));
        // f.bin is 5 bytes, short of the 100 append expects, so Install fails and the copy after
        // it never runs; poke at offset 0 with no Vanilla fails the same way.
        Assert.False(E(A("append", "ar.txt", "f.bin", "100"), A("copy", "ar.txt", "a.txt")).Install(game));
        Assert.False(E(A("poke", "ar.txt", "f.bin", "0"), A("copy", "ar.txt", "b.txt")).Install(game));
        Assert.False(File.Exists(P("a.txt")) || File.Exists(P("b.txt")));
        Assert.Equal(Bytes(5), File.ReadAllBytes(P("f.bin")));
        // A sidecar left behind does not let a file shorter than the original size be padded.
        File.WriteAllText(P("f.bin.arabic_len"), "100");
        Assert.False(E(A("append", "ar.txt", "f.bin", "100")).Install(game)); Assert.Equal(Bytes(5), File.ReadAllBytes(P("f.bin")));
    }

    [Fact]
    public void PatchAndUpkRefuseAnEntryThatIsNotAPatch() {
        var old = Write("f.bin", Bytes(200));
        // Neither ar.txt nor text/intro.txt is a patch; both Installs fail without touching f.bin
        // or adding a file, one reported failure each.
        Assert.False(E(A("patch", "ar.txt", "f.bin")).Install(game));
        Assert.False(E(A("upk", "text/intro.txt", "f.bin", "200")).Install(game));
        Assert.Equal(old, File.ReadAllBytes(P("f.bin"))); Assert.Single(Directory.GetFileSystemEntries(game));
        Assert.Equal(2, failures.Count);
    }

    [Fact]
    public void Crc0BlanksTheCrcDigitsAndRemoveRestores() {
        // The inner JSON is UTF-16 inside base64, so the test decodes both layers to read the
        // result.
        string inner = "{\"m_Crc\":1234,\"m_Name\":\"a\",\"m_Crc\":0}";
        var old = Write("catalog.json", "{\"m_ExtraDataString\": \"" + Convert.ToBase64String(Encoding.Unicode.GetBytes(inner)) + "\"}");
        var e = E(A("crc0", null, "catalog.json"));
        Assert.True(e.Install(game)); Assert.True(e.IsInstalled(game));
        string b64 = File.ReadAllText(P("catalog.json")).Split('"')[3];
        // The four digits of 1234 become a 0 and three spaces, keeping the text length; the m_Crc
        // already 0 is unchanged.
        Assert.Equal("{\"m_Crc\":0   ,\"m_Name\":\"a\",\"m_Crc\":0}", Encoding.Unicode.GetString(Convert.FromBase64String(b64)));
        Assert.True(e.Remove(game)); Assert.Equal(old, File.ReadAllText(P("catalog.json")));
    }

    [Fact]
    public void WtFontSwapsTheArabicRangesInAtTheSameByteCount() {
        var old = Write("fonts.blk", "addFont:t=\"<system>/tahoma.ttf\"\r\n  sysFont:t=\"<system>/segoeui.ttf\"\r\n  sysFont:t=\"<system>/SFArabic.ttf\"\r\n  sysFont:t=\"<system>/freefont/FreeSerif.ttf\"\r\nend\r\n");
        var e = E(A("wtfont", null, "fonts.blk"));
        Assert.True(e.Install(game));
        string now = File.ReadAllText(P("fonts.blk"));
        // The file keeps its length and gains range lines for 64336 to 65023 and 65136 to 65279,
        // the second just before end.
        Assert.Equal(old.Length, now.Length); Assert.Contains("             range:ip2=64336, 65023\r\n", now); Assert.Contains("range:ip2=65136, 65279\r\nend", now);
        Assert.True(e.Remove(game)); Assert.Equal(old, File.ReadAllText(P("fonts.blk")));
        Assert.Single(Directory.GetFileSystemEntries(game));
    }

    [Fact]
    public void LangKvAndBlkSetTheGameLanguageAndRemoveSetsItBack() {
        var lang = Write("settings.ini", "LANGUAGE_LIST='1,2'\nLANGUAGE = 1\n");
        var kv = Write("user.cfg", "{\n  lang = \"en\"\n}\n");
        var blk = Write("config.blk", "general{\n  x:i=1\n}\n");
        // lang sets 7 and turns the list 1,2 into 1,2,7; kv sets key lang to ar in files matching
        // *.cfg, with en restored; blk inserts the line into the general block.
        var e = E(A("lang", null, "settings.ini", "7", "1,2", "1,2,7"), A("kv", "lang", "*.cfg", "ar", "en"), A("blk", "general", "config.blk", "language:t=\"Arabic\""));
        Assert.True(e.Install(game));
        Assert.Equal("LANGUAGE_LIST='1,2,7'\nLANGUAGE = 7\n", File.ReadAllText(P("settings.ini")));
        Assert.Equal("{\n  lang = \"ar\"\n}\n", File.ReadAllText(P("user.cfg")));
        // The new line comes first inside general, above the existing x:i=1.
        Assert.Equal("general{\n  language:t=\"Arabic\"\n  x:i=1\n}\n", File.ReadAllText(P("config.blk")));
        Assert.True(e.Remove(game));
        Assert.Equal(lang, File.ReadAllText(P("settings.ini"))); Assert.Equal(kv, File.ReadAllText(P("user.cfg"))); Assert.Equal(blk, File.ReadAllText(P("config.blk")));
    }

    [Fact]
    public void RegSetsTheDwordAndRemoveRestoresOnlyAnUnchangedValue() {
        string key = @"Software\InstallerTests\" + Guid.NewGuid().ToString("N");
        // Src is the value name, Dst the HKCU subkey, Num the installed DWORD and Vanilla the
        // value Remove writes back.
        var e = E(A("reg", "Lang", key, "5", "0"));
        try {
            Assert.True(e.Install(game));
            Assert.Equal(5, Registry.CurrentUser.OpenSubKey(key).GetValue("Lang"));
            Assert.True(e.Remove(game)); Assert.Equal(0, Registry.CurrentUser.OpenSubKey(key).GetValue("Lang"));
            // The value is changed to 3 after Install, and Remove then leaves 3 instead of writing
            // 0.
            Assert.True(e.Install(game)); Registry.CurrentUser.OpenSubKey(key, true).SetValue("Lang", 3);
            Assert.True(e.Remove(game)); Assert.Equal(3, Registry.CurrentUser.OpenSubKey(key).GetValue("Lang"));
        } finally { Registry.CurrentUser.DeleteSubKeyTree(key, false); }
    }

    [Fact]
    public void LzmsPacksCompressibleBlocksAndStoresTheRest() {
        // The repeated text must pack below a tenth of its size; 4096 seeded random bytes do not
        // compress, so that block is stored raw behind its two Int32 headers, 8 bytes more.
        byte[] text = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("مرحباً بالعالم ", 2000))), noise = new byte[4096];
        new Random(1).NextBytes(noise);
        byte[] packed = Lzms.Pack(text);
        Assert.True(packed.Length < text.Length / 10); Assert.Equal(text, Lzms.Unpack(packed));
        Assert.Equal(noise.Length + 8, Lzms.Pack(noise).Length); Assert.Equal(noise, Lzms.Unpack(Lzms.Pack(noise)));
    }
}
