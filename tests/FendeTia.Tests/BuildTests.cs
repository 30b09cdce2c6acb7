/*
 * Each test gets its own Engine, from TestEngine.New() or on a temporary config folder, sets the
 * fields a method reads, and checks the result: group captions with their counts, refused UI
 * hand-offs, an unreadable config, and where the photo lands in its circle.
 */
using System.Drawing;
using System.IO;
using Xunit;

namespace FendeTia.Tests;

public class BuildTests
{
    [Fact]
    public void ApplyGroupTitlesEachGroupWithItsCount()
    {
        var e = TestEngine.New();
        e.groupLbl = new UiLabel();
        var titles = new[] { "圆形模板 · 21 款", "横向古风 · 3 款", "横向横幅 · 6 款" };
        for (var g = 0; g < 3; g++)
        {
            e.groupSel = g;
            e.ApplyGroup();
            Assert.Equal(titles[g], e.groupLbl.Text);
        }
    }

    [Fact]
    public void HandOffIsRefusedWithoutUi()
    {
        var e = TestEngine.New();
        var ran = false;
        Assert.False(e.PostToUi(() => ran = true));
        e.PostToUiFunc = a => { a(); return true; };
        e.uiHandleCreated = true;
        e.uiDisposed = true;
        // Even with a hand-off function set and the handle created, a disposed UI refuses, and the
        // action never runs.
        Assert.False(e.PostToUi(() => ran = true));
        Assert.False(ran);
    }

    [Fact]
    public void BrokenConfigGivesEmptyCfg()
    {
        var dir = TestEngine.TempDir();
        // Truncated JSON: LoadCfg must leave cfg empty rather than throw.
        File.WriteAllText(Path.Combine(dir, "config.json"), "{\"token\":");
        var e = new Engine { cfgDir = dir };
        e.LoadCfg();
        Assert.Empty(e.cfg);
    }

    [Fact]
    public void PhotoIsDrawnInTheCircleAtItsOffset()
    {
        var e = TestEngine.New();
        var t = Engine.Tpls[e.tpl];
        e.photo = new Bitmap(100, 100);
        using (var g = Graphics.FromImage(e.photo)) { g.Clear(Color.Red); g.FillRectangle(Brushes.Blue, 50, 0, 50, 100); }
        // The photo is red on its left half and blue on its right; with ox = 40, red is expected
        // 20 px right of the circle centre, blue at 60 px, and nothing 40 px above the circle.
        e.ox = 40;
        using var b = new Bitmap(t.W, t.H);
        using (var g = Graphics.FromImage(b)) e.DrawInto(g, true, null, -1, true, false);
        Assert.Equal(Color.Red.ToArgb(), b.GetPixel(t.PhotoCx + 20, t.PhotoCy).ToArgb());
        Assert.Equal(Color.Blue.ToArgb(), b.GetPixel(t.PhotoCx + 60, t.PhotoCy).ToArgb());
        Assert.Equal(0, b.GetPixel(t.PhotoCx, t.PhotoCy - t.PhotoR - 40).A);
    }
}
