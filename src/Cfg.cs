/*
 * The game's configuration, read from the config.json embedded beside the payload. A list the file
 * leaves out stays empty.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;

class Cfg {
    /// <summary>
    /// Each variant is a name, a path relative to the game folder, and that file's size as text.
    /// </summary>
    public List<string[]> Variants = new List<string[]>();
    public List<Act> Acts = new List<Act>();
    public List<string> Markers = new List<string>(), Procs = new List<string>(), Notes = new List<string>();

    public static Cfg Load() {
        var asm = Assembly.GetExecutingAssembly();
        using (var s = asm.GetManifestResourceStream(asm.GetManifestResourceNames().First(x => x.EndsWith("config.json"))))
        using (var r = new StreamReader(s, Encoding.UTF8)) return new JavaScriptSerializer().Deserialize<Cfg>(r.ReadToEnd());
    }
}

/// <summary>
/// One configured action; Engine reads each field as its Kind needs it.
/// </summary>
class Act {
    public string Kind, Src, Dst, Root, Num, Vanilla, Variant, List;
}
