/*
 * Drives the editor's template pipeline. Choosing a template starts a background thread that takes
 * a prefetched pack or loads one, decodes its first frame and posts back to the UI thread, where
 * CommitTemplate swaps the bitmaps and starts a preview bake. The bake thread first publishes a
 * short list of quick frames, and DrawInto and PreviewPoseBitmap draw from baked frames, then
 * quick frames, then the static frame, using a wall-clock phase of one turn per 2.2 s. Thumbnails
 * come from a disk cache or from decoded ThumbFrames and are pasted in batches through PostToUi.
 * Generation counters and idx/tpl checks throw away stale results, and bitmaps that go out of use
 * are retired and later disposed by FlushRetired.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FendeTia
{
    partial class Engine
    {
        /// <summary>
        /// Hands an action to the window's thread through PostToUiFunc. Returns false without
        /// running it when there is no window, the window is disposed, or its handle does not
        /// exist within 5 s.
        /// </summary>
        public bool PostToUi(Action a)
        {
            var post = PostToUiFunc;
            if (post == null || uiDisposed) return false;
            var sw = Stopwatch.StartNew();
            while (!uiHandleCreated && !uiDisposed && sw.ElapsedMilliseconds < 5000) Thread.Sleep(20);
            if (!uiHandleCreated || uiDisposed) return false;
            try { return post(a); } catch { return false; }
        }
        /// <summary>
        /// Queues bitmaps that leave use for FlushRetired instead of disposing them in place,
        /// since a paint may still be drawing them. Null is ignored.
        /// </summary>
        void RetireBitmaps(Bitmap b) { if (b != null) lock (retiredBmps) retiredBmps.Add(b); }
        void RetireBitmaps(List<Bitmap> list) { if (list != null) lock (retiredBmps) retiredBmps.AddRange(list); }
        /// <summary>
        /// Disposes retired bitmaps in one batch on a lowest-priority background thread. While
        /// exporting it does nothing and leaves the list for a later call.
        /// </summary>
        void FlushRetired()
        {
            if (exporting) return;
            List<Bitmap> dead;
            // The list is copied and cleared under its lock, so bitmaps retired while disposal
            // runs go into the next batch. An empty list returns before any thread is created.
            lock (retiredBmps) { if (retiredBmps.Count == 0) return; dead = new List<Bitmap>(retiredBmps); retiredBmps.Clear(); }
            // Each Dispose is wrapped on its own, so one failing bitmap does not stop the rest of
            // the batch.
            new Thread(() => { foreach (var b in dead) { try { b.Dispose(); } catch { } } })
            { IsBackground = true, Priority = ThreadPriority.Lowest }.Start();
        }
        /// <summary>
        /// Cancels any running bake and bumps bakeGen, then runs a BakeJob for template idx on a
        /// below-normal background thread. The job works from its own copy of frameBmp, so later
        /// template switches can retire frameBmp without affecting it.
        /// </summary>
        internal void StartBake(int idx)
        {
            bakeCts?.Cancel();
            int snapGen = ++bakeGen;
            var t = Tpls[idx];
            baking = true;
            // The "baking" label is shown only while no baked frames exist yet.
            try { if (fpsLbl != null && bakedFrames == null) fpsLbl.Text = "预览烘焙中…"; } catch { }
            Bitmap srcCopy;
            // If copying frameBmp fails (for example when no frame is loaded), baking is cleared
            // at once and no thread starts. Otherwise the BakeJob owns srcCopy and disposes it in
            // its finally block.
            try { srcCopy = new Bitmap(frameBmp); }
            catch { baking = false; return; }
            // The new source is stored in the field, so the next StartBake can cancel it, and the
            // BakeJob checks its token.
            bakeCts = new CancellationTokenSource();
            var job = new BakeJob { engine = this, t = t, srcCopy = srcCopy, token = bakeCts.Token, gen = snapGen, idx = idx, bakeN = bakeFrames, bakeKey = BakeKeyFor(t) };
            new Thread(job.Run) { IsBackground = true, Priority = ThreadPriority.BelowNormal }.Start();
        }

        /// <summary>
        /// Returns the bitmap the preview is showing right now. poseKey identifies the source and
        /// frame index, so it changes whenever a different picture would be returned. When not
        /// animating, the phase is fixed at 0.
        /// </summary>
        public Bitmap PreviewPoseBitmap(out string poseKey)
        {
            double animPhase = animating ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000d * Math.PI * 2.0 / 2.2 - 0.9 : 0;
            if (bakedFrames != null && bakedTpl == tpl && bakedFrames.Count > 0)
            {
                int nb = bakeFrames;
                // Maps the phase onto nb equal steps and rounds to the nearest one. With nb = 60,
                // a normalized phase of π gives index 30. The modulo wraps a phase that rounds up
                // to nb back to frame 0.
                int idx = (int)Math.Round(NormPhase(animPhase) / (2 * Math.PI / nb)) % nb;
                // If the baked list is shorter than bakeFrames, the code falls through to the
                // quick frames and then to the static frame.
                if (idx < bakedFrames.Count)
                {
                    Bitmap bb = bakedFrames[idx];
                    poseKey = tpl + "|baked|" + idx + "|" + bb.Width + "x" + bb.Height;
                    return bb;
                }
            }
            if (quantumFrames != null && quantumTpl == tpl && quantumFrames.Count > 0)
            {
                // Quick frames are indexed on a fixed wheel of 18 steps whatever their count. Any
                // index at or past Count falls through to the static frame.
                int idx = (int)Math.Round(NormPhase(animPhase) / (2 * Math.PI / 18)) % 18;
                if (idx < quantumFrames.Count)
                {
                    Bitmap qb = quantumFrames[idx];
                    poseKey = tpl + "|quantum|" + idx + "|" + qb.Width + "x" + qb.Height;
                    return qb;
                }
            }
            // The static key includes loadedTpl, so it changes once a newly loaded frame has been
            // committed.
            poseKey = tpl + "|static|" + loadedTpl;
            return frameBmp;
        }
        /// <summary>
        /// Builds a JSON snapshot of sidebar state by hand. esc turns null into an empty string,
        /// doubles backslashes and escapes double quotes.
        /// </summary>
        string SidebarProbeJson(string tag)
        {
            Func<string, string> esc = x => (x ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
            var sb = new StringBuilder();
            sb.Append("{\"t\":\"" + tag + "\"");
            sb.Append(",\"handle\":" + (uiHandleCreated ? "true" : "false"));
            sb.Append(",\"editorVisible\":" + (editorVisible ? "true" : "false"));
            sb.Append(",\"groupLbl\":\"" + esc(groupLbl != null ? groupLbl.Text : "") + "\"");
            sb.Append(",\"thumbsLoading\":" + (thumbsLoading ? "true" : "false"));
            sb.Append(",\"sideH\":" + (sideTlp == null ? 0 : sideTlp.Height));
            sb.Append(",\"sideW\":" + (sideTlp == null ? 0 : sideTlp.Width));
            sb.Append(",\"gridW\":" + (thumbGrid == null ? 0 : thumbGrid.Width));
            sb.Append(",\"gridH\":" + (thumbGrid == null ? 0 : thumbGrid.Height));
            if (sideScrollP != null)
            {
                var ap = sideScrollP.AutoScrollPosition;
                // The scroll position and the vertical scroll value and maximum are written only
                // when the scroll panel exists.
                sb.Append(",\"scrollX\":" + ap.X + ",\"scrollY\":" + ap.Y + ",\"vscroll\":" + sideScrollP.VerticalScrollValue + ",\"vmax\":" + sideScrollP.VerticalScrollMaximum);
            }
            sb.Append(",\"buttons\":[");
            bool first = true;
            // Thumbnail buttons and ProbeButtons go into the same "buttons" array. The shared
            // first flag places commas correctly across both loops.
            foreach (ThumbBtn tb in thumbBtns)
            {
                if (!first) sb.Append(",");
                first = false;
                sb.Append("{\"text\":\"" + esc(tb.Text) + "\",\"img\":" + (tb.Image != null ? "true" : "false") + ",\"vis\":" + (tb.Visible ? "true" : "false") + ",\"w\":" + tb.Width + ",\"h\":" + tb.Height + "}");
            }
            foreach (var pb in ProbeButtons)
            {
                if (!first) sb.Append(",");
                first = false;
                sb.Append("{\"text\":\"" + esc(pb.Item1) + "\",\"img\":" + (pb.Item2 ? "true" : "false") + ",\"vis\":" + (pb.Item3 ? "true" : "false") + ",\"w\":" + pb.Item4 + ",\"h\":" + pb.Item5 + "}");
            }
            sb.Append("]}");
            return sb.ToString();
        }


        // ---------- 缩略图：启动即后台逐个生成，完成后贴图 ----------
        /// <summary>
        /// The image fitted into w×h on a transparent ground, aspect kept and centred.
        /// </summary>
        static Bitmap ThumbOf(Bitmap bmp, int w, int h)
        {
            var r = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            float f = Math.Min((float)w / bmp.Width, (float)h / bmp.Height);
            float dw = bmp.Width * f, dh = bmp.Height * f;
            using (var g = Graphics.FromImage(r))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(bmp, (w - dw) / 2, (h - dh) / 2, dw, dh);
            }
            return r;
        }
        string ThumbCacheDir
        {
            get
            {
                // The directory is named by the thumbs pack hash, so a pack with a different hash
                // reads and writes a fresh folder instead of the old images.
                return Path.Combine(cfgDir, "thumb-cache", PackHash["thumbs"]);
            }
        }
        /// <summary>
        /// Writes one thumbnail as &lt;template File&gt;.png. Any failure is ignored, so a missing
        /// cache file only means the thumbnail is rebuilt later.
        /// </summary>
        void SaveThumbToCache(int idx, Bitmap bmp)
        {
            try
            {
                string dir = ThumbCacheDir;
                Directory.CreateDirectory(dir);
                bmp.Save(Path.Combine(dir, Tpls[idx].File + ".png"), ImageFormat.Png);
            }
            catch { }
        }
        /// <summary>
        /// All-or-nothing. It returns null if the directory, any file or any decode is missing or
        /// fails, and it disposes the bitmaps already loaded in that case. It also returns null
        /// unless it loaded exactly one bitmap per button.
        /// </summary>
        List<(int, Bitmap)> LoadThumbsFromCache()
        {
            try
            {
                string dir = ThumbCacheDir;
                if (!Directory.Exists(dir)) return null;
                var got = new List<(int, Bitmap)>();
                for (int i = 0; i < thumbBtns.Count && i < Tpls.Length; i++)
                {
                    string f = Path.Combine(dir, Tpls[i].File + ".png");
                    if (!File.Exists(f)) { foreach (var g in got) g.Item2.Dispose(); return null; }
                    try { got.Add((i, new Bitmap(f))); } catch { foreach (var g in got) g.Item2.Dispose(); return null; }
                }
                return got.Count == thumbBtns.Count ? got : null;
            }
            catch { return null; }
        }
        /// <summary>
        /// Returns PostToUi's result. On false the callback never runs, and the caller still owns
        /// the bitmaps in the batch.
        /// </summary>
        bool PasteThumbsBatch(List<(int, Bitmap)> batch)
        {
            return PostToUi(() =>
            {
                foreach (var (i, thb) in batch)
                {
                    try
                    {
                        // The image being replaced is disposed first. If the assignment throws,
                        // the new bitmap is disposed instead, so neither leaks.
                        thumbBtns[i].Image?.Dispose();
                        thumbBtns[i].Image = thb;
                    }
                    catch { thb.Dispose(); }
                }
                ThumbsChanged?.Invoke();
                RefreshSidebar();
            });
        }
        /// <summary>点侧栏分页按钮时若缩略图还没加载完，补加载，防止按钮永久空白。</summary>
        public void EnsureThumbs()
        {
            // One blank button is enough to trigger a full LoadThumbsAsync. The thumbsLoading
            // check keeps this from starting a second load.
            if (thumbsLoading) return;
            foreach (var tb in thumbBtns) { if (tb.Image == null) { LoadThumbsAsync(); return; } }
        }
        /// <summary>
        /// thumbsLoading is set on the calling thread before the task starts. Every exit path
        /// clears it again, either inside a posted callback or directly when the post is refused.
        /// </summary>
        internal void LoadThumbsAsync()
        {
            if (thumbsLoading) return;
            thumbsLoading = true;
            LogMsg("Thumbs", "LoadThumbsAsync start");
            try { if (groupLbl != null) groupLbl.Text = "缩略图加载中…"; } catch { }
            Task.Run(() =>
            {
                try
                {
                    var cached = LoadThumbsFromCache();
                    if (cached != null)
                    {
                        LogMsg("Thumbs", "磁盘缓存命中 " + cached.Count + " 张，直接贴");
                        // On a cache hit, all thumbnails are pasted in one batch, and the flag is
                        // cleared in a second callback after the paste.
                        if (PasteThumbsBatch(cached))
                            PostToUi(() => { thumbsLoading = false; ApplyGroup(); RefreshSidebar(); });
                        else
                        {
                            // PostToUi 丢回调 → 必须连 thumbsLoading 一起复位，否则它会永久卡 true
                            thumbsLoading = false;
                            // The paste callback will never run, so these cached bitmaps are owned
                            // here and must be disposed.
                            foreach (var pr in cached) pr.Item2.Dispose();
                            LogMsg("Thumbs", "PostToUi 缓存贴图回调丢了，thumbsLoading 已复位，等 Shown 兜底重跑");
                        }
                        return;
                    }
                    var pgs = ThumbFrames();
                    if (pgs == null) { LogMsg("ThumbFrames", "thumbs.dat 解密/校验失败，返回 null（缩略图全空白的原因之一）"); if (!PostToUi(() => { thumbsLoading = false; if (groupLbl != null) groupLbl.Text = "缩略图加载失败，详情见 error.log"; })) { thumbsLoading = false; LogMsg("Thumbs", "PostToUi 失败回调丢了（句柄 5 秒未建好），thumbsLoading 已复位，等 Shown 兜底重跑"); } return; }
                    LogMsg("Thumbs", "ThumbFrames ok count=" + pgs.Length + "，开始解码缩放");
                    // 每攒够 6 张投递一批贴图
                    var pending = new List<(int, Bitmap)>();
                    // Each pack image is decoded, scaled to 84×66 and cached. If one image fails,
                    // its error is logged and its button stays blank while the rest continue.
                    for (int i = 0; i < thumbBtns.Count && i < pgs.Length; i++)
                    {
                        try
                        {
                            Bitmap thb;
                            // The stream, the decoded image and the full-size copy are all
                            // disposed. Only the scaled thumbnail survives the block.
                            using (var ms = new MemoryStream(pgs[i]))
                            using (var img = Image.FromStream(ms))
                            using (var whole = new Bitmap(img))
                                thb = ThumbOf(whole, 84, 66);
                            pending.Add((i, thb));
                            SaveThumbToCache(i, thb);
                        }
                        catch (Exception xe) { LogErr("Thumb " + Tpls[i].File, xe); }
                        if (pending.Count >= 6)
                        {
                            // The batch is copied before pending is cleared, because the posted
                            // callback runs later and iterates its own list.
                            var batch = pending.ToList();
                            pending.Clear();
                            if (!PasteThumbsBatch(batch))
                            {
                                foreach (var pr in batch) pr.Item2.Dispose();
                                LogMsg("Thumbs", "PostToUi 分批贴图回调丢了，已释放本批图，等 Shown 兜底重跑");
                            }
                        }
                    }
                    LogMsg("Thumbs", "built 全部缩略图，贴回 UI");
                    // Pastes the remainder of fewer than six; with 20 thumbnails that is the last
                    // 2 after three full batches.
                    if (pending.Count > 0 && !PasteThumbsBatch(pending))
                    {
                        foreach (var pr in pending) pr.Item2.Dispose();
                        LogMsg("Thumbs", "PostToUi 尾批贴图回调丢了，已释放本批图，等 Shown 兜底重跑");
                    }
                    // The final callback clears the flag and refreshes the group title and sidebar
                    // only after all batches, since callbacks posted earlier run first.
                    if (!PostToUi(() => { thumbsLoading = false; ApplyGroup(); RefreshSidebar(); }))
                    {
                        thumbsLoading = false;
                        LogMsg("Thumbs", "PostToUi 收尾回调丢了，thumbsLoading 已复位，等 Shown 兜底重跑");
                    }
                }
                catch (Exception xe) { LogErr("LoadThumbsAsync", xe); if (!PostToUi(() => { thumbsLoading = false; if (groupLbl != null) groupLbl.Text = "缩略图加载失败，详情见 error.log"; })) { thumbsLoading = false; LogMsg("Thumbs", "PostToUi 异常回调丢了（句柄 5 秒未建好），thumbsLoading 已复位，等 Shown 兜底重跑"); } }
            });
        }
        /// <summary>补齐空白的缩略图：先读磁盘缓存，缺的再后台生成。永远不删图。</summary>
        public void ReloadThumbs()
        {
            // Fills blank buttons straight from cache files on the calling thread and never
            // touches buttons that already have an image. If any file is missing, LoadThumbsAsync
            // runs, and it repaints every button it rebuilds.
            bool needMore = false;
            for (int i = 0; i < thumbBtns.Count && i < Tpls.Length; i++)
            {
                if (thumbBtns[i].Image == null)
                {
                    try
                    {
                        string f = Path.Combine(ThumbCacheDir, Tpls[i].File + ".png");
                        if (File.Exists(f)) thumbBtns[i].Image = new Bitmap(f); else needMore = true;
                    }
                    catch { needMore = true; }
                }
            }
            if (needMore) LoadThumbsAsync(); // 剩余没有的缩略图补全（thumbsLoading 短路，不会重复加载）
        }

        /// <summary>
        /// The visibility flags change before the event fires. A failing handler is only written to
        /// the crash log and does not undo them.
        /// </summary>
        public void ShowActivate(string msg)
        {
            editorVisible = false; activateVisible = true;
            actStatus.Text = msg;
            try { EditorVisibilityChanged?.Invoke(false); } catch (Exception exx) { Program.WriteCrashLog("ShowActivate.EditorVisibilityChanged", exx); }
        }
        /// <summary>
        /// The steps run in a fixed order: flags, event, thumbnails, template, update check. Each
        /// of the first steps is wrapped, so a failure in one still lets the later ones run.
        /// </summary>
        public void ShowEditor()
        {
            LogMsg("ShowEditor", "called，准备 LoadThumbsAsync + LoadTemplate");
            activateVisible = false;
            editorVisible = true;
            status.Text = ExpiryText();
            try { EditorVisibilityChanged?.Invoke(true); } catch (Exception exx) { Program.WriteCrashLog("ShowEditor.EditorVisibilityChanged", exx); }
            try { LoadThumbsAsync(); } catch (Exception exx) { Program.WriteCrashLog("ShowEditor.LoadThumbsAsync", exx); }
            try { LoadTemplate(tpl); } catch (Exception exx) { Program.WriteCrashLog("ShowEditor.LoadTemplate", exx); }
            CheckUpdate(false);
        }
        /// <summary>
        /// Public wrapper so that outside code can use the private GroupOf.
        /// </summary>
        public static int GroupOfPub(Tpl t) { return GroupOf(t); }
        public void ApplyGroup()
        {
            // 只刷分组标题文案（总款数）
            int n = 0;
            // Counts the templates in the selected group for the title. Any groupSel other than 0
            // or 1 uses the third title.
            for (int i = 0; i < Tpls.Length; i++) if (GroupOf(Tpls[i]) == groupSel) n++;
            if (groupLbl != null) groupLbl.Text = groupSel == 0 ? string.Format("圆形模板 · {0} 款", n) : groupSel == 1 ? string.Format("横向古风 · {0} 款", n) : string.Format("横向横幅 · {0} 款", n);
            try { GroupChanged?.Invoke(); } catch (Exception exx) { Program.WriteCrashLog("ApplyGroup.GroupChanged", exx); }
        }


        /// <summary>
        /// A user-driven load. Bumping previewRetryToken invalidates retries already scheduled by
        /// OnPreviewLoadFailed, and the attempt count starts over.
        /// </summary>
        public void LoadTemplate(int i)
        {
            previewRetryToken++;
            previewLoadAttempts = 0;
            LoadTemplateCore(i);
        }
        public void EnsurePreviewLoaded()
        {
            // Reloads only when the editor is visible and authorized, the frame is missing or
            // belongs to another template, and no load is in flight.
            if (editorVisible && Authorized() && (frameBmp == null || loadedTpl != tpl) && pendingTpl < 0)
                LoadTemplate(tpl);
        }
        /// <summary>
        /// Retries with a linear backoff of 800 ms × attempt: 800, 1600, 2400 and 3200 ms. The
        /// fifth failure shows the final message and schedules nothing more.
        /// </summary>
        void OnPreviewLoadFailed(int desired)
        {
            previewLoadAttempts++;
            LogMsg("LoadTemplate " + Tpls[desired].File,
                string.Format("预览加载失败第 {0} 次，保留上一模板并自动重试", previewLoadAttempts));
            try
            {
                status.Text = previewLoadAttempts >= 5
                    ? "模板预览加载失败，请点模板重试或覆盖安装最新版（详情见 error.log）"
                    : "模板预览加载失败，正在自动重试…";
            }
            catch { }
            if (previewLoadAttempts >= 5) return;
            int tok = previewRetryToken;
            int delay = 800 * previewLoadAttempts;
            Task.Run(async () =>
            {
                await Task.Delay(delay);
                // Checked once on the worker and again on the UI thread, because a new
                // LoadTemplate or another load may start in between.
                if (uiDisposed || pendingTpl >= 0 || tok != previewRetryToken) return;
                PostToUi(() =>
                {
                    if (uiDisposed || pendingTpl >= 0 || tok != previewRetryToken) return;
                    LoadTemplateCore(desired);
                });
            });
        }
        /// <summary>
        /// Returns at once if template i is already shown and nothing is pending. Otherwise it
        /// marks i as pending, takes a new generation and loads off the UI thread.
        /// </summary>
        void LoadTemplateCore(int i)
        {
            if (i == loadedTpl && frameBmp != null && pendingTpl < 0) return;
            pendingTpl = i;
            int gen = ++loadGen;
            try { TemplateChanged?.Invoke(); } catch { }
            new Thread(() =>
            {
                // 预取命中则直接取用；否则现场 LoadPack 并解出首帧
                byte[][] frames; Bitmap fb;
                // A prefetched entry is removed when it is taken, so this load becomes the only
                // owner of its frames and bitmap.
                lock (prefetchCache) { if (prefetchCache.TryGetValue(i, out var c)) { frames = c.Item1; fb = c.Item2; prefetchCache.Remove(i); } else { frames = null; fb = null; } }
                if (frames == null)
                {
                    frames = LoadPack(Tpls[i].File);
                    if (frames != null && frames.Length > 0)
                    {
                        try { using (var ms = new MemoryStream(frames[0])) using (var img = Image.FromStream(ms)) fb = new Bitmap(img); }
                        catch (Exception xe) { LogErr("FrameAt " + Tpls[i].File, xe); fb = null; }
                    }
                }
                PostToUi(() =>
                {
                    // A result from a superseded generation is retired, not committed. pendingTpl
                    // is left alone because a newer load owns it.
                    if (gen != loadGen || uiDisposed) { if (fb != null) RetireBitmaps(fb); return; }
                    pendingTpl = -1;
                    // On failure the previous template and canvas stay in place, and the retry
                    // path takes over.
                    if (frames == null) { LogMsg("LoadTemplate " + Tpls[i].File, "LoadPack 返回 null（未授权/哈希不符/解密失败/资源缺失），保留上一模板，画布不清空"); OnPreviewLoadFailed(i); return; }
                    if (fb == null) { LogMsg("LoadTemplate " + Tpls[i].File, "FrameAt(0) 解码失败，恢复上一模板"); OnPreviewLoadFailed(i); return; }
                    CommitTemplate(i, frames, fb);
                });
            })
            { IsBackground = true, Priority = ThreadPriority.BelowNormal }.Start();
        }
        /// <summary>
        /// Runs on the UI thread. Every cached frame except the outgoing frameBmp is retired in the
        /// loop, and frameBmp is retired once on its own, unless it is the same bitmap as fb.
        /// </summary>
        void CommitTemplate(int i, byte[][] frames, Bitmap fb)
        {
            var old = frameBmp;
            packFrames = frames;
            foreach (var kv in frameCache)
                if (!ReferenceEquals(kv.Value, old)) RetireBitmaps(kv.Value);
            frameCache.Clear();
            frameCache[0] = fb;
            if (!ReferenceEquals(old, fb) && old != null) RetireBitmaps(old);
            tpl = i; loadedTpl = i;
            previewLoadAttempts = 0;
            // The default caption size depends on the template kind: 133 for big-wing templates,
            // 118 for horizontal ones and 92 for the rest. The slider is kept in step with it.
            textSize = IsBigWing(Tpls[i]) ? 133f : IsHoriz(Tpls[i]) ? 118f : 92f;
            tsBar.Value = (int)textSize;
            for (int j = 0; j < thumbBtns.Count; j++) thumbBtns[j].Selected = j == i;
            frameBmp = fb; frameRect = Rectangle.Empty;
            bakedKey = ""; // 模板切换：丢弃上一模板的预览烘焙旧帧
            TemplateChanged?.Invoke();
            InvalidatePreview?.Invoke();
            // Must come last, because StartBake copies the frameBmp that was just assigned.
            StartBake(i); // 后台起预览烘焙
        }
        // 相邻模板预取：同分组内上/下最近的 2 个模板，命中即刻贴上预览，降低切换首帧延迟。
        void PrefetchNeighbors(int idx)
        {
            // Picks up to two neighbours from the same group in the order idx+1, idx-1, idx+2 and
            // so on, skipping those already cached. For idx 5 with 6 in another group, the result
            // is [4, 7].
            if (prefetchBusy || exporting || baking) return; // 烘焙/导出在跑时不争 CPU
            var want = new List<int>();
            for (int step = 1; step <= Tpls.Length && want.Count < 2; step++)
            {
                foreach (int n in new[] { idx + step, idx - step })
                {
                    if (n < 0 || n >= Tpls.Length) continue;
                    if (GroupOf(Tpls[n]) != GroupOf(Tpls[idx])) continue;
                    lock (prefetchCache) if (prefetchCache.ContainsKey(n)) continue;
                    if (!want.Contains(n)) want.Add(n);
                    if (want.Count >= 2) break;
                }
            }
            if (want.Count == 0) return;
            prefetchBusy = true;
            new Thread(() =>
            {
                try
                {
                    foreach (int n in want)
                    {
                        // Stops early if the UI is disposed, an export or bake starts, or a
                        // template load is pending.
                        if (uiDisposed || exporting || baking || pendingTpl >= 0) break;
                        var frames = LoadPack(Tpls[n].File);
                        if (frames == null || frames.Length == 0) continue;
                        Bitmap fb = null;
                        try { using (var ms = new MemoryStream(frames[0])) using (var img = Image.FromStream(ms)) fb = new Bitmap(img); }
                        catch { fb = null; }
                        if (fb != null)
                        {
                            lock (prefetchCache)
                            {
                                // The cache holds at most two entries. The first key yielded by
                                // enumeration is evicted, and its bitmap is retired, not disposed
                                // directly.
                                while (prefetchCache.Count >= 2)
                                {
                                    int k = -1; foreach (var key in prefetchCache.Keys) { k = key; break; }
                                    RetireBitmaps(prefetchCache[k].Item2);
                                    prefetchCache.Remove(k);
                                }
                                prefetchCache[n] = (frames, fb);
                            }
                        }
                    }
                }
                catch { }
                finally { prefetchBusy = false; }
            }) { IsBackground = true, Priority = ThreadPriority.Lowest }.Start();
        }

        // 缓存：照片没变时复用同一份副本；照片/模板/缩放没变时复用同一张缩放底图
        public Bitmap PhotoCloneForLayer()
        {
            // Returns one shared copy while the photo reference is unchanged, and disposes the old
            // copy when the photo changes. Callers must therefore not dispose what they receive.
            if (photo == null) return null;
            if (photoClone != null && ReferenceEquals(photoCloneSrc, photo)) return photoClone;
            photoClone?.Dispose();
            photoClone = new Bitmap(photo);
            photoCloneSrc = photo;
            return photoClone;
        }
        /// <summary>
        /// Scales the photo so that its shorter side covers the clip circle of diameter
        /// 2·(PhotoR+6), then applies zoom. For PhotoR 294 that diameter is 600; a 1200×800 photo
        /// gets max(0.5, 0.75) = 0.75 and becomes 900×600 at zoom 1.
        /// </summary>
        Bitmap PhotoScaled(Tpl t)
        {
            if (photo == null) return null;
            // During export the cached image is returned without checking the key, so every frame
            // uses the same scaled photo.
            if (exporting && photoCache != null) return photoCache;
            string key = t.File + "|" + t.PhotoR + "|" + Math.Round(zoom, 3);
            if (photoCache != null && ReferenceEquals(photoCacheSrc, photo) && photoCacheKey == key) return photoCache;
            photoCache?.Dispose();
            float cellPhoto = Math.Max(2f * (t.PhotoR + 6) / photo.Width, 2f * (t.PhotoR + 6) / photo.Height);
            float f = cellPhoto * zoom;
            int sw = Math.Max(2, (int)Math.Ceiling(photo.Width * f)), sh = Math.Max(2, (int)Math.Ceiling(photo.Height * f));
            var s = new Bitmap(sw, sh, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(s)) { g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.DrawImage(photo, 0, 0, sw, sh); }
            photoCache = s; photoCacheSrc = photo; photoCacheKey = key; return s;
        }

        public bool HasTextAnim => TextAnim.ContainsKey(Tpls[tpl].File);

        // 把一套模板的绘制合成写进任意图形目标（预览显示层 + 画布 + 导出帧共用）。
        // snap（可空）= 状态快照；为空时读当前字段。
        public void DrawInto(Graphics g, bool withPhoto, DrawSnap snap = null, double exportPh = -1, bool skipText = false, bool onlyText = false)
        {
            // When snap is null, or its template is null, the current fields are used. Export
            // passes a snapshot, and the preview passes none.
            Tpl t = snap != null ? snap.T : null;
            if (t == null) t = Tpls[tpl];
            Bitmap ps = null;
            if (withPhoto && !onlyText)
            {
                ps = snap != null ? snap.PhotoScaled : PhotoScaled(t);
            }
            if (ps != null)
            {
                var st = g.Save();
                using (var clip = new GraphicsPath())
                {
                    // The photo is clipped to a circle of radius PhotoR+6 at the photo centre and
                    // drawn centred plus the ox/oy offset. Restore removes the clip before the
                    // frame is drawn.
                    clip.AddEllipse(t.PhotoCx - t.PhotoR - 6, t.PhotoCy - t.PhotoR - 6, (t.PhotoR + 6) * 2, (t.PhotoR + 6) * 2);
                    g.SetClip(clip);
                    float ox = snap != null ? snap.Ox : this.ox, oy = snap != null ? snap.Oy : this.oy;
                    g.DrawImage(ps, t.PhotoCx - ps.Width / 2f + ox, t.PhotoCy - ps.Height / 2f + oy, ps.Width, ps.Height);
                    g.Restore(st);
                }
            }
            // 动画相位：预览随壁钟（2.2s 一周）；导出（exportPh>=0）由调用方按帧号给定
            double ph = exportPh >= 0 ? exportPh : animating ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000d * Math.PI * 2.0 / 2.2 - 0.9 : 0;
            // Baked and quick frames are used only in preview (exportPh < 0) and only when they
            // belong to the current template.
            bool bakedHit = exportPh < 0 && bakedFrames != null && bakedTpl == tpl;
            bool quantumHit = exportPh < 0 && !bakedHit && quantumFrames != null && quantumTpl == tpl;
            var f = snap != null ? snap.Frame : null; if (f == null) f = frameBmp;
            if (f != null && !onlyText)
            {
                // Export with a non-empty Field warps a fresh frame at the exact phase given,
                // instead of using pre-rendered frames.
                if (exportPh >= 0 && t.Field != "")
                {
                    using (var wr = WarpedFor(t, ph, snap != null ? snap.Frame : null)) g.DrawImage(wr, 0, 0, t.W, t.H);
                }
                else if (t.Field != "" && animating)
                {
                    // Order of preference: a baked frame, then a quick frame on the 18-step wheel,
                    // then the static frame.
                    if (bakedHit)
                    {
                        int nb = bakeFrames;
                        int bi = (int)Math.Round(NormPhase(ph) / (2 * Math.PI / nb)) % nb;
                        if (bi < bakedFrames.Count) g.DrawImage(bakedFrames[bi], 0, 0, t.W, t.H);
                        else if (quantumHit) g.DrawImage(quantumFrames[(int)Math.Round(NormPhase(ph) / (2 * Math.PI / 18)) % 18], 0, 0, t.W, t.H);
                        else g.DrawImage(f, 0, 0, t.W, t.H);
                    }
                    else if (quantumHit) { int qi = (int)Math.Round(NormPhase(ph) / (2 * Math.PI / 18)) % 18; g.DrawImage(qi < quantumFrames.Count ? quantumFrames[qi] : f, 0, 0, t.W, t.H); }
                    else g.DrawImage(f, 0, 0, t.W, t.H);
                }
                else g.DrawImage(f, 0, 0, t.W, t.H);
            }
            // Effects are drawn live only when neither baked nor quick frames were chosen, and
            // never in text-only mode.
            if (animating && !bakedHit && !quantumHit && !onlyText) DrawEffects(g, t, ph);
            { string s = snap != null ? snap.Text : ribbonText; if (s == null) s = ribbonText; var rt = s.Trim(); if (rt != "" && !skipText)
                {
                    // The size is scaled to template width against 1600 and then by TextScale.
                    // Example: 92 on an 800-wide template at scale 1 gives 46.
                    float sz = (snap != null ? snap.TextSize : textSize) * t.W / 1600f * (float)t.TextScale;
                    // The caption may span 62 % of the width on big-wing or horizontal templates
                    // and 42 % on the rest.
                    float max = t.W * (IsBigWing(t) || IsHoriz(t) ? 0.62f : 0.42f);
                    if ((exportPh >= 0 || animating) && TextAnim.ContainsKey(t.File))
                        lock (textDrawLock) DrawTextAnim(g, t, rt, sz, max, ph, snap != null ? snap.TextColor : null, snap != null ? snap.FontIdx : -1, snap != null ? snap.TextDy : textDy);
                    else // 静帧/单色：描边 + 填充，文字路径按内容/字号/颜色/字体/位置缓存
                    {
                    using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    {
                        int sfont = snap != null ? snap.FontIdx : textFont;
                        Font fd;
                        // Shrinks the font by 4 px until the caption fits. It stops at 24 px or
                        // below even if the text is still too wide; for example 46 → 42 → … → 22.
                        for (; ; )
                        {
                            fd = new Font(TextFamily(sfont), sz, TextStyle(sfont), GraphicsUnit.Pixel);
                            if (g.MeasureString(rt, fd).Width <= max || sz <= 24) break;
                            fd.Dispose(); sz -= 4;
                        }
                        using (fd)
                        {
                            Color tc = snap != null ? snap.TextColor : textColor; // 用户调色
                            lock (textDrawLock)
                            {
                                // The cached outline path is shared, so it is read and rebuilt
                                // under textDrawLock. Any change of text, size, template, colour,
                                // font or offset rebuilds it.
                                string tk = rt + "|" + sz + "|" + t.File + "|" + tc.ToArgb() + "|" + sfont + "|" + (snap != null ? snap.TextDy : textDy);
                                if (textPathCache == null || textPathKey != tk)
                                {
                                    textPathCache?.Dispose(); textPathCache = new GraphicsPath();
                                    textPathCache.AddString(rt, fd.FontFamily, (int)TextStyle(sfont), sz, new PointF(t.Tx, t.Ty + (snap != null ? snap.TextDy : textDy)), sf);
                                    textPathKey = tk;
                                }
                                // The outline is white for dark fills (R+G+B < 150) and dark brown
                                // otherwise. Its width is max(3, sz/20), so 46 px gives 3 and 80
                                // px gives 4.
                                using (var pen = new Pen(tc.R + tc.G + tc.B < 150 ? Color.White : Color.FromArgb(61, 42, 8), Math.Max(3f, sz / 20f)))
                                using (var fill = new SolidBrush(tc)) { g.DrawPath(pen, textPathCache); g.FillPath(fill, textPathCache); }
                            }
                        }
                    }
                }
            } }
        }
    }
}
