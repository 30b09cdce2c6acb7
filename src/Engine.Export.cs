/*
 * Draws the animated overlay effects and exports the current design, either as one still PNG or as
 * a 132-frame transparent VP9 WebM loop. Every export works from a DrawSnap: a copy of the
 * template, text settings and bitmaps taken from preview state when the export starts.
 * ExportVideoWebM runs on a background thread. It first tries ExportWebMPipe, which renders frames
 * in parallel chunks and streams raw BGRA bytes into ffmpeg's stdin. If that fails, it renders a
 * PNG sequence with RenderFramesToDir and encodes it with RunFfmpeg. The exporting and
 * exportCancel flags, lastExportError and the UI callbacks through PostToUi tie the steps together.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Win32;

namespace FendeTia;

internal partial class Engine
{
    // ===== 导出 =====
    // 导出画的是 DrawInto（与预览一致）。
    // WebM：stdin 管道实时送帧给 ffmpeg；管道失败时回退 PNG 序列再编码。
    // 一圈 132 帧，编码帧率 60fps。

    // 多线程导出：每个 worker 持自己的 DrawSnap（Frame/PhotoScaled 本地副本），互不锁状态。
    // worker 数上限 6、留一核，ffmpeg 降低优先级。

    // 光环特效：呼吸光圈 + 旋转拖尾弧 + 闪烁星芒；无翅膀模板另加上升光点
    void DrawEffects(Graphics g, Tpl t, double phase)
    {
        // Templates without wings get a second counter-rotating arc, 16 sparkles instead of 8, and
        // the rising dots at the end.
        bool noWing = !t.Wing;
        // pulse stays in 0..1 and runs two cycles per 2π of phase, so the glow alpha swings
        // between 36 and 76.
        float pulse = (float)(0.5 + 0.5 * Math.Sin(phase * 2));
        using (var glow = new Pen(Color.FromArgb((int)(36f + 40f * pulse), 255, 190, 220), Math.Max(6f, t.R * 0.1f)))
            g.DrawEllipse(glow, t.Cx - t.R * 1.02f, t.Cy - t.R * 1.02f, t.R * 2.04f, t.R * 2.04f);

        // DrawArc takes degrees, so converting phase from radians makes the arcs turn one full
        // circle per 2π of phase.
        double deg = phase * 180 / Math.PI;
        for (int arc = 0; arc < (noWing ? 2 : 1); arc++)
        {
            // Each arc is a tail of short segments, 30 for the main arc and 20 for the second.
            int segs = arc == 0 ? 30 : 20;
            for (int i = 0; i < segs; i++)
            {
                // Alpha falls off quadratically along the tail. On arc 0, i=0 gives 165, i=15
                // gives 165·0.25≈41 and i=29 gives about 0.
                int alpha = (int)((arc == 0 ? 165 : 110) * Math.Pow(1 - (double)i / segs, 2));
                using var pen = new Pen(Color.FromArgb(alpha, 255, 255, 255), Math.Max(4f, t.R * (arc == 0 ? 0.07f : 0.045f)))
                {
                    StartCap = System.Drawing.Drawing2D.LineCap.Round,
                    EndCap = System.Drawing.Drawing2D.LineCap.Round,
                };
                // Each segment starts 3.2° further back but sweeps 3.4°, so neighbouring segments
                // overlap by 0.2° and the tail draws without gaps. Arc 1 starts 180° opposite and
                // uses -deg, so it turns the other way.
                float startAngle = arc == 0 ? (float)(deg - i * 3.2) : (float)(-deg + 180 + i * 3.2);
                g.DrawArc(pen, t.Cx - t.R, t.Cy - t.R, t.R * 2, t.R * 2, startAngle, 3.4f);
            }
        }

        int sparkles = noWing ? 16 : 8;
        for (int p = 0; p < sparkles; p++)
        {
            // Sparkle positions depend only on p, not phase, so sparkles stay in place and only
            // their size and alpha animate.
            double ang = p * 2.399 + 0.5;
            // The radial offset comes from p*37%10. For p=1 that is 7, so dist = R·(1.08+0.21) =
            // 1.29R. The overall range is 1.08R to 1.35R.
            float dist = t.R * (1.08f + 0.3f * (p * 37 % 10 / 10f));
            float x = (float)(t.Cx + Math.Cos(ang) * dist);
            float y = (float)(t.Cy + Math.Sin(ang) * dist);
            // Each sparkle's twinkle is offset by p·1.7 rad so they do not blink together. twinkle
            // in 0..1 drives an alpha of 0..225 and a size from 2 px up to 0.055R+2.
            float twinkle = (float)(0.5 + 0.5 * Math.Sin(phase * 3 + p * 1.7));
            float size = t.R * 0.055f * twinkle + 2f;
            // k places the inner vertices close to the centre, so the eight points form a thin
            // four-pointed star.
            float k = size * 0.28f;
            using var brush = new SolidBrush(Color.FromArgb((int)(225f * twinkle), 255, 246, 210));
            g.FillPolygon(brush, new[]
            {
                new PointF(x, y - size), new PointF(x + k, y - k), new PointF(x + size, y), new PointF(x + k, y + k),
                new PointF(x, y + size), new PointF(x - k, y + k), new PointF(x - size, y), new PointF(x - k, y - k),
            });
        }

        // Winged templates stop after the sparkles.
        if (!noWing) return;
        for (int j = 0; j < 20; j++)
        {
            // life repeats once per 2π of phase, and the j*0.173 offset staggers the dots. For
            // non-negative phase it stays in [0,1).
            double life = (phase / (Math.PI * 2) + j * 0.173) % 1;
            // j*53%100 spreads the dots horizontally. j=1 gives 53, so the dot sits 0.03·2.7R ≈
            // 0.08R right of centre. The full spread is about ±1.35R.
            float px = t.Cx + (j * 53 % 100 / 100f - 0.5f) * t.R * 2.7f;
            // Each dot rises from 1.25R below the centre to 1.25R above it as life goes from 0 to
            // 1.
            float py = (float)(t.Cy + t.R * 1.25 - life * t.R * 2.5);
            float rad = 2.5f + j % 4;
            // sin(life·π) fades each dot in and out, peaking at alpha 190 when life is 0.5.
            using var dot = new SolidBrush(Color.FromArgb((int)(190 * Math.Sin(life * Math.PI)), 255, 220, 240));
            g.FillEllipse(dot, px - rad, py - rad, rad * 2, rad * 2);
        }
    }

    /// <summary>
    /// Leaves one core free and clamps to 2..6 workers. Four cores give 3, sixteen cores give 6,
    /// two cores give 2.
    /// </summary>
    static int ExportThreads => Math.Max(2, Math.Min(6, Environment.ProcessorCount - 1));

    // 展开 AggregateException / InnerException，去重后拼成一行可读错误
    public static string DescribeError(Exception e)
    {
        // Messages collect in order of first appearance. A line with the same type and message is
        // kept only once.
        var msgs = new List<string>();
        void Walk(Exception x)
        {
            // An AggregateException adds no line of its own; only its inner exceptions are walked.
            if (x is AggregateException agg)
            {
                foreach (var inner in agg.InnerExceptions) Walk(inner);
                return;
            }
            var line = x.GetType().Name + "：" + x.Message;
            if (!msgs.Contains(line)) msgs.Add(line);
            if (x.InnerException != null) Walk(x.InnerException);
        }
        Walk(e);
        return string.Join("；", msgs);
    }

    // 导出时刻预览状态的快照副本（不碰共享 Bitmap）。
    // 快照带 Index/FontIdx/TextDy，导出画进独立 Graphics。
    DrawSnap MakeExportSnap(bool withPhoto)
    {
        // Taken on the calling thread so that later preview edits do not change an export in
        // progress. The bitmap copies belong to the snapshot, so the caller must pass it to
        // DisposeSnap.
        var t = Tpls[tpl];
        Bitmap pscaled = withPhoto ? PhotoScaled(t) : null;
        return new DrawSnap
        {
            T = t, Index = tpl,
            Frame = frameBmp != null ? new Bitmap(frameBmp) : null,
            PhotoScaled = pscaled != null ? new Bitmap(pscaled) : null,
            Text = ribbonText, TextColor = textColor, TextSize = textSize,
            Ox = ox, Oy = oy, FontIdx = textFont, TextDy = textDy,
        };
    }

    /// <summary>
    /// Each Dispose is guarded separately, and both fields are nulled, so a second call does
    /// nothing.
    /// </summary>
    static void DisposeSnap(DrawSnap snap)
    {
        try { snap.Frame?.Dispose(); } catch { }
        try { snap.PhotoScaled?.Dispose(); } catch { }
        snap.Frame = null; snap.PhotoScaled = null;
    }

    // 调用方负责释放返回的 Bitmap（worker 内 using）。独立 Graphics 渲染。
    Bitmap RenderExportFrame(DrawSnap snap, bool withPhoto, int i, int ow, int oh)
    {
        // The caller owns and disposes the returned frame.
        var t = snap.T;
        var bmp = new Bitmap(ow, oh, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            // Drawing happens in template coordinates and is scaled to ow×oh. When oh was rounded
            // down to an even value, the frame is squeezed vertically by at most one pixel.
            g.ScaleTransform(ow / (float)t.W, oh / (float)t.H);
            // Frame i gets phase 2π·i/132 − 0.9, so a hypothetical frame 132 would equal frame 0
            // and the loop joins without a visible jump.
            DrawInto(g, withPhoto, snap, NormPhase(Math.PI * 2 * i / 132 - 0.9), false, false);
        }
        return bmp;
    }

    // 并行渲染 count 帧 → consume(frameIndex, frame)；帧在 consume 返回后释放，各 worker 的 snap 完成后释放
    // onDone(doneAbs)：每帧渲染+consume 实际完成后触发（进度用，真实完成数，非排队数）。
    void ParallelRenderChunk(DrawSnap snap, bool withPhoto, int start, int count, int ow, int oh,
                             Action<int, Bitmap> consume, Action<int> onDone = null)
    {
        var t = snap.T;
        // Both caches are filled once here, before any worker starts drawing.
        if (t.Field != "") FieldCoeffs(t);   // 预热系数缓存，避免多线程竞争
        TextFamily(snap.FontIdx);             // 预热字体缓存

        // A 12-frame chunk with ExportThreads = 6 gives 6 workers. A 1-frame request gives a
        // single worker.
        int nw = Math.Max(1, Math.Min(ExportThreads, count));
        var subs = new DrawSnap[nw];
        // Every worker gets its own bitmap copies, because a GDI+ Bitmap must not be used by two
        // threads at once.
        for (int w = 0; w < nw; w++)
            subs[w] = new DrawSnap
            {
                T = t, Index = snap.Index,
                Frame = snap.Frame != null ? new Bitmap(snap.Frame) : null,
                PhotoScaled = snap.PhotoScaled != null ? new Bitmap(snap.PhotoScaled) : null,
                Text = snap.Text, TextColor = snap.TextColor, TextSize = snap.TextSize,
                Ox = snap.Ox, Oy = snap.Oy, FontIdx = snap.FontIdx, TextDy = snap.TextDy,
            };

        // next starts at start-1 so the first Interlocked.Increment hands out frame start. Workers
        // pull indexes dynamically, so consume receives frames out of order and must place them by
        // index.
        int next = start - 1, done = 0;
        var errors = new ConcurrentQueue<Exception>();
        var tasks = new System.Threading.Tasks.Task[nw];
        for (int w = 0; w < nw; w++)
        {
            var local = subs[w];
            tasks[w] = System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // A worker stops as soon as the export is cancelled or any worker has queued
                    // an error. Frames already handed out still finish.
                    while (!exportCancel && errors.IsEmpty)
                    {
                        int i = System.Threading.Interlocked.Increment(ref next);
                        if (i >= start + count) break;
                        using var frm = RenderExportFrame(local, withPhoto, i, ow, oh);
                        consume(i, frm);
                        // done counts fully consumed frames, so progress reflects real completion.
                        // In the chunk starting at 12, the third finished frame reports 15.
                        int d = System.Threading.Interlocked.Increment(ref done);
                        // Exceptions from the progress callback are swallowed so they cannot abort
                        // rendering.
                        try { onDone?.Invoke(start + d); } catch { }
                    }
                }
                catch (Exception inner) { errors.Enqueue(inner); }
            });
        }

        try
        {
            // Waiting must finish before the per-worker snapshots are disposed, since workers
            // still draw from them.
            System.Threading.Tasks.Task.WaitAll(tasks);
        }
        finally
        {
            foreach (var s in subs) DisposeSnap(s);
        }

        // A cancel without errors returns normally, so callers must check exportCancel themselves.
        if (!errors.IsEmpty) throw new AggregateException(errors);
    }

    // PNG 序列输出：按 i 写入 tmp；并行失败时回退串行
    public bool RenderFramesToDir(bool withPhoto, string tmp, Action<int> onFrame = null)
    {
        var snap = MakeExportSnap(withPhoto);

        try
        {
        var t = snap.T;
        // yuva420p needs an even height, so the height is rounded down with & ~1, for example 721
        // → 720.
        int ow = t.W, oh = t.H & ~1;
        int cornerOk = 0;

        try
        {
            // File names f000–f131 match the f%03d pattern with start_number 0 used by the
            // fallback encode.
            ParallelRenderChunk(snap, withPhoto, 0, 132, ow, oh, (i, bmp) =>
            {
                if (cornerOk is >= 0 and < 3) cornerOk = CornersTransparent(bmp) ? cornerOk + 1 : -1;
                bmp.Save(Path.Combine(tmp, $"f{i:D3}.png"), ImageFormat.Png);
            }, onFrame);
        }
        catch (Exception emt)
        {
            // A cancel during the parallel pass returns without trying the serial fallback.
            if (exportCancel) return false;
            LogErr("RenderFramesToDir parallel, fallback serial", emt);
            lastExportError = DescribeError(emt);
            cornerOk = 0;
            // The serial pass rewrites every frame from 0, overwriting any files the parallel pass
            // left behind.
            for (int i = 0; i < 132 && !exportCancel; i++)
            {
                using var bmp = RenderExportFrame(snap, withPhoto, i, ow, oh);
                if (cornerOk is >= 0 and < 3) cornerOk = CornersTransparent(bmp) ? cornerOk + 1 : -1;
                bmp.Save(Path.Combine(tmp, $"f{i:D3}.png"), ImageFormat.Png);
                try { onFrame?.Invoke(i + 1); } catch { }
            }
        }

        if (exportCancel) return false;
        // Returns true only when not cancelled, at least one frame went through the corner step,
        // and no checked frame had an opaque corner.
        return cornerOk > 0;
        }
        finally
        {
            // The export snapshot lives until both the parallel and the serial paths are finished.
            DisposeSnap(snap);
        }
    }

    // Bitmap → 顶行在前的 BGRA32 字节（rawvideo -pix_fmt bgra 所需格式）
    static byte[] BitmapToBgra(Bitmap bmp)
    {
        var r = new Rectangle(0, 0, bmp.Width, bmp.Height);
        // Format32bppArgb is stored little-endian as B,G,R,A bytes, which is exactly ffmpeg's bgra
        // layout.
        var data = bmp.LockBits(r, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            int len = bmp.Width * bmp.Height * 4;
            var bytes = new byte[len];
            // If rows carry no padding, one copy is enough. Otherwise each row is copied
            // separately so the padding is dropped and rows are packed at width·4 bytes.
            if (data.Stride == bmp.Width * 4)
                Marshal.Copy(data.Scan0, bytes, 0, len);
            else
                for (int y = 0; y < bmp.Height; y++)
                    Marshal.Copy(data.Scan0 + y * data.Stride, bytes, y * bmp.Width * 4, bmp.Width * 4);
            return bytes;
        }
        finally { bmp.UnlockBits(data); }
    }

    // WebM 主路径：内存中渲染 raw BGRA → 管道送 ffmpeg（无临时 PNG 序列）。
    // 返回：1 成功；0 管道失败（回退 PNG 序列）；-1 用户取消；-2 四角不透明
    int ExportWebMPipe(bool withPhoto, string ff, string outPath, string tmp, Action<int> onFrame)
    {
        // One snapshot covers every chunk of the pipe export and is always disposed, whatever code
        // the export returns.
        var snap = MakeExportSnap(withPhoto);
        try
        {
            return ExportWebMPipeCore(snap, withPhoto, ff, outPath, tmp, onFrame);
        }
        finally
        {
            DisposeSnap(snap);
        }
    }

    int ExportWebMPipeCore(DrawSnap snap, bool withPhoto, string ff, string outPath, string tmp, Action<int> onFrame)
    {
        var t0 = snap.T;
        int ow = t0.W, oh = t0.H & ~1;

        // 渲染一块帧为 BGRA 字节；首块顺带校验四角透明
        byte[][] RenderChunk(int start, int count)
        {
            var frames = new byte[count][];
            ParallelRenderChunk(snap, withPhoto, start, count, ow, oh, (i, bmp) =>
            {
                // In packed BGRA the four corner alphas sit at bytes 3, ow·4−1, ow·(oh−1)·4+3 and
                // ow·oh·4−1. For ow=4 and oh=2 those are 3, 15, 19 and 31. Only frames of the
                // chunk at start 0 are checked, and a failure aborts that chunk.
                var b = BitmapToBgra(bmp);
                // 四个角的 alpha 均须为 0
                if (start == 0 && !(b[3] == 0 && b[ow * 4 - 1] == 0
                      && b[ow * (oh - 1) * 4 + 3] == 0
                      && b[ow * oh * 4 - 1] == 0)) throw new InvalidOperationException("corner-transparent-check");
                frames[i - start] = b;
            }, onFrame);
            return frames;
        }

        byte[][] firstChunk;
        try
        {
            // The first chunk is rendered before ffmpeg starts, so a render error or a failed
            // corner check never launches the encoder.
            firstChunk = RenderChunk(0, 12);
        }
        catch (Exception e)
        {
            if (exportCancel) return -1;
            // The corner failure reaches here wrapped in an AggregateException, so it is
            // recognised by its message in the flattened text.
            if (DescribeError(e).Contains("corner-transparent-check")) return -2;
            LogErr("ExportWebMPipe first chunk, fallback PNG", e);
            lastExportError = DescribeError(e);
            return 0;
        }
        if (exportCancel) return -1;

        // The -s value must match ow×oh exactly, because ffmpeg splits the raw stream into frames
        // of ow·oh·4 bytes. -g 132 puts a keyframe once per loop.
        string args = $"-y -f rawvideo -pix_fmt bgra -s {ow}x{oh} -framerate 60 -i - "
                    + "-c:v libvpx-vp9 -pix_fmt yuva420p -b:v 0 -crf 15 -g 132 -keyint_min 132 "
                    + "-auto-alt-ref 0 -lag-in-frames 0 -row-mt 1 -tile-columns 2 "
                    + $"-cpu-used {Vp9CpuUsed} -threads {Vp9Threads} -cues_to_front 1 -an \"{outPath}\"";

        var psi = new ProcessStartInfo(ff, args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardError = true
        };
        Process proc = null;
        try
        {
            proc = Process.Start(psi);
            // Failure to lower the priority is ignored.
            try { proc.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
            // stderr is drained asynchronously so ffmpeg cannot stall on a full stderr pipe while
            // stdin is still being written.
            var errTask = proc.StandardError.ReadToEndAsync();
            var stdin = proc.StandardInput.BaseStream;

            // 写当前块的同时后台渲染下一块
            const int target = 132;
            const int chunkSize = 12;
            var sw = Stopwatch.StartNew();
            var pending = firstChunk;
            // Double buffering: chunk k+1 renders on the thread pool while chunk k is written.
            // 132/12 gives 11 chunks, and the last one, at start 120, schedules no next task.
            for (int start = 0; start < target; start += chunkSize)
            {
                // 300000 ms is a five-minute budget, checked only between chunks.
                if (exportCancel || sw.ElapsedMilliseconds > 300000)
                {
                    try { proc.Kill(); } catch { }
                    return exportCancel ? -1 : 0;
                }
                int next = start + chunkSize;
                var nextTask = next < target ? System.Threading.Tasks.Task.Run(() => RenderChunk(next, Math.Min(chunkSize, target - next))) : null;
                // Null entries are frames that were never rendered, for example after a cancel,
                // and are skipped.
                foreach (var b in pending) { if (b != null) stdin.Write(b, 0, b.Length); }
                stdin.Flush();
                // A render error in the next chunk is rethrown here and ends in the catch below,
                // which returns 0.
                pending = nextTask != null ? nextTask.GetAwaiter().GetResult() : Array.Empty<byte[]>();
            }
            // Closing stdin sends end of stream, which lets ffmpeg finish the file and exit.
            stdin.Close();

            if (!proc.WaitForExit(300000))
            {
                try { proc.Kill(); } catch { }
                return 0;
            }
            string err = "";
            try { err = errTask.GetAwaiter().GetResult(); } catch { }
            if (proc.ExitCode != 0)
            {
                try { File.WriteAllText(Path.Combine(cfgDir, "ffmpeg-webm.log"), err); } catch { }
                return 0;
            }
            // Success needs both exit code 0 and a non-empty output file.
            return File.Exists(outPath) && new FileInfo(outPath).Length > 0 ? 1 : 0;
        }
        catch (Exception e)
        {
            // This also covers a broken pipe when ffmpeg exits early. The result is 0, so the
            // caller falls back to PNG frames unless the user cancelled.
            LogErr("ExportWebMPipe, fallback PNG", e);
            lastExportError = DescribeError(e);
            try { proc?.Kill(); } catch { }
            return exportCancel ? -1 : 0;
        }
        finally
        {
            // The process is disposed on every path, including the early returns.
            proc?.Dispose();
        }
    }

    // VP9 编码参数
    static int Vp9CpuUsed => 4;
    /// <summary>
    /// Unlike ExportThreads, this does not hold a core back. It still clamps to 2..6.
    /// </summary>
    static int Vp9Threads => Math.Max(2, Math.Min(6, Environment.ProcessorCount));   // 上限 6

    // 四角必须透明：任一角 alpha 非 0 则失败
    bool CornersTransparent(Bitmap b)
        => b.GetPixel(0, 0).A == 0 && b.GetPixel(b.Width - 1, 0).A == 0
        && b.GetPixel(0, b.Height - 1).A == 0 && b.GetPixel(b.Width - 1, b.Height - 1).A == 0;

    // ffmpeg.exe 与应用同目录；缺失则返回 null（调用方提示重装）
    public string FfmpegPath()
    {
        // Only the application folder is searched. A null result makes the caller stop before any
        // export work starts.
        var p = System.IO.Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe");
        return File.Exists(p) ? p : null;
    }

    // 跑 ffmpeg；防卡死：异步读 stderr + WaitForExit(timeoutMs)，超时 Kill 并写日志
    public bool RunFfmpeg(string ff, string args, string logName, int timeoutMs = 300000)
    {
        // Returns false on timeout, non-zero exit or any exception, and in each case writes what
        // it has to logName in cfgDir.
        try
        {
            var psi = new ProcessStartInfo(ff, args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardError = true
            };
            using var proc = Process.Start(psi);
            try { proc.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
            var errTask = proc.StandardError.ReadToEndAsync();
            if (!proc.WaitForExit(timeoutMs))
            {
                try { proc.Kill(); } catch { }
                try { proc.WaitForExit(5000); } catch { }   // Kill 后给 5s 释放句柄
                // Partial stderr is written only if the read already completed successfully.
                try { File.WriteAllText(Path.Combine(cfgDir, logName), "ffmpeg 超时（" + (timeoutMs / 1000) + "秒）未结束，已终止。\n" + (errTask.IsCompleted && !errTask.IsFaulted && !errTask.IsCanceled ? errTask.Result : "")); } catch { }
                return false;
            }
            string err = "";
            try { err = errTask.GetAwaiter().GetResult(); } catch { }
            if (proc.ExitCode != 0)
            {
                try { File.WriteAllText(Path.Combine(cfgDir, logName), err); } catch { }
                return false;
            }
            return true;
        }
        catch (Exception e)
        {
            try { File.WriteAllText(Path.Combine(cfgDir, logName), e.ToString()); } catch { }
            return false;
        }
    }

    /// <summary>
    /// Exceptions from the status control are ignored, so background threads should reach it
    /// through PostToUi.
    /// </summary>
    public void SetStatus(string s) { try { status.Text = s; } catch { } }

    // 规则：优先 D 盘 → 再其它盘（按字母序，C 除外）→ 最后才 C；都不可写则用 userFallback。纯函数，可单测。
    public static string PickVideoDir(IEnumerable<string> drives, Func<string, bool> tryWrite, string userFallback)
    {
        // Entries like "d:\\" or "D:" normalise to "D". Anything longer than one letter is
        // dropped, as are duplicates. ["C:\\","F:","d:","E:\\"] is tried in the order D, E, F, C.
        var letters = drives.Select(d => d.TrimEnd(':', '\\').ToUpperInvariant())
                            .Where(d => d.Length == 1).Distinct().ToList();
        var order = new List<string>();
        if (letters.Contains("D")) order.Add("D");
        order.AddRange(letters.Where(d => d != "D" && d != "C").OrderBy(d => d));
        if (letters.Contains("C")) order.Add("C");
        foreach (var d in order)
        {
            var dir = d + ":\\dhtouxiang";
            // A tryWrite that throws counts as not writable, and the next drive is tried.
            try { if (tryWrite(dir)) return dir; } catch { }
        }
        return userFallback;
    }

    /// <summary>
    /// Either returns true or throws. The unique probe name means concurrent probes never collide
    /// on the same file.
    /// </summary>
    static bool ProbeWriteDir(string dir)
    {
        Directory.CreateDirectory(dir);
        var probe = Path.Combine(dir, ".dh-write-test-" + Guid.NewGuid().ToString("N"));
        File.WriteAllText(probe, "ok");
        File.Delete(probe);
        return true;
    }

    public static string VideoDir()
    {
        // The first result is cached for the rest of the process, so drive probing happens once.
        if (videoDirCache != null) return videoDirCache;
        var letters = new List<string>();
        try
        {
            foreach (var d in DriveInfo.GetDrives())
            {
                // Only fixed, ready drives are candidates. Errors reading a single drive skip just
                // that drive.
                try { if (d.DriveType == DriveType.Fixed && d.IsReady) letters.Add(d.Name.Substring(0, 1)); }
                catch { }
            }
        }
        catch { }
        var user = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "dhtouxiang");
        var chosen = PickVideoDir(letters, ProbeWriteDir, user);
        if (chosen == user)
        {
            try { Directory.CreateDirectory(user); } catch { }
            // VideoDirFallback is true for the profile folder and for any drive other than D.
            VideoDirFallback = true;
        }
        else VideoDirFallback = !chosen.StartsWith("D:", StringComparison.OrdinalIgnoreCase);
        return videoDirCache = chosen;
    }

    public static string VideoDirDisplay()
    {
        // If VideoDir throws, the crash is logged and the profile folder is shown with the
        // fallback marker.
        string dir; try { dir = VideoDir(); } catch (Exception e) { Program.WriteCrashLog("VideoDirDisplay", e); dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "dhtouxiang"); VideoDirFallback = true; }
        return VideoDirFallback ? dir + "（已按盘符/权限自动选择）" : dir;
    }

    // 导出透明 WebM：libvpx-vp9 + -pix_fmt yuva420p 保留 Alpha。导出中再次调用＝取消。
    public void ExportVideoWebM(bool withPhoto)
    {
        // A second click while exporting only sets the cancel flag. The worker thread notices it
        // and resets the UI state itself.
        if (exporting) { exportCancel = true; SetStatus("正在取消导出…"); return; }
        if (withPhoto && photo == null) { ShowMsg("请先点「换照片」放照片，再生成透明视频。", "dh头像框", MessageBoxButton.OK); return; }
        var t = Tpls[tpl];
        // VideoDir may create the folder and probe-write drives here on the UI thread.
        var sfd = new SaveFileDialog { Filter = "WebM 透明视频|*.webm", FileName = "dh头像框-" + t.Name + "-透明.webm", InitialDirectory = VideoDir() };
        if (sfd.ShowDialog() != true) return;

        var ff = FfmpegPath();
        if (ff == null) { ShowMsg("缺少 ffmpeg.exe：请重装本软件（安装包自带）。", "dh头像框", MessageBoxButton.OK); return; }
        var outPath = sfd.FileName;

        exporting = true; exportCancel = false;
        try { ExportBtnChanged?.Invoke("取消导出"); } catch { }
        SetStatus("正在生成透明视频WebM… 0/132 帧");

        // Each export gets a unique temp folder, which is deleted in the final UI callback, or
        // by the worker when the export is cancelled or its fallback encode fails.
        var tmp = Path.Combine(Path.GetTempPath(), "fendetia-webm-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tmp);
        // A background thread does not keep the process alive when the window closes.
        new System.Threading.Thread(() =>
        {
            Exception workerEx = null;
            int outcome = -1;
            try
            {
                // 主路径：内存 BGRA 管道直送 ffmpeg
                int pipeRaw;
                try
                {
                    pipeRaw = ExportWebMPipe(withPhoto, ff, outPath, tmp, i => PostToUi(() => SetStatus("正在生成透明视频WebM… " + i + "/132 帧")));
                }
                catch (Exception e) { pipeRaw = 0; LogErr("ExportWebMPipe", e); lastExportError = DescribeError(e); }
                if (exportCancel) { PostToUi(() => { exporting = false; exportCancel = false; ExportBtnChanged?.Invoke("导出WebM"); SetStatus("导出已取消"); }); try { Directory.Delete(tmp, true); } catch { } return; }
                // 1 and -2 are final outcomes. Any other result falls back to the PNG sequence.
                if (pipeRaw == 1 || pipeRaw == -2) outcome = pipeRaw;
                else
                {
                    // 降级：PNG 序列 → ffmpeg 编码
                    PostToUi(() => SetStatus("正在生成透明帧序列…"));
                    // A false result that is not a cancel is reported as a failed corner check.
                    if (!RenderFramesToDir(withPhoto, tmp, i => PostToUi(() => SetStatus("正在生成透明帧序列… " + i + "/132 帧"))))
                    {
                        if (exportCancel) { PostToUi(() => { exporting = false; exportCancel = false; ExportBtnChanged?.Invoke("导出WebM"); SetStatus("导出已取消"); }); try { Directory.Delete(tmp, true); } catch { } return; }
                        PostToUi(() => ShowMsg("导出失败：四角未确认透明（照片放大时可能遮住源透明边）。已放弃导出以免输出灰底。请用点击视角或退出后再试。", "dh头像框", MessageBoxButton.OK));
                        PostToUi(() => { exporting = false; exportCancel = false; ExportBtnChanged?.Invoke("导出WebM"); SetStatus("透明校验失败，已放弃（输出灰底留 PNG 序列）"); });
                        return;
                    }

                    // Same VP9 settings as the pipe path, but reading f000.png onward from the
                    // temp folder.
                    string args = $"-y -framerate 60 -start_number 0 -i \"{Path.Combine(tmp, "f%03d.png")}\" -c:v libvpx-vp9 -pix_fmt yuva420p -b:v 0 -crf 15 -g 132 -keyint_min 132 "
                                  + "-auto-alt-ref 0 -lag-in-frames 0 -row-mt 1 -tile-columns 2 "
                                  + $"-cpu-used {Vp9CpuUsed} -threads {Vp9Threads} -cues_to_front 1 -an \"{outPath}\"";
                    if (!RunFfmpeg(ff, args, "ffmpeg-webm.log"))
                    {
                        if (exportCancel) { PostToUi(() => { exporting = false; exportCancel = false; ExportBtnChanged?.Invoke("导出WebM"); SetStatus("导出已取消"); }); try { Directory.Delete(tmp, true); } catch { } return; }
                        PostToUi(() => ShowMsg("导出失败：视频编码出错，详见日志：\n%LOCALAPPDATA%\\fendetia\\logs\\ffmpeg-webm.log", "dh头像框", MessageBoxButton.OK));
                        PostToUi(() => { exporting = false; exportCancel = false; ExportBtnChanged?.Invoke("导出WebM"); SetStatus("透明视频生成失败（日志：logs\\ffmpeg-webm.log）"); });
                        try { Directory.Delete(tmp, true); } catch { }
                        return;
                    }
                    outcome = 1;
                }
            }
            catch (Exception e)
            {
                workerEx = e;
            }

            // Every outcome that reaches this point resets the flags and button in one UI
            // callback, and the temp folder is removed in finally. outcome is -1 only if none
            // was set.
            PostToUi(() =>
            {
                try
                {
                    exporting = false;
                    exportCancel = false;
                    ExportBtnChanged?.Invoke("导出WebM");
                    if (workerEx != null)
                    {
                        LogErr("ExportVideoWebM", workerEx);
                        ShowMsg("导出失败：" + workerEx.Message + "\n\n也可把PNG序列交给ffmpeg，自行生成带透明的WebM。", "dh头像框", MessageBoxButton.OK);
                        SetStatus("透明视频WebM生成失败（PNG序列保留，可手动编码）");
                    }
                    else if (outcome == -2)
                    {
                        ShowMsg("导出失败：当前源不含 alpha。请换含透明通道的素材，或改用 在线页 PNG 序列导出。", "dh头像框", MessageBoxButton.OK);
                        SetStatus("无透明素材，已停止（未产出错误透明片）");
                    }
                    else if (outcome == 1)
                    {
                        ShowMsg("已保存：" + outPath, "dh头像框", MessageBoxButton.OK);
                        SetStatus("透明视频WebM就绪（四角透明校验通过）");
                    }
                    else
                    {
                        ShowMsg("导出失败：未知路径异常（pipeRaw=" + outcome + "）", "dh头像框", MessageBoxButton.OK);
                        SetStatus("导出失败");
                    }
                }
                finally { try { Directory.Delete(tmp, true); } catch { } }
            });
        }) { IsBackground = true, Priority = System.Threading.ThreadPriority.BelowNormal }.Start();
    }

    // 单张 PNG 导出：静态画面（phase=-1），绘制期间暂停动画
    public void Export(bool withPhoto)
    {
        // Runs synchronously on the UI thread at full template height, with no even rounding.
        var t = Tpls[tpl];
        var sfd = new SaveFileDialog { Filter = "PNG 图片|*.png", FileName = "dh头像框-" + t.Name + ".png", InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) };
        if (sfd.ShowDialog() != true) return;
        using var bmp = new Bitmap(t.W, t.H, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            // animating is turned off during the draw and restored in finally, even if DrawInto
            // throws.
            animating = false;
            try { DrawInto(g, withPhoto, null, -1, false, false); } finally { animating = true; }
        }
        bmp.Save(sfd.FileName, ImageFormat.Png);
        ShowMsg("已保存：" + sfd.FileName, "dh头像框", MessageBoxButton.OK);
    }
}
