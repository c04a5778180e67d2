/*
 * The start: Installer.exe install|remove|status "<game folder>".
 */
using System;
using System.IO;
using System.Text;

/// <summary>
/// Parses the verb and folder, checks the folder before acting, and maps each outcome to an exit
/// code for the caller.
/// </summary>
static class Program {
    static int Main(string[] args) {
        // UTF8Encoding(false) writes no byte-order mark, so redirected output starts with the
        // message text.
        Console.OutputEncoding = new UTF8Encoding(false);
        // A wrong argument count or a verb outside the three returns 2 before the config is read.
        if (args.Length != 2 || (args[0] != "install" && args[0] != "remove" && args[0] != "status")) {
            Console.Error.WriteLine("الاستخدام: Installer.exe install|remove|status \"<مجلد اللعبة>\""); return 2; }
        // Engine reports through this callback: failures go to standard error, other messages to
        // standard output.
        var e = new Engine(Cfg.Load(), delegate(string m, bool fail) { (fail ? Console.Error : Console.Out).WriteLine(m); });
        string game = Path.GetFullPath(args[1]);
        if (!e.ValidGame(game)) { Console.Error.WriteLine("هذا المجلد ليس مجلد اللعبة: " + game); return 1; }
        // status skips the running-game check and returns 0 once the folder is valid.
        if (args[0] == "status") { Console.WriteLine(e.IsInstalled(game) ? "التعريب مثبّت." : "التعريب غير مثبّت."); return 0; }
        if (e.GameRunning()) { Console.Error.WriteLine("اللعبة تعمل الآن: أغلقها ثم أعد المحاولة."); return 1; }
        return (args[0] == "install" ? e.Install(game) : e.Remove(game)) ? 0 : 1;
    }
}
