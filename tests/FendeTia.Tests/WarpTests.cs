using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace FendeTia.Tests;

public class WarpTests
{
    static int Index(string file) => Array.FindIndex(Engine.Tpls, t => t.File == file);

    /// <summary>t's frame at w wide: a 40 px transparent border, stripes inside it, a white disc.</summary>
    internal static Bitmap Frame(Tpl t, int w)
    {
        float s = w / (float)t.W;
        var b = new Bitmap(w, (int)Math.Round(t.H * s), PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(b);
        g.ScaleTransform(s, s);
        for (int y = 40; y < t.H - 40; y += 12)
            g.FillRectangle(y / 12 % 2 == 0 ? Brushes.Gold : Brushes.SteelBlue, 40, y, t.W - 80, Math.Min(12, t.H - 40 - y));
        g.FillEllipse(Brushes.White, t.Cx - t.R, t.Cy - t.R, 2 * t.R, 2 * t.R);
        return b;
    }

    static bool CornersClear(Bitmap b) => new[] { (0, 0), (b.Width - 1, 0), (0, b.Height - 1), (b.Width - 1, b.Height - 1) }
        .All(c => b.GetPixel(c.Item1, c.Item2).A == 0);

    [Fact]
    public void BakePostsQuickFramesThenFullFramesAtPreviewSize()
    {
        var e = TestEngine.New();
        var posted = new Queue<Action>();
        e.PostToUiFunc = a => { lock (posted) posted.Enqueue(a); return true; };
        e.uiHandleCreated = true;
        int i = Index("a01");
        var t = Engine.Tpls[i];
        e.tpl = i;
        e.frameBmp = Frame(t, t.W);
        e.PreviewDisplayWidthPx = 125; e.PreviewZoom = 2;   // 250 px shown → scale 0.25
        e.bakeFrames = 6;
        e.StartBake(i);
        foreach (var kind in new[] { "|quantum|", "|baked|" })
        {
            Action next = null;
            for (var sw = Stopwatch.StartNew(); next == null && sw.ElapsedMilliseconds < 60000; Thread.Sleep(20))
                lock (posted) if (posted.Count > 0) next = posted.Dequeue();
            Assert.NotNull(next);
            Assert.True(e.baking);
            next();
            var bmp = e.PreviewPoseBitmap(out var key);
            Assert.Contains(kind, key);
            Assert.Equal((250, 223), (bmp.Width, bmp.Height));
        }
        // The full set clears baking, and the unchanged bake key starts no second bake.
        Assert.False(e.baking);
    }

    [Fact]
    public void BakeCancelledInItsQuickFramesRetiresTheOnesItMade()
    {
        var e = TestEngine.New();
        e.PostToUiFunc = a => true;   // hand-offs are taken and never run
        e.uiHandleCreated = true;
        int i = Index("a01");
        e.tpl = i;
        e.frameBmp = Frame(Engine.Tpls[i], Engine.Tpls[i].W);
        e.PreviewDisplayWidthPx = 125; e.PreviewZoom = 2;
        e.bakeFrames = 6;
        const BindingFlags F = BindingFlags.NonPublic | BindingFlags.Instance;
        var retired = (List<Bitmap>)typeof(Engine).GetField("retiredBmps", F).GetValue(e);
        // Each bake-size warp takes coeffsLock: holding it keeps the job in its first quick frame.
        lock (typeof(Engine).GetField("coeffsLock", F).GetValue(e))
        {
            e.StartBake(i);
            Thread.Sleep(1000);
            e.StartBake(i);   // cancels the first job
        }
        for (var sw = Stopwatch.StartNew(); sw.ElapsedMilliseconds < 20000; Thread.Sleep(20))
            lock (retired) if (retired.Count > 0) break;
        lock (retired) Assert.Single(retired);
        e.Shutdown();
    }

    [Theory]
    [InlineData("a01")]
    [InlineData("g02")]
    [InlineData("h01")]
    public void WarpKeepsTheDiscAndCornersMovesTheRestAndLoops(string file)
    {
        var e = TestEngine.New();
        var t = Engine.Tpls[Index(file)];
        const double s = 0.25;
        using var src = Frame(t, (int)Math.Round(t.W * s));
        int w = src.Width;
        var sp = TestEngine.Pixels(src);
        Bitmap W(double ph) => e.WarpFrame(src, t, ph, s, null);
        using Bitmap up = W(Math.PI / 2), down = W(3 * Math.PI / 2), p0 = W(0), p2 = W(2 * Math.PI);
        int[] a = TestEngine.Pixels(up), b = TestEngine.Pixels(down);
        double still = (t.DiscR * t.R - 4) * s;
        int moved = 0;
        for (int k = 0; k < sp.Length; k++)
        {
            double dx = k % w + 0.5 - (t.Cx + 0.5) * s, dy = k / w + 0.5 - (t.Cy + 0.5) * s;
            if (dx * dx + dy * dy < still * still) Assert.Equal(sp[k], a[k]);
            else if (a[k] != b[k]) moved++;
        }
        Assert.True(moved > sp.Length / 50, file + " moved " + moved);
        Assert.True(CornersClear(up) && CornersClear(down));
        Assert.Equal(TestEngine.Pixels(p0), TestEngine.Pixels(p2));
    }

    [Fact]
    public void BannerWithAmpZeroStaysAsItWas()
    {
        var e = TestEngine.New();
        var t = Engine.Tpls[Index("b01")];
        using var src = Frame(t, 500);
        using var r = e.WarpFrame(src, t, 1.3, 0.5, null);
        Assert.Equal(TestEngine.Pixels(src), TestEngine.Pixels(r));
    }

    [Fact]
    public void FramesToDirEncodeToAWebMThatKeepsAlpha()
    {
        var e = TestEngine.New();
        int i = Index("h01");
        var t = Engine.Tpls[i];
        e.tpl = i;
        e.frameBmp = Frame(t, t.W);
        e.ribbonText = "";
        var tmp = TestEngine.TempDir();
        Assert.True(e.RenderFramesToDir(false, tmp));
        Assert.Equal(132, Directory.GetFiles(tmp, "f*.png").Length);
        using (var f0 = new Bitmap(Path.Combine(tmp, "f000.png"))) Assert.True(CornersClear(f0));

        var ff = e.FfmpegPath();
        Assert.NotNull(ff);
        var outPath = Path.Combine(tmp, "out.webm");
        // The fallback encode's arguments, as ExportVideoWebM builds them.
        string args = $"-y -framerate 60 -start_number 0 -i \"{Path.Combine(tmp, "f%03d.png")}\" -c:v libvpx-vp9 -pix_fmt yuva420p -b:v 0 -crf 15 -g 132 -keyint_min 132 "
                      + "-auto-alt-ref 0 -lag-in-frames 0 -row-mt 1 -tile-columns 2 "
                      + $"-cpu-used 4 -threads 2 -cues_to_front 1 -an \"{outPath}\"";
        Assert.True(e.RunFfmpeg(ff, args, "ffmpeg-webm.log"));

        // Decoded with libvpx-vp9 (the decoder that reads the alpha track), frame 0 keeps its clear corners.
        var png = Path.Combine(tmp, "x.png");
        using (var p = Process.Start(new ProcessStartInfo(ff, $"-y -c:v libvpx-vp9 -i \"{outPath}\" -frames:v 1 \"{png}\"") { UseShellExecute = false, RedirectStandardError = true }))
        {
            p.StandardError.ReadToEnd();
            p.WaitForExit();
        }
        using var x = new Bitmap(png);
        Assert.Equal((t.W, t.H), (x.Width, x.Height));
        Assert.True(CornersClear(x));
        Assert.Equal(255, x.GetPixel(t.Cx, t.Cy).A);
    }

    [Fact]
    public void FramesToDirRefuseOpaqueCorners()
    {
        var e = TestEngine.New();
        int i = Index("b01");
        e.tpl = i;
        e.frameBmp = new Bitmap(Engine.Tpls[i].W, Engine.Tpls[i].H, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(e.frameBmp)) g.Clear(Color.Gold);
        Assert.False(e.RenderFramesToDir(false, TestEngine.TempDir()));
    }
}
