/*
 * The start: creates the WPF application, the Engine and its window, reads the layout-dump probe
 * from the command line, and writes crash.log beside error.log.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;

namespace FendeTia;

internal static class Program
{
    /// <summary>--test-layout-dump=PATH: where StartProbes writes the layout dump.</summary>
    public static string? LayoutDumpPath;
    private static Engine? engine;

    [STAThread]
    public static void Main(string[] args)
    {
        const string dump = "--test-layout-dump=";
        LayoutDumpPath = args.LastOrDefault(a => a.StartsWith(dump))?.Substring(dump.Length);
        AppDomain.CurrentDomain.UnhandledException += (s, e) => WriteCrashLog("Unhandled", e.ExceptionObject as Exception);
        var app = new Application();
        engine = new Engine();
        app.Run(new MainWindow(engine));
    }

    /// <summary>Appends one entry to crash.log in the folder of error.log.</summary>
    public static void WriteCrashLog(string where, Exception? e)
    {
        try
        {
            var dir = engine?.cfgDir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "fendetia");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "crash.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + where + ": " + e + "\n");
        }
        catch { }
    }
}
