/*
 * Build step: turns a game's files/ folder into the payload.lzms that Installer.csproj embeds.
 * Usage: Packer.exe <folder> <out.lzms>. The output is rewritten only when its bytes change, so
 * the installer is recompiled exactly when the payload differs.
 */
using System;
using System.IO;
using System.Linq;

static class Packer {
    static int Main(string[] args) {
        if (args.Length != 2) { Console.Error.WriteLine("usage: Packer.exe <folder> <out.lzms>"); return 2; }
        byte[] packed = Lzms.Pack(Lzms.Bundle(args[0]));
        if (!File.Exists(args[1]) || !File.ReadAllBytes(args[1]).SequenceEqual(packed)) File.WriteAllBytes(args[1], packed);
        Console.WriteLine("payload: " + args[1] + " (" + packed.Length + " bytes)");
        return 0;
    }
}
