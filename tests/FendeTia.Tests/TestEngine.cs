using System;
using System.Drawing;
using System.Drawing.Imaging;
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

    /// <summary>The bitmap's pixels as ARGB ints, row by row.</summary>
    public static int[] Pixels(Bitmap b)
    {
        var p = new int[b.Width * b.Height];
        var d = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        System.Runtime.InteropServices.Marshal.Copy(d.Scan0, p, 0, p.Length);
        b.UnlockBits(d);
        return p;
    }
}
