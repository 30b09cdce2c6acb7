using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace FendeTia;

// 形变场：翅膀扇动、古风摆动与流苏、横幅波浪。
internal partial class Engine
{
    /// <summary>
    /// A new bitmap the size of src (src is the frame at scale times the template's size): each
    /// pixel is sampled bilinearly, alpha weighted, from src at its place minus the field's
    /// displacement at that phase; samples outside src are transparent and pixels the field does
    /// not move are copied as they are. Rows run in parallel with po, or WarpPO when it is null.
    /// </summary>
    internal Bitmap WarpFrame(Bitmap src, Tpl t, double phase, double scale, ParallelOptions? po)
    {
        int w = src.Width, h = src.Height;
        float[][] ch;
        if (w == t.W && h == t.H) ch = FieldCoeffs(t);
        else lock (coeffsLock)
        {
            // 烘焙尺寸的系数副本：同一模板同一缩放只算一次
            if (bakeCh == null || bakeFile != t.File || bakeChScale != scale)
            {
                bakeCh = BuildField(t, w, h, scale, bakeHarm);
                bakeFile = t.File; bakeChScale = scale;
            }
            ch = bakeCh;
        }
        // 相位先归一到 [0, 2π)：2π 与 0 得到逐位相同的帧
        phase = NormPhase(phase);
        var wt = new float[ch.Length];
        for (int j = 0; j < ch.Length; j++)
        {
            int k = j / 4 + 1;
            wt[j] = (float)(j % 2 == 0 ? Math.Cos(k * phase) : Math.Sin(k * phase));
        }
        var act = Enumerable.Range(0, ch.Length).Where(j => ch[j] != null).ToArray();

        var sp = new int[w * h];
        var dp = new int[w * h];
        var rect = new Rectangle(0, 0, w, h);
        var sd = src.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try { Marshal.Copy(sd.Scan0, sp, 0, sp.Length); }
        finally { src.UnlockBits(sd); }
        Parallel.For(0, h, po ?? WarpPO, y =>
        {
            for (int x = 0, i = y * w; x < w; x++, i++)
            {
                float dx = 0, dy = 0;
                foreach (int j in act)
                {
                    float v = ch[j][i] * wt[j];
                    if ((j & 2) == 0) dx += v; else dy += v;
                }
                dp[i] = dx == 0 && dy == 0 ? sp[i] : Bilerp(sp, w, h, x - dx, y - dy);
            }
        });
        var dst = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        var dd = dst.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        try { Marshal.Copy(dp, 0, dd.Scan0, dp.Length); }
        finally { dst.UnlockBits(dd); }
        return dst;
    }

    /// <summary>
    /// The ARGB of p (w×h) at (sx, sy), bilinear over the four neighbours with colours weighted by
    /// their alpha; neighbours outside the image count as transparent.
    /// </summary>
    static int Bilerp(int[] p, int w, int h, double sx, double sy)
    {
        int x0 = (int)Math.Floor(sx), y0 = (int)Math.Floor(sy);
        double fx = sx - x0, fy = sy - y0;
        double a = 0, r = 0, g = 0, b = 0;
        for (int n = 0; n < 4; n++)
        {
            int x = x0 + (n & 1), y = y0 + (n >> 1);
            if ((uint)x >= (uint)w || (uint)y >= (uint)h) continue;
            int c = p[y * w + x];
            double wa = ((n & 1) != 0 ? fx : 1 - fx) * ((n >> 1) != 0 ? fy : 1 - fy) * ((c >> 24) & 255);
            a += wa; r += wa * ((c >> 16) & 255); g += wa * ((c >> 8) & 255); b += wa * (c & 255);
        }
        if (a <= 0) return 0;
        int A = Math.Min(255, (int)(a + 0.5));
        if (A == 0) return 0;
        return A << 24 | Math.Min(255, (int)(r / a + 0.5)) << 16 | Math.Min(255, (int)(g / a + 0.5)) << 8 | Math.Min(255, (int)(b / a + 0.5));
    }

    /// <summary>
    /// The full-size warp of frame, else frameBmp, that an export frame draws. Export already
    /// renders its frames on parallel workers, so the rows run on one (WarpPO1).
    /// </summary>
    private Bitmap WarpedFor(Tpl t, double phase, Bitmap? frame)
    {
        var src = frame ?? frameBmp;
        return WarpFrame(src, t, phase, (double)src.Width / t.W, WarpPO1);
    }

    /// <summary>
    /// The coefficients of t's field at template size, built once per template under coeffsLock
    /// (see BuildField).
    /// </summary>
    private float[][] FieldCoeffs(Tpl t)
    {
        lock (coeffsLock)
        {
            if (fieldCh == null || fieldFile != t.File)
            {
                fieldCh = BuildField(t, t.W, t.H, 1, fieldHarm);
                fieldFile = t.File;
            }
            return fieldCh;
        }
    }

    /// <summary>
    /// t's displacement field on a w×h grid at scale s of the template, as 4·harm channels of
    /// per-pixel weights in grid pixels: for k = 1..harm in turn dx·cos kφ, dx·sin kφ, dy·cos kφ,
    /// dy·sin kφ. The displacement at phase φ is the weighted sum, so every field has period 2π.
    /// A channel the field does not use is null. Nothing within max(DiscR, Rout, Rs)·R of (Cx, Cy)
    /// moves: Rout is the photo ring's outer edge and Rs where the wings start, and motion grows
    /// smoothly beyond the farthest of them.
    /// </summary>
    static float[][] BuildField(Tpl t, int w, int h, double s, int harm)
    {
        var ch = new float[4 * harm][];
        Tassels.TryGetValue(t.File, out var tas);
        bool hasBand = BandRect.TryGetValue(t.File, out var band);
        if (t.Field == "D" || t.Field == "B") foreach (int j in new[] { 1, 3 }) ch[j] = new float[w * h];
        if (t.Field == "D") foreach (int j in new[] { 5, 7 }) ch[j] = new float[w * h];
        if (t.Field == "B" && tas != null) for (int j = 4; j < 8; j++) ch[j] = new float[w * h];
        if (t.Field == "H" && t.Amp != 0 && hasBand) foreach (int j in new[] { 2, 3 }) ch[j] = new float[w * h];
        double r0 = Math.Max(Math.Max(t.DiscR, t.Rout), t.Rs) * t.R;
        Parallel.For(0, h, WarpPO, y =>
        {
            double Y = (y + 0.5) / s - 0.5, v = Y - t.Cy;
            for (int x = 0, i = y * w; x < w; x++, i++)
            {
                double X = (x + 0.5) / s - 0.5, u = X - t.Cx, rc = Math.Sqrt(u * u + v * v);
                if (rc <= r0) continue;   // 静止圆盘：照片孔不动
                // 圆盘外 0.25R 内由 0 渐到 1，供流苏与横幅用
                double m = Smooth(r0, r0 + 0.25 * t.R, rc);
                if (t.Field == "D")
                {
                    // 扇翅：绕中心转向切线、乘 cos²（水平方向最大、竖轴上为 0），左右镜像；
                    // 随距离平滑增大到 Lmax 处的 Amp。时间曲线 sin φ + 0.2 sin 2φ（峰值约 1.07）
                    double a = t.Amp * s * Smooth(r0, t.Lmax, rc) / 1.07;
                    double ex = -u * v / (rc * rc), ey = u * u / (rc * rc);
                    ch[1][i] = (float)(a * ex); ch[3][i] = (float)(a * ey);
                    ch[5][i] = (float)(0.2 * a * ex); ch[7][i] = (float)(0.2 * a * ey);
                }
                else if (t.Field == "B")
                {
                    // 摆动：绕中心来回轻转，幅度为翅膀的一半
                    double a = 0.5 * t.Amp * s * Smooth(r0, t.Lmax, rc);
                    ch[1][i] = (float)(-a * v / rc); ch[3][i] = (float)(a * u / rc);
                    if (tas == null) continue;
                    for (int q = 0; q < tas.Length; q++)
                    {
                        // 流苏：在支点下方、半径 r 内绕支点摆，角度 ∝ sin(2φ + 1.3q)，离支点越远越弱
                        double du = X - tas[q].x, dv = Y - tas[q].y, dist = Math.Sqrt(du * du + dv * dv);
                        if (dist >= tas[q].r || dv <= 0) continue;
                        double th = 3 * t.Amp / tas[q].r * s * m * (1 - Smooth(0, tas[q].r, dist)) * Smooth(0, 0.25 * tas[q].r, dv);
                        double c = Math.Cos(1.3 * q), sn = Math.Sin(1.3 * q);
                        ch[4][i] += (float)(-th * sn * dv); ch[5][i] += (float)(-th * c * dv);
                        ch[6][i] += (float)(th * sn * du); ch[7][i] += (float)(th * c * du);
                    }
                }
                else if (ch[2] != null)
                {
                    // 横幅：带内竖向波沿 x 传播（一条带 1.5 个波长），
                    // 左右两端在带内渐入渐出，上下在带外 2·Amp+8 内渐出，使带边随波一起动
                    double fx = 0.15 * (band.right - band.left), my = 2 * t.Amp + 8;
                    double e = Smooth(band.left, band.left + fx, X) * (1 - Smooth(band.right - fx, band.right, X))
                             * Smooth(band.top - my, band.top, Y) * (1 - Smooth(band.bottom, band.bottom + my, Y)) * m;
                    if (e == 0) continue;
                    double a = t.Amp * s * e, kx = 3 * Math.PI / (band.right - band.left) * (X - band.left);
                    // a·sin(kx − φ) = a·sin kx·cos φ − a·cos kx·sin φ
                    ch[2][i] = (float)(a * Math.Sin(kx)); ch[3][i] = (float)(-a * Math.Cos(kx));
                }
            }
        });
        return ch;
    }

    /// <summary>0 at or below e0, 1 at or above e1, smoothstep between.</summary>
    static double Smooth(double e0, double e1, double x)
    {
        double k = Math.Max(0, Math.Min(1, (x - e0) / (e1 - e0)));
        return k * k * (3 - 2 * k);
    }

    /// <summary>
    /// The preview's shown width (PreviewDisplayWidthPx·PreviewZoom, set by the window) over t.W,
    /// at most 1; 0.5 while the window has not said.
    /// </summary>
    private double BakeScaleFor(Tpl t)
        => PreviewDisplayWidthPx > 0 ? Math.Min(1, PreviewDisplayWidthPx * PreviewZoom / t.W) : 0.5;

    /// <summary>What a bake depends on: the template, the bake scale and bakeFrames.</summary>
    private string BakeKeyFor(Tpl t)
        => t.File + "|" + BakeScaleFor(t).ToString("R", CultureInfo.InvariantCulture) + "|" + bakeFrames;
}
