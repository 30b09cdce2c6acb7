/*
 * Draws one animated banner caption. The text is split into text elements, and the font is shrunk
 * until the line fits maxWidth. One slot per element is then laid out around Tx, and each element
 * becomes a path that is moved, turned and scaled by the phase-driven wave. Each path is stroked,
 * filled and lit in order: glow, outline, fill, then shine. All drawing stays inside the band
 * clip, and the caller's Graphics state is restored at the end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;

namespace FendeTia;

internal partial class Engine
{
    /// <summary>
    /// Draws the caption of a banner template one character at a time, laid out in a
    /// TextAnimLayoutInfo centred on (Tx, Ty + dy), animated by phase with period 2π from the
    /// template's TextAnim row and clipped to its BandRect. A null colour means textColor, a
    /// negative font index textFont. The caller holds textDrawLock.
    /// </summary>
    private void DrawTextAnim(Graphics g, Tpl t, string text, float size, float maxWidth, double phase, Color? color, int fontIdx, float dy)
    {
        // TextAnim 的 13 个数：[0] 波动幅度（字号倍数）；[1] 相邻字的相位错开（圈）；[2] 弹跳放大幅度；
        // [3] 逐字波浪的占比（其余为整行同步）；[4] 动作 0 上下浮动 / 1 跳起 / 2 缩放呼吸；[5] 次级幅度；
        // [6] 次级动作 0 无 / 1 摇摆（弧度）/ 2 左右晃（字号倍数）；[7][8] 扫光的相位窗口；
        // [9][10] 弹跳发光的相位窗口；[11] 发光与扫光的 alpha；[12] 填充 0 纯色 / 1 上亮渐变 / 2 下暗渐变
        var p = TextAnim[t.File];
        var r = BandRect[t.File]; // h01：314..982 × 108..292
        Color tc = color ?? textColor;
        int fi = fontIdx < 0 ? textFont : fontIdx;
        FontFamily ff = TextFamily(fi);
        FontStyle fst = TextStyle(fi);
        var els = new List<string>(); // 按字素拆分，代理对不拆开
        var en = StringInfo.GetTextElementEnumerator(text);
        while (en.MoveNext()) els.Add(en.GetTextElement());
        var L = new TextAnimLayoutInfo { Prm = p, Text = text, Tx = t.Tx, Ty = t.Ty + dy, SlotCx = new float[els.Count] };
        var w = new float[els.Count];
        using var sfm = new StringFormat(StringFormat.GenericTypographic);
        // Without this flag a lone space measures zero width and would get no slot.
        sfm.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
        // 与静帧同规则：每次缩 4 px，直到放得下或到 24 px
        for (L.Fs = size; ; L.Fs -= 4)
        {
            using (var fd = new Font(ff, L.Fs, fst, GraphicsUnit.Pixel))
            {
                L.Total = 0;
                for (int i = 0; i < els.Count; i++) L.Total += w[i] = g.MeasureString(els[i], fd, PointF.Empty, sfm).Width;
            }
            // The loop always measures at least once, so a size that starts at 24 or below is used
            // as is.
            if (L.Total <= maxWidth || L.Fs <= 24) break;
        }
        float x = L.Tx - L.Total / 2;
        // Each slot centre is its left edge plus half its width. For w=[20,30] and Tx=100,
        // Total=50, x starts at 75 and the centres are 85 and 110.
        for (int i = 0; i < els.Count; i++) { L.SlotCx[i] = x + w[i] / 2; x += w[i]; }

        double np = NormPhase(phase), lag = 2 * Math.PI * p[1];
        // su and pu are phase positions inside the sweep and glow windows; outside 0..1 the effect
        // is off.
        double su = (np - p[7]) / (p[8] - p[7]), pu = (np - p[9]) / (p[10] - p[9]);
        // Rises from 0 to 1 and back across the glow window, so pu=0.5 gives full glow and a scale
        // of 1+p[2].
        double env = pu > 0 && pu < 1 ? Math.Sin(Math.PI * pu) : 0;
        float ow = Math.Max(3f, L.Fs / 20f);
        // The clip below is undone by Restore, so it never leaks to the caller.
        var st = g.Save();
        g.SetClip(new RectangleF((float)r.left, (float)r.top, (float)(r.right - r.left), (float)(r.bottom - r.top)), CombineMode.Intersect);
        // Dark text gets a white outline, and lighter text a fixed dark one.
        using (var pen = new Pen(tc.R + tc.G + tc.B < 150 ? Color.White : Color.FromArgb(61, 42, 8), ow) { LineJoin = LineJoin.Round })
        using (var sfc = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
        {
            for (int i = 0; i < els.Count; i++)
            {
                double a = phase - lag * i, wv = p[3] * Math.Sin(a) + (1 - p[3]) * Math.Sin(phase);
                float sc = (float)(1 + p[2] * env), ddx = 0, ddy = 0, rot = 0;
                // Using -|wv| makes mode 1 only lift characters, never drop them.
                if (p[4] == 1) ddy = -(float)(p[0] * L.Fs * Math.Abs(wv));
                else if (p[4] == 2) sc *= (float)(1 + 0.5 * p[0] * wv);
                else ddy = (float)(p[0] * L.Fs * wv);
                if (p[6] == 1) rot = (float)(p[5] * Math.Cos(a) * 180 / Math.PI);
                else if (p[6] == 2) ddx = (float)(p[5] * L.Fs * Math.Cos(a));
                using var gp = new GraphicsPath();
                gp.AddString(els[i], ff, (int)fst, L.Fs, PointF.Empty, sfc);
                if (gp.PointCount == 0) continue; // 空格
                // Matrix prepends each call, so the centred glyph is scaled, then rotated about
                // its centre, then moved to its slot.
                using (var m = new Matrix()) { m.Translate(L.SlotCx[i] + ddx, L.Ty + ddy); m.Rotate(rot); m.Scale(sc, sc); gp.Transform(m); }
                // The glow is drawn before the outline, so the outline sits on top.
                if (env > 0)
                    using (var glow = new Pen(Color.FromArgb((int)(p[11] * env), tc), ow * 4) { LineJoin = LineJoin.Round }) g.DrawPath(glow, gp);
                g.DrawPath(pen, gp);
                Color c0 = p[12] == 1 ? Color.FromArgb(tc.A, (tc.R + 255) / 2, (tc.G + 255) / 2, (tc.B + 255) / 2) : tc;
                Color c1 = p[12] == 2 ? Color.FromArgb(tc.A, tc.R * 3 / 5, tc.G * 3 / 5, tc.B * 3 / 5) : tc;
                // Angle 90 runs the gradient top to bottom, from c0 to c1.
                using (Brush fill = p[12] == 0 ? new SolidBrush(tc) : new LinearGradientBrush(gp.GetBounds(), c0, c1, 90f)) g.FillPath(fill, gp);
                // 扫光：窗口内一道白光从左到右逐字扫过
                double k = su >= 0 && su <= 1 ? Math.Max(0, 1 - Math.Abs(su * (els.Count + 2) - 1 - i)) : 0;
                if (k > 0) using (var shine = new SolidBrush(Color.FromArgb((int)(p[11] * k), Color.White))) g.FillPath(shine, gp);
            }
        }
        g.Restore(st);
    }
}
