using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace FendeTia.Tests;

public class PacksTests
{
    /// <summary>An engine whose UI thread is the test: posted actions wait in a queue for Pump.</summary>
    private static Engine WithUi(Engine e, ConcurrentQueue<Action> ui)
    {
        e.PostToUiFunc = a => { ui.Enqueue(a); return true; };
        e.uiHandleCreated = true;
        return e;
    }

    private static Engine Licensed(ConcurrentQueue<Action> ui)
    {
        var e = WithUi(TestEngine.New(), ui);
        e.verified = true;
        e.cfg["token"] = "test";
        e.cfg["expires"] = "0";
        return e;
    }

    /// <summary>Runs posted actions until done, 20 s at most.</summary>
    private static void Pump(ConcurrentQueue<Action> ui, Func<bool> done)
    {
        var sw = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(sw.ElapsedMilliseconds < 20000, "timed out");
            while (ui.TryDequeue(out var a)) a();
            Thread.Sleep(10);
        }
    }

    private static void Choose(Engine e, ConcurrentQueue<Action> ui, int i)
    {
        e.LoadTemplate(i);
        Pump(ui, () => e.loadedTpl == i);
    }

    [Fact]
    public void ChoosingATemplateInstallsItsFrameAndCaptionSize()
    {
        var ui = new ConcurrentQueue<Action>();
        var e = Licensed(ui);
        // v19 big wing, a05 round, b01 banner (last, the smallest to bake)
        foreach (var (i, size) in new[] { (16, 133), (4, 92), (24, 118) })
        {
            Choose(e, ui, i);
            Assert.Equal(i, e.tpl);
            Assert.Equal(new Size(Engine.Tpls[i].W, Engine.Tpls[i].H), e.frameBmp!.Size);
            Assert.Equal(size, e.textSize);
            Assert.Equal(size, e.tsBar.Value);
            Assert.Equal(new[] { i }, e.thumbBtns.Where(b => b.Selected).Select(b => b.Index));
        }
        e.Shutdown();
    }

    [Fact]
    public void ChoosingWithoutLicenceKeepsThePreviousTemplateAndCountsAFailure()
    {
        var ui = new ConcurrentQueue<Action>();
        var e = Licensed(ui);
        Choose(e, ui, 24);
        var frame = e.frameBmp;
        e.verified = false;
        e.LoadTemplate(0);
        Pump(ui, () => e.previewLoadAttempts > 0);
        e.uiDisposed = true; // 停掉自动重试
        e.Shutdown();
        Assert.Equal(1, e.previewLoadAttempts);
        Assert.Equal(24, e.tpl);
        Assert.Equal(24, e.loadedTpl);
        Assert.Same(frame, e.frameBmp);
        Assert.Equal("模板预览加载失败，正在自动重试…", e.status.Text);
        Assert.Contains("LoadPack 返回 null", File.ReadAllText(Path.Combine(e.cfgDir, "error.log")));
    }

    [Fact]
    public void ThumbsFillAllButtonsAndASecondEngineReadsTheDiskCache()
    {
        // Neither engine is licensed: the thumbnails are only listed.
        var dir = TestEngine.TempDir();
        var ui = new ConcurrentQueue<Action>();
        var e = WithUi(TestEngine.New(dir), ui);
        e.LoadThumbsAsync();
        Pump(ui, () => !e.thumbsLoading);
        Assert.Equal(30, e.thumbBtns.Count(b => b.Image != null));
        var cache = Directory.GetFiles(Path.Combine(dir, "thumb-cache"), "*.png", SearchOption.AllDirectories);
        Assert.Equal(30, cache.Length);

        // A marked cache file shows that the second engine took the cache, not the pack.
        using (var mark = new Bitmap(3, 3)) mark.Save(cache.Single(f => Path.GetFileName(f) == "a01.png"), ImageFormat.Png);
        var e2 = WithUi(TestEngine.New(dir), ui);
        e2.LoadThumbsAsync();
        Pump(ui, () => !e2.thumbsLoading);
        Assert.Equal(30, e2.thumbBtns.Count(b => b.Image != null));
        Assert.Equal(3, e2.thumbBtns[0].Image!.Width);
    }
}
