using System;
using System.IO;

namespace FendeTia.Tests;

/// <summary>An Engine whose config and logs live in a fresh temp folder.</summary>
internal static class TestEngine
{
    public static string TempDir()
    {
        var d = Path.Combine(Path.GetTempPath(), "fendetia-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    public static Engine New(string? dir = null)
    {
        var e = new Engine { cfgDir = dir ?? TempDir() };
        e.cfg.Clear();
        return e;
    }
}
