/*
 * Holds the editor's shared state and wires it to a host UI that it reaches only through delegate
 * fields and simple UI-model objects. The constructor builds one thumbnail button per template and
 * loads config.json from the per-user AppData folder. Start then opens either the editor or the
 * activation screen. FpsTick times preview frames in 60-tick windows and writes the label.
 * StartProbes reads command-line flags and starts background tasks. Each task sleeps, posts work
 * to the UI thread through PostToUi, and waits on a ManualResetEventSlim with a timeout before
 * writing JSON or PNG snapshots. Failures go to error.log, and logging errors are swallowed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace FendeTia;

internal partial class Engine
{
    /// <summary>
    /// The integer form of VersionName with its digits joined: "5.1.9" gives 519. Change both
    /// together.
    /// </summary>
    public const int VersionCode = 519;
    public const string VersionName = "5.1.9";
    private bool updateBusy;
    private bool authSyncing;

// ── 服务端地址 ────────────────────────────────────────────────────────────────
    private static string Dec(int[] a) => new(a.Select(v => (char)(v ^ 0x5A)).ToArray());
    /// <summary>
    /// Rebuilt through Dec on every read: each element is XORed with 0x5A and cast to a char, so no
    /// decoded string is kept in a field.
    /// </summary>
    private static string Server => Dec(new[] { 0x32, 0x2E, 0x2E, 0x2A, 0x29, 0x60, 0x75, 0x75, 0x62, 0x74,
        0x6F, 0x68, 0x6A, 0x6F, 0x68, 0x6A, 0x6F, 0x6F, 0x74, 0x22, 0x23, 0x20, 0x75, 0x3C, 0x28, 0x3B, 0x37, 0x3F });
    public static bool VideoDirFallback;
    private static string? videoDirCache;

    /// <summary>
    /// tpl indexes Tpls and starts at 0. loadedTpl starts at -1, which matches no template. The
    /// constructor derives groupSel from Tpls[tpl].
    /// </summary>
    public int tpl, loadedTpl = -1, groupSel;
    private Dictionary<int, Bitmap> frameCache = new();
    private int exportFrame = -1;
    public Bitmap? frameBmp, photo;
    internal int previewLoadAttempts;
    private int previewRetryToken;
    private bool exportMode;
    public bool verified;

    public float zoom = 1f;
    public double PreviewDisplayWidthPx;
    public double PreviewZoom = 1d;

    public float ox, oy, textDy = 0f, textSize = 92f;
    /// <summary>
    /// The default ribbon text colour is opaque RGB(255, 233, 168).
    /// </summary>
    public System.Drawing.Color textColor = System.Drawing.Color.FromArgb(255, 233, 168);
    public string ribbonText = "XXXXXX";
    public int textFont = 0;
    private readonly List<PrivateFontCollection> fontColls = new();
    /// <summary>
    /// One lazily filled slot per FontFiles entry, written by TextFamily. fontColls keeps every
    /// PrivateFontCollection referenced, so families taken from them stay usable.
    /// </summary>
    private readonly FontFamily?[] fontFams = new FontFamily?[FontFiles.Length];

    public UiLabel? fpsLbl;                          // 全局预览 FPS
    public ProbePanel? thumbGrid;
    public ProbePanel? sideTlp;
    public ProbePanel? crowPanel;
    public ProbePanel? frowPanel;
    public bool thumbsLoading;

    public readonly List<(string Tag, bool Visible, bool Enabled, int X, int Y)> ProbeButtons = new();

    // ── 动态预览 ─────────────────────────────────────────────────────────────
    private bool animating = true, dynamicMode = true;
    /// <summary>
    /// The warp probe steps its phase by 2π/132 per frame, the same 132 as this default.
    /// </summary>
    internal int bakeFrames = 132;
    private Stopwatch fpsSw = new();
    private Rectangle frameRect = Rectangle.Empty;
    private byte[][]? packFrames;                // 资源包画面源
    private byte[][]? thumbFrames;               // 缩略图专用小图源
    private float[][]? fieldCh;
    private float[][]? bakeCh;
    private double bakeChScale;
    private List<Bitmap>? bakedFrames;          // 预览播放用的「已缩小」帧
    private List<Bitmap>? quantumFrames;        // 预览后台精算中间帧
    /// <summary>后台烘焙中。</summary>
    public bool baking;
    private double bakedScale = 0.5;
    private string bakedKey = "";
    private int bakedTpl = -1;
    private int quantumTpl = -1;
    /// <summary>
    /// Emptied by FlushRetired at the top of FpsTick.
    /// </summary>
    private readonly List<Bitmap> retiredBmps = new();
    private string photoCacheKey = "";
    private Bitmap? photoCache, photoCacheSrc;
    private string textPathKey = "";
    private System.Drawing.Drawing2D.GraphicsPath? textPathCache;
    private readonly object textDrawLock = new();
    private int loadGen;
    private bool prefetchBusy;
    private readonly Dictionary<int, (byte[][] frames, Bitmap? photo)> prefetchCache = new();
    private Bitmap? photoClone, photoCloneSrc;
    /// <summary>
    /// FpsTick caps displayed and sampled fps at this rate and treats zero or a negative value as
    /// 60.
    /// </summary>
    public double DisplayRefreshHz = 60;
    public bool resizing, painting;

    private int fpsDispLast = -1;                  // 上次写入 fpsLbl 的值（只写变化）

    // ── 全局预览 FPS：每 60 帧算一次，值变才写 UI ────
    public void FpsTick()
    {
        FlushRetired();                              // 一帧已显示完：此刻没有绘制还在用退役位图
        // The first call only starts the stopwatch, so counting begins on the second tick.
        if (!fpsSw.IsRunning) { fpsSw.Start(); return; }
        fpsCount++;
        // A window opens at tick 1, 61, 121 and so on, and closes at tick 60, 120 and so on.
        // Timestamps at ticks 1 and 60 span 59 frame intervals.
        if (fpsCount % 60 == 1) fpsWinStart = Stopwatch.GetTimestamp();
        if (fpsCount % 60 != 0 || fpsLbl == null) return;
        // Example: 59 intervals in 0.983 s give 60.0. In 0.5 s they give 118, which the next lines
        // cap at refreshHz.
        var sec = (double)(Stopwatch.GetTimestamp() - fpsWinStart) / Stopwatch.Frequency;
        var measured = sec > 0 ? 59 / sec : 0;              // 60 帧间隔数
        var refreshHz = DisplayRefreshHz > 0 ? DisplayRefreshHz : 60;
        // 单帧采样封顶刷新率，避免 59/周期 导致「100 on 60Hz」
        var instant = Math.Min(measured, refreshHz);
        // An exponential average with weight 0.15 on the new sample, seeded by the first sample.
        // Example: ema 60 and sample 40 give 57.
        fpsEma = fpsEma <= 0 ? instant : fpsEma * 0.85 + instant * 0.15;
        var show = (int)Math.Min(Math.Round(fpsEma), refreshHz);
        // 只有数值真变了才写 UI
        if (show != fpsDispLast || baking && bakedFrames == null)
        {
            fpsDispLast = show;
            try
            {
                fpsLbl.Text = baking && bakedFrames == null ? $"预览烘焙中…" : $"预览 {show} fps";
            }
            catch { }
        }
        // Each window appends one line: unix milliseconds, the raw uncapped measurement, and
        // "baking" or "baked". Write errors are ignored.
        if (fpsLogPath != null)
        {
            try
            {
                File.AppendAllText(fpsLogPath,
                    $"{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()} {measured:0.0} {(baking ? "baking" : "baked")}\n");
            }
            catch { }
        }
    }

    private long fpsCount;
    private long fpsWinStart;
    private string? fpsLogPath;
    private double fpsEma;
    public Action? StartPacingFunc;
    /// <summary>
    /// Does nothing until the host assigns StartPacingFunc.
    /// </summary>
    public void StartPacing() => StartPacingFunc?.Invoke();
    private CancellationTokenSource? bakeCts;
    private int bakeGen;

    public int pendingTpl = -1;

    // ── 导出 ───────────────────────────────────────────────────────────────────
    public bool exporting;
    /// <summary>
    /// volatile because it is set and read from different threads.
    /// </summary>
    public volatile bool exportCancel;
    public string lastExportError = "";

    /// <summary>
    /// Two lowercase hex digits per byte, so 32 bytes give 64 characters.
    /// </summary>
    static string Hex(byte[] b)
    {
        var sb = new System.Text.StringBuilder(b.Length * 2);
        foreach (var x in b) sb.Append(x.ToString("x2"));
        return sb.ToString();
    }

    static byte[] Sha256Bytes(byte[] data)
    {
        using var h = System.Security.Cryptography.SHA256.Create();
        return h.ComputeHash(data);
    }

    /// <summary>
    /// A 64-character lowercase hex SHA-256 of the bytes.
    /// </summary>
    static string Sha256Hex(byte[] data) => Hex(Sha256Bytes(data));

    // ── 配置 ───────────────────────────────────────────────────────────────────
    private string CfgPath => Path.Combine(cfgDir, "config.json");
    /// <summary>
    /// The per-user folder that holds config.json and error.log. It is created on demand by SaveCfg
    /// and the log methods.
    /// </summary>
    public string cfgDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "fendetia");
    public Dictionary<string, string> cfg = new();
    /// <summary>
    /// MinValue lies before any real check time.
    /// </summary>
    private DateTime lastUpdateCheck = DateTime.MinValue;

    public static string CfgGet(Dictionary<string, string> d, string k, string def) =>
        d.TryGetValue(k, out var v) ? v : def;

    /// <summary>Reads config.json into cfg; a missing or broken file gives an empty cfg.</summary>
    internal void LoadCfg()
    {
        // Deserializing the text "null" yields null, which ?? turns into an empty dictionary.
        try { cfg = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(CfgPath)) ?? new(); }
        catch { cfg = new(); }
    }

    /// <summary>Writes cfg to config.json as one flat JSON object of strings.</summary>
    private void SaveCfg()
    {
        // Created first because WriteAllText fails when the folder is missing.
        Directory.CreateDirectory(cfgDir);
        // Built by hand: JsonConvert.ToString quotes and escapes each key and value, and an empty
        // cfg writes "{}". Every value is a string, so LoadCfg reads it back as the same
        // dictionary type.
        File.WriteAllText(CfgPath, "{" + string.Join(",", cfg.Select(kv =>
            Newtonsoft.Json.JsonConvert.ToString(kv.Key) + ":" + Newtonsoft.Json.JsonConvert.ToString(kv.Value))) + "}");
    }

    /// <summary>The status line for the licence's end: cfg "expires" in unix seconds, 0 for none.</summary>
    private string ExpiryText()
    {
        // Unparsable or missing "expires" becomes 0, which shows as permanent.
        var expires = long.TryParse(CfgGet(cfg, "expires", "0"), out var v) ? v : 0L;
        return expires == 0 ? "授权有效：永久" : "授权有效至 " + DateTimeOffset.FromUnixTimeSeconds(expires).LocalDateTime.ToString("yyyy-MM-dd HH:mm");
    }

    private string fieldFile = "";
    private int fieldHarm = 3;
    private string bakeFile = "";
    private int bakeHarm = 3;
    private readonly object coeffsLock = new();

    internal System.Drawing.FontFamily TextFamily(int idx)
    {
        // Out-of-range indexes are clamped: -1 becomes 0, and anything past the end becomes the
        // last font.
        idx = Math.Max(0, Math.Min(FontFiles.Length - 1, idx));
        // Returns the cached family, so each index is loaded at most once.
        if (fontFams[idx] != null) return fontFams[idx]!;
        FontFamily ff;
        try
        {
            // Index 0 is the installed system family. Every other index comes from an embedded
            // resource.
            if (idx == 0) ff = new FontFamily("Microsoft YaHei UI");
            else
            {
                var pfc = new PrivateFontCollection();
                // Added before loading so the collection stays referenced even if loading later
                // fails.
                fontColls.Add(pfc);
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                // The first manifest resource whose name ends with the file name, compared
                // case-insensitively. If none matches, the throw lands in the catch below and
                // falls back.
                var rn = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(FontFiles[idx], StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException("字体资源缺失 " + FontFiles[idx]);
                using var fs = asm.GetManifestResourceStream(rn)!;
                var data = new byte[(int)fs.Length];
                // Stream.Read may return fewer bytes than asked, so this loops until the buffer is
                // full or a read returns 0.
                int read = 0; while (read < data.Length) { int n = fs.Read(data, read, data.Length - read); if (n <= 0) break; read += n; }
                // AddMemoryFont takes a pointer to unmanaged memory, so the bytes are copied into
                // a block from AllocCoTaskMem.
                var p = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(data.Length);
                System.Runtime.InteropServices.Marshal.Copy(data, 0, p, data.Length);
                pfc.AddMemoryFont(p, data.Length);
                // If the data held no usable family, the system family is used instead.
                ff = pfc.Families.Length > 0 ? pfc.Families[0] : new FontFamily("Microsoft YaHei UI");
            }
        }
        catch
        {
            // Any failure falls back to the system family. The fallback is cached in the slot too,
            // so the load is not retried.
            ff = new FontFamily("Microsoft YaHei UI");
        }
        fontFams[idx] = ff;
        return ff;
    }
    /// <summary>
    /// Only the system font at index 0 is drawn bold.
    /// </summary>
    private System.Drawing.FontStyle TextStyle(int idx) => idx == 0 ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular;

    private void RefreshSidebar()
    {
        // Exceptions from the host callback are swallowed.
        try { RefreshSidebarFunc?.Invoke(); } catch { }
    }

    private string LayoutDumpJson()
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("{");
        // FormSizeFunc(0) is width and FormSizeFunc(1) is height. 0 is written when no callback is
        // set.
        sb.Append($"\"form\":[{FormSizeFunc?.Invoke(0)??0},{FormSizeFunc?.Invoke(1)??0}],");
        // -1 marks a control that does not exist yet.
        sb.Append($"\"sideTlpH\":{sideTlp?.Height??-1},");
        sb.Append($"\"sideScrollClient\":[{sideScrollP?.ClientSize.Width??-1},{sideScrollP?.ClientSize.Height??-1}],");
        if (crowPanel != null)
        {
            var cr = crowPanel.Bounds;
            sb.Append($"\"crow\":[{cr.X},{cr.Y},{cr.Width},{cr.Height}],");
            sb.Append("\"colorBtns\":[");
            var first = true;
            foreach (ProbeBtn ctl in crowPanel.Controls)
            {
                if (!first) sb.Append(",");
                first = false;
                var b = ctl.Bounds;
                sb.Append($"{{\"text\":\"{ctl.Text}\",\"x\":{b.X},\"y\":{b.Y},\"w\":{b.Width},\"h\":{b.Height},\"visible\":{(ctl.Visible ? "true" : "false")}}}");
            }
            sb.Append("],");
        }
        else sb.Append("\"crow\":null,\"colorBtns\":[],");
        if (frowPanel != null)
        {
            sb.Append("\"fontBtns\":[");
            var first = true;
            foreach (ProbeBtn ctl in frowPanel.Controls)
            {
                if (!first) sb.Append(",");
                first = false;
                var b = ctl.Bounds;
                // fontSize uses invariant culture, so the decimal separator is always '.' and the
                // JSON stays valid.
                sb.Append($"{{\"text\":\"{ctl.Text}\",\"x\":{b.X},\"y\":{b.Y},\"w\":{b.Width},\"h\":{b.Height},\"fontSize\":{ctl.FontSize.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)},\"visible\":{(ctl.Visible ? "true" : "false")}}}");
            }
            sb.Append("],");
        }
        else sb.Append("\"fontBtns\":[],");
        sb.Append("\"fontFamilies\":[");
        // Calls TextFamily for every index, so writing a dump loads every font.
        for (var i = 0; i < FontFiles.Length; i++)
        {
            if (i > 0) sb.Append(",");
            sb.Append("\"" + TextFamily(i).Name + "\"");
        }
        sb.Append("],");
        sb.Append($"\"bottomH\":{bottomCtl?.Height??-1},\"sideX\":{sideTlp?.Left??0},\"sideW\":{sideTlp?.Width??0},");
        var p = 0;
        // Counts thumbnail buttons that already have an image.
        foreach (var b in thumbBtns) { if (b.Image != null) p++; }
        sb.Append($"\"thumbsWithImage\":{p},\"thumbBtns\":{thumbBtns.Count},");
        // Backslashes are escaped before quotes, so the backslashes added for quotes are not
        // doubled.
        sb.Append("\"groupLbl\":\"" + (groupLbl?.Text??"").Replace("\\","\\\\").Replace("\"","\\\"") + "\"");
        sb.Append("}");
        return sb.ToString();
    }

    // ── UI 回调 ─────────────────────────────────────────────────────────────────
    public Action? InvalidatePreview, BringToFrontFunc, ExitAppFunc, MaximizeFunc;
    public Action<bool>? EditorVisibilityChanged;
    public Action? ThumbsChanged, GroupChanged, TemplateChanged;
    public UiValue tsBar = new();
    public List<ThumbBtn> thumbBtns = new();     // 左侧模板格子
    public UiLabel status = new();              // 左侧备注
    public UiLabel actStatus = new();
    public Action<string>? ExportBtnChanged;
    public Action<int>? ExportProgress;
    public Action<double, string>? UpdateProgress;
    public Action<int, int>? SetWindowSizeFunc;
    public Action? ScrollTemplatesBottomFunc, ScrollTemplatesTopFunc;
    public Func<Action, bool>? PostToUiFunc;
    public Func<Action, bool>? PostToUiLowFunc;
    public Action? RefreshSidebarFunc;
    public Func<int, int>? FormSizeFunc;   // 0=Width/1=Height
    public bool editorVisible, activateVisible, uiDisposed, uiHandleCreated, uiVisible;
    public ProbePanel? bottomCtl;
    public ProbeScroll? sideScrollP;
    public UiLabel? groupLbl;

    public Engine()
    {
        // A Tx of 0 is replaced with that template's Cx.
        foreach (var t in Tpls)
            if (t.Tx == 0) t.Tx = t.Cx;
        // One button per template, with Index equal to its position in Tpls and the template name
        // as both text and tag.
        for (var i = 0; i < Tpls.Length; i++)
            thumbBtns.Add(new ThumbBtn { Index = i, Text = Tpls[i].Name, Tag = Tpls[i].Name });
        groupSel = GroupOf(Tpls[tpl]);
        // Config loads last. Nothing earlier in the constructor reads cfg.
        LoadCfg();
    }

    public void Start()
    {
        // With this flag, verified is set and a token and zero expiry go into cfg in memory only;
        // SaveCfg is not called here.
        if (Environment.GetCommandLineArgs().Contains("--test-no-verify"))
        {
            verified = true;
            cfg["token"] = "test";
            cfg["expires"] = "0";
            ShowEditor();
            return;
        }
        // Local auth valid: the editor opens at once and the server sync runs afterwards in the
        // background.
        if (LocalAuthValid())
        {
            ShowEditor();
            SyncAuthInBackground();
            return;
        }
        ShowActivate("正在恢复授权…");
        // No valid local auth: the activation screen shows first, then RestoreAsync(false) is
        // started.
        RestoreAsync(false);
    }

    /// <summary>
    /// Clears the flag, both cfg keys and the local auth store. cfg itself is not written to disk
    /// here.
    /// </summary>
    public void Logout()
    {
        verified = false;
        cfg.Remove("token");
        cfg.Remove("expires");
        ClearLocalAuth();
        ShowActivate("已退出授权，联网同设备可自动恢复");
    }

    /// <summary>
    /// Cancels any running bake. Other probe tasks are not stopped.
    /// </summary>
    public void Shutdown() => bakeCts?.Cancel();

    // ── 命令行探针 ─────────────────────────────────────────────────────────────
    public void StartProbes()
    {
        var args = Environment.GetCommandLineArgs();
        // If a prefix appears more than once, the last occurrence wins. Returns the text after the
        // prefix, or null when absent.
        string? Arg(string prefix) => args.LastOrDefault(x => x.StartsWith(prefix))?.Substring(prefix.Length);

        // Keeps any existing path when the flag is absent.
        fpsLogPath = Arg("--test-fps-log=") ?? fpsLogPath;
        if (fpsLogPath != null)
        {
            try { File.AppendAllText(fpsLogPath, "started\n"); } catch { }
        }
        if (args.Contains("--test-max")) MaximizeFunc?.Invoke();

        foreach (var arg in args)
        {
            // Example: "--test-size=1280x720" calls SetWindowSizeFunc(1280, 720). Text that does
            // not split into two integers is ignored.
            if (arg.StartsWith("--test-size="))
            {
                var wh = arg.Substring("--test-size=".Length).Split('x');
                if (wh.Length == 2 && int.TryParse(wh[0], out var w) && int.TryParse(wh[1], out var h))
                    SetWindowSizeFunc?.Invoke(w, h);
            }
            if (arg.StartsWith("--test-resize-steps="))
            {
                // Steps are separated by ';'. Each one is applied on the UI thread 1.5 s after the
                // previous, e.g. "800x600;1600x900".
                var steps = arg.Substring("--test-resize-steps=".Length).Split(';');
                Task.Run(() =>
                {
                    foreach (var step in steps)
                    {
                        Thread.Sleep(1500);
                        var wh = step.Split('x');
                        if (wh.Length == 2 && int.TryParse(wh[0], out var w) && int.TryParse(wh[1], out var h))
                            PostToUi(() => SetWindowSizeFunc?.Invoke(w, h));
                    }
                });
            }
        }

        if (args.Contains("--test-scroll-bottom"))
        {
            Task.Run(() =>
            {
                Thread.Sleep(3000);
                PostToUi(() => ScrollTemplatesBottomFunc?.Invoke());
            });
        }

        var scrollProbe = Arg("--test-scroll-probe=");
        // Records three phases 700 ms apart: top, bottom and back-top. Each phase snapshots the
        // scroll state on the UI thread, then scrolls for the next phase. The file holds one JSON
        // object: phase 0 writes the opening and first entry, phase 1 appends, and phase 2 appends
        // and closes the array.
        if (scrollProbe != null)
        {
            Task.Run(() =>
            {
                try
                {
                    LogMsg("ScrollProbe", "started " + scrollProbe);
                    var topDone = new ManualResetEventSlim(false);
                    PostToUi(() => { ScrollTemplatesTopFunc?.Invoke(); topDone.Set(); });
                    // Waits at most 10 s for the first scroll. The probe continues even if it
                    // never completes.
                    topDone.Wait(TimeSpan.FromSeconds(10));
                    Thread.Sleep(300);
                    for (var phase = 0; phase < 3; phase++)
                    {
                        Thread.Sleep(700);
                        // A per-iteration copy, so each posted lambda sees its own phase number.
                        var ph = phase;
                        var done = new ManualResetEventSlim(false);
                        PostToUi(() =>
                        {
                            try
                            {
                                if (ph == 0) ScrollTemplatesTopFunc?.Invoke();
                                var sb = new StringBuilder();
                                sb.Append(ph == 0 ? "{\"phases\":[" : ",");
                                var pos = sideScrollP == null ? new System.Drawing.Point(0, 0) : sideScrollP.AutoScrollPosition;
                                var vscroll = sideScrollP?.VerticalScrollValue ?? 0;
                                var vmax = sideScrollP?.VerticalScrollMaximum ?? 0;
                                sb.Append("{\"phase\":\"" + (ph == 0 ? "top" : ph == 1 ? "bottom" : "back-top") + "\",");
                                sb.Append($"\"scrollX\":{pos.X},\"scrollY\":{pos.Y},\"vscroll\":{vscroll},\"vmax\":{vmax},");
                                sb.Append($"\"group\":{groupSel},");
                                sb.Append($"\"sideH\":{(sideTlp == null ? 0 : sideTlp.Height)},\"minSizeH\":{(sideScrollP == null ? 0 : sideScrollP.AutoScrollMinSize.Height)},\"thumbs\":[");
                                var first = true;
                                foreach (var tb in thumbBtns)
                                {
                                    // Only thumbnails placed in the grid are recorded.
                                    if (!tb.InGrid) continue;
                                    if (!first) sb.Append(",");
                                    first = false;
                                    sb.Append($"{{\"n\":\"{tb.Tag}\",\"x\":{tb.X},\"y\":{tb.Y}}}");
                                }
                                sb.Append("]}");
                                if (ph == 0)
                                {
                                    File.WriteAllText(scrollProbe, sb.ToString());
                                    ScrollTemplatesBottomFunc?.Invoke();
                                }
                                else if (ph == 1)
                                {
                                    File.AppendAllText(scrollProbe, sb.ToString());
                                    ScrollTemplatesTopFunc?.Invoke();
                                }
                                else File.AppendAllText(scrollProbe, sb + "]}");
                            }
                            catch (Exception ex) { LogMsg("ScrollProbe phase" + ph, ex.ToString()); }
                            done.Set();
                        });
                        // A timeout is only logged; the next phase still runs.
                        if (!done.Wait(TimeSpan.FromSeconds(15)))
                            LogMsg("ScrollProbe", "phase " + ph + " UI 线程 15 秒没响应");
                    }
                    LogMsg("ScrollProbe", "done");
                }
                catch (Exception ex) { LogMsg("ScrollProbe task", ex.ToString()); }
            });
        }

        var warpDir = Arg("--test-warp-probe=");
        // Switches to template 0 on the UI thread if needed, giving up after 30 s. It then renders
        // 18 frames of that template, with no photo and no text, to w000.png through w017.png.
        // done.txt marks success, and any exception's text goes to error.txt.
        if (warpDir != null)
        {
            Task.Run(() =>
            {
                try
                {
                    Directory.CreateDirectory(warpDir);
                    var first = Tpls[0];
                    if (tpl != 0)
                    {
                        var done = new ManualResetEventSlim(false);
                        PostToUi(() => { LoadTemplate(0); done.Set(); });
                        if (!done.Wait(TimeSpan.FromSeconds(30))) throw new TimeoutException("切回 a01 超时");
                    }
                    var snap = new DrawSnap
                    {
                        T = first, Index = 0, Frame = frameBmp, PhotoScaled = null, Text = "",
                        TextColor = Color.White, TextSize = 0f, Ox = 0f, Oy = 0f
                    };
                    for (var i = 0; i < 18; i++)
                    {
                        // Example: i = 1 gives 0.0476 rad, and i = 17 gives about 0.809 rad.
                        var phase = i * Math.PI * 2 / 132;
                        // Sized to the template's W × H in 32-bit ARGB, then disposed once the PNG
                        // is saved.
                        using var bmp = new Bitmap(first.W, first.H, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                        using (var g = Graphics.FromImage(bmp)) DrawInto(g, false, snap, phase, false, false);
                        bmp.Save(Path.Combine(warpDir, $"w{i:D3}.png"), System.Drawing.Imaging.ImageFormat.Png);
                    }
                    File.WriteAllText(Path.Combine(warpDir, "done.txt"), "ok");
                }
                catch (Exception ex)
                {
                    try { File.WriteAllText(Path.Combine(warpDir, "error.txt"), ex.ToString()); } catch { }
                }
            });
        }

        var sidebarProbe = Arg("--test-sidebar-probe=");
        // Snapshots at about 3 s and about 12 s (3000 ms then 9000 more). The file is rewritten
        // with the full array after each snapshot. Then the sidebar is refreshed and a third
        // snapshot is taken 2 s later.
        if (sidebarProbe != null)
        {
            Task.Run(() =>
            {
                try
                {
                    LogMsg("SidebarProbe", "started " + sidebarProbe);
                    var shots = new List<string>();
                    foreach (var (tag, delayMs) in new[] { ("t3s", 3000), ("t12s", 9000) })
                    {
                        Thread.Sleep(delayMs);
                        var done = new ManualResetEventSlim(false);
                        // Stays empty if SidebarProbeJson throws or the UI thread does not
                        // respond, and that snapshot is then skipped.
                        var json = "";
                        PostToUi(() =>
                        {
                            try { json = SidebarProbeJson(tag); }
                            catch (Exception ex) { LogMsg("SidebarProbe " + tag, ex.ToString()); }
                            done.Set();
                        });
                        if (!done.Wait(TimeSpan.FromSeconds(15)))
                            LogMsg("SidebarProbe", tag + " UI 线程 15 秒没响应");
                        if (json != "")
                        {
                            shots.Add(json);
                            try { File.WriteAllText(sidebarProbe, "[" + string.Join(",", shots) + "]"); }
                            catch (Exception ex) { LogMsg("SidebarProbe write", ex.ToString()); }
                        }
                    }
                    // Posted without waiting; the 2 s sleep gives it time to run before the next
                    // snapshot.
                    PostToUi(() => RefreshSidebar());
                    Thread.Sleep(2000);
                    var done3 = new ManualResetEventSlim(false);
                    var json3 = "";
                    PostToUi(() =>
                    {
                        try { json3 = SidebarProbeJson("t14s-refreshed"); }
                        catch (Exception ex) { LogMsg("SidebarProbe t14s", ex.ToString()); }
                        done3.Set();
                    });
                    if (done3.Wait(TimeSpan.FromSeconds(15)) && json3 != "")
                    {
                        shots.Add(json3);
                        try { File.WriteAllText(sidebarProbe, "[" + string.Join(",", shots) + "]"); }
                        catch (Exception ex) { LogMsg("SidebarProbe write", ex.ToString()); }
                    }
                    LogMsg("SidebarProbe", "done");
                }
                catch (Exception ex) { LogMsg("SidebarProbe task", ex.ToString()); }
            });
        }

        // 侧栏兜底：轮询补贴未加载的缩略图
        Task.Run(() =>
        {
            // Up to 10 rounds, 2 s apart. Round 1 also scrolls to the top. Rounds that run while
            // thumbnails are loading only refresh the sidebar. The loop ends as soon as every
            // button has an image.
            try
            {
                for (var round = 1; round <= 10; round++)
                {
                    Thread.Sleep(2000);
                    var done = new ManualResetEventSlim(false);
                    var stop = false;
                    var r = round;
                    PostToUi(() =>
                    {
                        try
                        {
                            if (r == 1) ScrollTemplatesTopFunc?.Invoke();
                            RefreshSidebar();
                            if (!thumbsLoading)
                            {
                                var missing = thumbBtns.Count(tb => tb.Image == null);
                                if (missing > 0)
                                {
                                    LogMsg("Thumbs", $"侧栏兜底第 {r} 轮：仍有 {missing} 张缩略图未贴，补漏重载");
                                    ReloadThumbs();
                                    RefreshSidebar();
                                }
                                else
                                {
                                    LogMsg("Thumbs", "侧栏兜底：30 张缩略图已全贴，停止轮询");
                                    stop = true;
                                }
                            }
                        }
                        catch (Exception ex) { LogMsg("SidebarShown", ex.ToString()); }
                        done.Set();
                    });
                    // If the UI thread times out, stop is still false and the next round runs.
                    done.Wait(TimeSpan.FromSeconds(15));
                    if (stop) break;
                    // Logged only when round 10 ends without stop being set.
                    if (round == 10)
                        LogMsg("Thumbs", "侧栏兜底：10 轮后仍有缩略图未贴，停止轮询（见 error.log）");
                }
            }
            catch (Exception ex) { LogMsg("SidebarShown task", ex.ToString()); }
        });

        // Writes the layout JSON on the UI thread about 3 s after start. Any error is swallowed.
        if (Program.LayoutDumpPath != null)
        {
            var dumpPath = Program.LayoutDumpPath;
            Task.Run(() =>
            {
                Thread.Sleep(3000);
                PostToUi(() =>
                {
                    try { File.WriteAllText(dumpPath, LayoutDumpJson()); } catch { }
                });
            });
        }
    }

    /// <summary>
    /// A blocking standard message box that returns which button was pressed.
    /// </summary>
    private MessageBoxResult ShowMsg(string msg, string title, MessageBoxButton btns = MessageBoxButton.OK) =>
        MessageBox.Show(msg, title, btns);

    private bool Authorized()
    {
        // Requires both the verified flag and a non-empty token.
        if (!verified || CfgGet(cfg, "token", "") == "") return false;
        var expires = long.TryParse(CfgGet(cfg, "expires", "0"), out var v) ? v : 0L;
        // expires is in unix seconds and 0 means no end. For example, expires 100 is compared as
        // 100000 ms against the current UTC milliseconds.
        return expires == 0 || expires * 1000 > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// Appends one line of local time, location and message. Any I/O failure is ignored.
    /// </summary>
    public void LogMsg(string where, string msg)
    {
        try
        {
            Directory.CreateDirectory(cfgDir);
            File.AppendAllText(Path.Combine(cfgDir, "error.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + where + ": " + msg + "\n");
        }
        catch { }
    }

    /// <summary>
    /// Writes the same line format as LogMsg, with the exception text (empty when e is null). It
    /// also always sets the status label to the template-load failure message, whatever the where
    /// argument says.
    /// </summary>
    private void LogErr(string where, Exception? e)
    {
        try
        {
            Directory.CreateDirectory(cfgDir);
            File.AppendAllText(Path.Combine(cfgDir, "error.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + where + ": " + e?.ToString() + "\n");
        }
        catch { }
        try { status.Text = "模板加载失败，详情见 error.log"; } catch { }
    }
}
