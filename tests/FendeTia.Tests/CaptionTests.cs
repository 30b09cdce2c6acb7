using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using Xunit;

namespace FendeTia.Tests;

public class CaptionTests
{
    static readonly Color Green = Color.FromArgb(30, 200, 90);

    /// <summary>Draws only the caption of the snap's template (or the current one) and returns its ARGB pixels.</summary>
    static int[] Caption(Engine e, Tpl t, Engine.DrawSnap? snap, double ph)
    {
        using var b = new Bitmap(t.W, t.H, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(b)) e.DrawInto(g, false, snap, ph, false, true);
        return TestEngine.Pixels(b);
    }

    [Fact]
    public void StillCaptionDrawsInItsColourAtItsAnchor()
    {
        var e = TestEngine.New();
        e.tpl = 0;
        var t = Engine.Tpls[0];
        e.ribbonText = "头像框";
        e.textColor = Green;
        e.textDy = 60;
        var px = Caption(e, t, null, -1);
        int cy = t.Ty + 60, inColour = 0;
        for (var i = 0; i < px.Length; i++)
        {
            if ((px[i] >> 24) == 0) continue;
            int x = i % t.W, y = i / t.W;
            Assert.True(Math.Abs(x - t.Tx) < 150 && Math.Abs(y - cy) < 45, $"pixel at ({x},{y})");
            if (px[i] == Green.ToArgb()) inColour++;
        }
        Assert.True(inColour > 200, "fill pixels: " + inColour);
    }

    [Fact]
    public void AnimatedBannerCaptionMovesRepeatsAndStaysInBand()
    {
        var e = TestEngine.New();
        var t = Engine.Tpls.First(x => x.File == "h01");
        var snap = new Engine.DrawSnap { T = t, Text = "头像框 ABC", TextColor = Green, TextSize = 200, FontIdx = 0, TextDy = 80 };
        var a = Caption(e, t, snap, 2.2);
        var b = Caption(e, t, snap, 3.7);
        Assert.False(a.SequenceEqual(b));
        Assert.True(b.SequenceEqual(Caption(e, t, snap, 3.7 + 2 * Math.PI)));
        // BandRect h01 = (314,108,982,292): left, top, right, bottom; the caption at Ty+80 = 281 crosses the bottom
        foreach (var px in new[] { a, b })
        {
            int inside = 0;
            for (var i = 0; i < px.Length; i++)
            {
                if ((px[i] >> 24) == 0) continue;
                int x = i % t.W, y = i / t.W;
                Assert.True(x >= 314 && x <= 982 && y >= 108 && y <= 292, $"pixel at ({x},{y})");
                inside++;
            }
            Assert.True(inside > 500, "caption pixels: " + inside);
        }
    }

    [Fact]
    public void FontButtonsLoadTheEmbeddedFamilies()
    {
        var e = TestEngine.New();
        var names = new[] { "Ma Shan Zheng", "ZCOOL KuaiLe", "Smiley Sans", "ZCOOL XiaoWei" };
        for (var i = 1; i <= 4; i++) Assert.StartsWith(names[i - 1], e.TextFamily(i).Name); // Windows may add " Oblique"
    }
}
