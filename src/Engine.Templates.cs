/*
 * Holds the avatar template table and the per-template lookup tables, plus nested workers that
 * bake preview frames and render export frames. A BakeJob works on a background thread. It scales
 * a copy of the photo-composited source to a bake size and warps it for each phase. It then draws
 * effects over each frame and hands finished lists to the UI thread through PostToUi. Each
 * hand-off is accepted only if bakeGen still matches the job's generation. Export splits 132
 * frames into chunks of at most 12, turns each frame into a BGRA byte buffer, and requires frame 0
 * to have transparent corners.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Color = System.Drawing.Color;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

namespace FendeTia
{
    // 模板表 + 渲染/导出管线。
    internal partial class Engine
    {
        /// <summary>
        /// Each row is one template keyed by File. Most rows repeat Cx, Cy and R in PhotoCx,
        /// PhotoCy and PhotoR. The g01 to g03 rows give the photo circle its own centre and radius,
        /// and only g01 sets TextScale. Wing rows use Rout 1.05 and give Field, Lmax and Amp; the a
        /// and v wing rows also set Rs. Non-wing rows use 1.02 for both Rout and DiscR. The h and b
        /// rows are wide banners with Field "H", and the b rows set Amp to 0.
        /// </summary>
        public static readonly Tpl[] Tpls = new Tpl[]{
new Tpl{File="a01",Name="粉蓝羽翼",W=1000,H=892,Cx=498,Cy=462,R=304,Ty=812,Tx=498,PhotoCx=498,PhotoCy=462,PhotoR=304,Wing=true,Rout=1.05,DiscR=1.06,Field="D",Lmax=536.8,Rs=1.1,Amp=45},
new Tpl{File="a02",Name="粉花翅膀",W=1000,H=940,Cx=500,Cy=458,R=283,Ty=861,Tx=500,PhotoCx=500,PhotoCy=458,PhotoR=283,Wing=true,Rout=1.05,DiscR=1.29,Field="D",Lmax=534.8,Rs=1.25,Amp=53},
new Tpl{File="a03",Name="金环白翅",W=1000,H=878,Cx=498,Cy=426,R=252,Ty=754,Tx=498,PhotoCx=498,PhotoCy=426,PhotoR=252,Wing=true,Rout=1.05,DiscR=1.21,Field="D",Lmax=486.8,Rs=1.25,Amp=47},
new Tpl{File="a04",Name="粉羽翼",W=1000,H=841,Cx=498,Cy=414,R=258,Ty=703,Tx=498,PhotoCx=498,PhotoCy=414,PhotoR=258,Wing=true,Rout=1.05,DiscR=1.12,Field="D",Lmax=533.3,Rs=1.2,Amp=42},
new Tpl{File="a05",Name="白金浮雕",W=1000,H=1073,Cx=500,Cy=495,R=325,Ty=892,Tx=500,PhotoCx=500,PhotoCy=495,PhotoR=325,Wing=false,Rout=1.02,DiscR=1.02},
new Tpl{File="a06",Name="紫蓝光环",W=1000,H=925,Cx=512,Cy=438,R=336,Ty=804,Tx=512,PhotoCx=512,PhotoCy=438,PhotoR=336,Wing=false,Rout=1.02,DiscR=1.02},
new Tpl{File="a07",Name="粉兔星星",W=1000,H=1207,Cx=509,Cy=615,R=347,Ty=1014,Tx=509,PhotoCx=509,PhotoCy=615,PhotoR=347,Wing=false,Rout=1.02,DiscR=1.02},
new Tpl{File="a08",Name="藤蔓花环",W=1000,H=1051,Cx=499,Cy=488,R=371,Ty=954,Tx=499,PhotoCx=499,PhotoCy=488,PhotoR=371,Wing=false,Rout=1.02,DiscR=1.02},
new Tpl{File="a09",Name="金框玫瑰",W=1000,H=1140,Cx=498,Cy=598,R=337,Ty=1033,Tx=498,PhotoCx=498,PhotoCy=598,PhotoR=337,Wing=false,Rout=1.02,DiscR=1.02},
new Tpl{File="a10",Name="紫宝金绸",W=1000,H=1166,Cx=493,Cy=511,R=307,Ty=794,Tx=493,PhotoCx=493,PhotoCy=511,PhotoR=307,Wing=true,Rout=1.05,DiscR=1.37,Field="D",Lmax=631.2,Rs=1.25,Amp=58},
new Tpl{File="a11",Name="紫粉皇冠",W=1000,H=1051,Cx=496,Cy=563,R=272,Ty=755,Tx=496,PhotoCx=496,PhotoCy=563,PhotoR=272,Wing=true,Rout=1.05,DiscR=1.37,Field="D",Lmax=615.2,Rs=1.37,Amp=68},
new Tpl{File="a12",Name="黄框粉云",W=1000,H=1226,Cx=501,Cy=519,R=327,Ty=1031,Tx=501,PhotoCx=501,PhotoCy=519,PhotoR=327,Wing=false,Rout=1.02,DiscR=1.02},
new Tpl{File="a13",Name="金冠红绸",W=1000,H=956,Cx=501,Cy=488,R=256,Ty=836,Tx=501,PhotoCx=501,PhotoCy=488,PhotoR=256,Wing=false,Rout=1.02,DiscR=1.02},
new Tpl{File="a14",Name="粉糖果棒",W=1000,H=1182,Cx=496,Cy=496,R=327,Ty=1035,Tx=496,PhotoCx=496,PhotoCy=496,PhotoR=327,Wing=false,Rout=1.02,DiscR=1.02},
new Tpl{File="a15",Name="金龙银环",W=1000,H=1519,Cx=505,Cy=719,R=319,Ty=1117,Tx=505,PhotoCx=505,PhotoCy=719,PhotoR=319,Wing=false,Rout=1.02,DiscR=1.02},
new Tpl{File="a16",Name="粉绒小鸡",W=1000,H=1153,Cx=502,Cy=511,R=336,Ty=966,Tx=502,PhotoCx=502,PhotoCy=511,PhotoR=336,Wing=false,Rout=1.02,DiscR=1.02},
new Tpl{File="v19",Name="金翅连胜",W=1000,H=520,Cx=499,Cy=176,R=140,Ty=476,Tx=499,PhotoCx=499,PhotoCy=176,PhotoR=140,Wing=true,Rout=1.05,DiscR=1.06,Field="D",Lmax=453.2,Rs=1.1,Amp=29},
new Tpl{File="v20",Name="银翅MVP",W=1000,H=512,Cx=501,Cy=189,R=144,Ty=467,Tx=501,PhotoCx=501,PhotoCy=189,PhotoR=144,Wing=true,Rout=1.05,DiscR=1.06,Field="D",Lmax=471.9,Rs=1.1,Amp=29},
new Tpl{File="g01",Name="冰蓝古风",W=1000,H=1000,Cx=504,Cy=563,R=215,Ty=920,Tx=535,TextScale=0.79,PhotoCx=503,PhotoCy=554,PhotoR=272,Wing=true,Rout=1.05,DiscR=1.12,Field="B",Lmax=541.4,Amp=16},
new Tpl{File="g02",Name="乳白古风",W=1000,H=1000,Cx=500,Cy=406,R=205,Ty=805,Tx=500,PhotoCx=504,PhotoCy=439,PhotoR=259,Wing=true,Rout=1.05,DiscR=1.1,Field="B",Lmax=604.3,Amp=20},
new Tpl{File="g03",Name="粉金MVP",W=1000,H=1000,Cx=500,Cy=488,R=223,Ty=805,Tx=500,PhotoCx=501,PhotoCy=488,PhotoR=228,Wing=true,Rout=1.05,DiscR=1.01,Field="B",Lmax=540.6,Amp=16},
new Tpl{File="h01",Name="青花瓷",W=1000,H=400,Cx=194,Cy=200,R=119,Ty=201,Tx=644,PhotoCx=194,PhotoCy=200,PhotoR=119,Wing=false,Rout=1.02,DiscR=1.02,Field="H",Lmax=788.9,Amp=20},
new Tpl{File="h02",Name="墨金古风",W=1000,H=400,Cx=194,Cy=200,R=119,Ty=201,Tx=644,PhotoCx=194,PhotoCy=200,PhotoR=119,Wing=false,Rout=1.02,DiscR=1.02,Field="H",Lmax=789.1,Amp=23},
new Tpl{File="h03",Name="粉金桃花",W=1000,H=400,Cx=194,Cy=200,R=119,Ty=201,Tx=644,PhotoCx=194,PhotoCy=200,PhotoR=119,Wing=false,Rout=1.02,DiscR=1.02,Field="H",Lmax=788.9,Amp=23},
new Tpl{File="b01",Name="星空月亮",W=1000,H=300,Cx=897,Cy=147,R=88,Ty=169,Tx=494,PhotoCx=897,PhotoCy=147,PhotoR=88,Wing=false,Rout=1.02,DiscR=1.02,Field="H",Lmax=877.5,Amp=0},
new Tpl{File="b02",Name="粉色丝带",W=1000,H=469,Cx=197,Cy=209,R=111,Ty=227,Tx=616,PhotoCx=197,PhotoCy=209,PhotoR=111,Wing=false,Rout=1.02,DiscR=1.02,Field="H",Lmax=781.1,Amp=0},
new Tpl{File="b03",Name="粉色爱心",W=1000,H=325,Cx=212,Cy=161,R=119,Ty=169,Tx=612,PhotoCx=212,PhotoCy=161,PhotoR=119,Wing=false,Rout=1.02,DiscR=1.02,Field="H",Lmax=765.8,Amp=0},
new Tpl{File="b04",Name="金色奢华",W=1000,H=400,Cx=194,Cy=200,R=119,Ty=201,Tx=644,PhotoCx=194,PhotoCy=200,PhotoR=119,Wing=false,Rout=1.02,DiscR=1.02,Field="H",Lmax=801.5,Amp=0},
new Tpl{File="b05",Name="蓝色海洋",W=1000,H=388,Cx=188,Cy=194,R=105,Ty=191,Tx=646,PhotoCx=188,PhotoCy=194,PhotoR=105,Wing=false,Rout=1.02,DiscR=1.02,Field="H",Lmax=806.5,Amp=0},
new Tpl{File="b06",Name="紫色梦幻",W=1000,H=388,Cx=184,Cy=194,R=105,Ty=209,Tx=619,PhotoCx=184,PhotoCy=194,PhotoR=105,Wing=false,Rout=1.02,DiscR=1.02,Field="H",Lmax=797.7,Amp=0},
};

        /// <summary>Sidebar group: 0 the round a, v and g templates, 1 the h banners, 2 the b banners.</summary>
        static int GroupOf(Tpl t) => t.File[0] == 'h' ? 1 : t.File[0] == 'b' ? 2 : 0;
        /// <summary>The wide banner templates, whose field is "H".</summary>
        static bool IsHoriz(Tpl t) => t.Field == "H";
        /// <summary>Wing templates whose wings reach past 3·R (v19 and v20).</summary>
        static bool IsBigWing(Tpl t) => t.Wing && t.Lmax > 3 * t.R;
        /// <summary>Any phase into [0, 2π).</summary>
        static double NormPhase(double p)
        {
            p %= 2 * Math.PI;
            return p < 0 ? p + 2 * Math.PI : p;
        }

        // ── 模板图包完整性（哈希清单已内嵌） ──────────────────────
        private static readonly Dictionary<string, string> PackHash = new Dictionary<string, string> {{"a01","73dd9c4ae7d7c12a3f68284a4c648f025e17caaf0b71eb0ddb6a005f81b1b202"},{"a02","5231da13abb032734bd232e18a833e7f4ca906d8c104da3ddd53c90b867db1c1"},{"a03","556de187f5c56c53ee550cf718bb31becf0e1e4e2de383aa96fe8a72e30555e8"},{"a04","e94620b99ba69e85152b46365c406227cddbcf605a7bada65ba72601d86e7812"},{"a05","aa54a1c60268f738a3f3f926d9555c857e55756adebdfdd0047fade61d89b4b0"},{"a06","c93f6fbf388f580e11cad519e31df5c7df133814b3372ff67789c65cea6220c3"},{"a07","92ce33acad96656b22a1c5e8ff6057affecff6d975b0f6eddc37b303e4d8948f"},{"a08","7684714f6e0fad41263af4712aefd28e99f9d88553f934bdb8e6472090370aeb"},{"a09","83b7b97f4404d5856571596dd80b959a491f85f2d26a566af064a2e6206bcf49"},{"a10","5c6113c2e5dce929a6c06647c7008ac98c1a6314e51685016f6b2bf0e6e7834e"},{"a11","7684714f6e0fad41263af4712aefd28e99f9d88553f934bdb8e6472090370aeb"},{"a12","2daa8cd53334dfc063666d8ba70ba94265d83581c80f952a0f28cc75ac7ce944"},{"a13","3d0e9c0e2b65f370d6e70048490df56df4b73817ca830b3d953254c452dc5938"},{"a14","c8b8653076919fb734df941230e83b5b3e62cef7a48ce743a94581ed2095b04c"},{"a15","f5e2d14bbcfd461847f5a2a161d190b403bdeff544ba0edc940670d35ed7912c"},{"a16","f99c8df38aec19997ded4ee188c40fcae1014e01ba1e15f6b3103d95d2d24acc"},{"v19","f227a359ca2da31627cd1b08e324e642aee6ed7192b129378381dece478d491e"},{"v20","d8982384823c3c6de2449ff5f3a0a1d6a820c88a637a050b40ca1b2ffaa3b7fa"},{"g01","69aa610f51f9887d8921161450f9e22f2f0af80dee3a62bacbd32c48ad364b1a"},{"g02","69aa610f51f9887d8921161450f9e22f2f0af80dee3a62bacbd32c48ad364b1a"},{"g03","69aa610f51f9887d8921161450f9e22f2f0af80dee3a62bacbd32c48ad364b1a"},{"h01","efde663f1f2dea2b03b69c382faf40d9ab7020e6338c21cfa4c466dc0e2a1db8"},{"h02","efde663f1f2dea2b03b69c382faf40d9ab7020e6338c21cfa4c466dc0e2a1db8"},{"h03","efde663f1f2dea2b03b69c382faf40d9ab7020e6338c21cfa4c466dc0e2a1db8"},{"b01","d9a8929ce08b7f2273510ef16d7696919c28490d15e5ed4c520fdc7bbc7e7fda"},{"b02","ef2cca49c0b12cb86d521a3903c3bb5c977a83948110fdaf6dd5152bfd661e75"},{"b03","02d21ecdc25ff083d092c77446f3137e06218a87ec91eadf1490445751ab8057"},{"b04","efde663f1f2dea2b03b69c382faf40d9ab7020e6338c21cfa4c466dc0e2a1db8"},{"b05","d4166fc80c200897e2ac559cd4fb0e07366a1bc508c9374ed041bd3e1b00aa58"},{"b06","d4166fc80c200897e2ac559cd4fb0e07366a1bc508c9374ed041bd3e1b00aa58"},{"thumbs","53e5a889012726a9866b24090c12c9e95a255331baaf5beed69aaccf47318f8e"}};

        /// <summary>
        /// Only the banner templates, which are those with Field "H", have an entry here. Each
        /// tuple is the band's left, top, right and bottom edge. h01 to h03 share the same rectangle.
        /// </summary>
        private static readonly Dictionary<string, (double left, double top, double right, double bottom)> BandRect = new Dictionary<string, (double, double, double, double)> {
            ["h01"]=(314,108,982,292), ["h02"]=(314,108,982,292), ["h03"]=(314,108,982,292),
            ["b01"]=(161,55,990,238), ["b02"]=(290,134,977,309), ["b03"]=(300,90,950,245),
            ["b04"]=(311,107,985,292), ["b05"]=(282,106,996,284), ["b06"]=(267,78,979,309)
        };

        /// <summary>
        /// Each array holds 13 numbers per banner template, keyed like BandRect. h01 to h03 use
        /// identical arrays, while the b templates vary them individually.
        /// </summary>
        private static readonly Dictionary<string, double[]> TextAnim = new Dictionary<string, double[]> {
            ["h01"]=new double[]{0.2,0.15,0.28,1,2,0,0,3.5,3.95,1.9,2.6,150,0}, ["h02"]=new double[]{0.2,0.15,0.28,1,2,0,0,3.5,3.95,1.9,2.6,150,0}, ["h03"]=new double[]{0.2,0.15,0.28,1,2,0,0,3.5,3.95,1.9,2.6,150,0},
            ["b01"]=new double[]{0.3,0.16,0.28,0.85,0,0,0,3.5,3.95,2.8,3.5,42,0},      // 星空月亮
            ["b02"]=new double[]{0.25,0.16,0.18,0.55,1,0,0,3.3,3.7,1.5,2.2,165,2},      // 粉色丝带
            ["b03"]=new double[]{0.15,0.15,0.12,0.7,0,0,0,3.55,3.95,1.9,2.7,110,0},      // 粉色爱心
            ["b04"]=new double[]{0.2,0.15,0.28,0.6,2,0.18,1,3.5,3.95,1.9,2.6,150,0},     // 金色奢华
            ["b05"]=new double[]{0.25,0.14,0.22,0.55,2,0,0,3.5,3.95,1.9,2.7,150,1},      // 蓝色海洋
            ["b06"]=new double[]{0.25,0.14,0.28,1,0,0.18,2,3.45,3.95,2.2,2.9,150,1}      // 紫色梦幻
        };
        /// <summary>
        /// Both arrays and Text start as empty values rather than null, so a fresh instance can be
        /// read without null checks.
        /// </summary>
        public sealed class TextAnimLayoutInfo
        {
            public float[] SlotCx = Array.Empty<float>();
            public double[] Prm = Array.Empty<double>();
            public float Fs, Tx, Ty, Total;
            public string Text = "";
        }
        /// <summary>
        /// Carries one frame's drawing inputs as a single object: the template, its index, the
        /// frame and scaled photo bitmaps, and the caption's colour, size, font index, offsets and
        /// vertical shift. ChunkRenderer passes it to ParallelRenderChunk.
        /// </summary>
        public sealed class DrawSnap
        {
            public Tpl T;
            public int Index;
            public Bitmap Frame;
            public Bitmap PhotoScaled;
            public Color TextColor;
            public float TextSize, Ox, Oy;
            public int FontIdx;
            public string Text = "";
            public float TextDy;
        }

        // 并行度 = Max(1, Min(4, cores/2))
        private static readonly ParallelOptions WarpPO = new ParallelOptions{MaxDegreeOfParallelism = Math.Max(1, Math.Min(4, Environment.ProcessorCount / 2))};
        // ── 字体 ─────
        public static readonly string[] FontNames = { "默认", "书法", "可爱", "粗黑", "优雅" };
        // 下标：0 默认, 1 MaShanZheng, 2 ZCOOLKuaiLe, 3 SmileySans, 4 ZCOOLXiaoWei
        private static readonly string[] FontFiles = { "", "MaShanZheng-Regular.ttf", "ZCOOLKuaiLe-Regular.ttf",
            "SmileySans-Oblique.ttf", "ZCOOLXiaoWei-Regular.ttf" };

        /// <summary>
        /// Fixed RGB colours for the dark background, card surface, accent pink and lighter pink
        /// text.
        /// </summary>
        internal static readonly Color Bg = Color.FromArgb(23, 19, 31);
        internal static readonly Color Card = Color.FromArgb(32, 27, 46);
        internal static readonly Color Pink = Color.FromArgb(255, 126, 182);
        internal static readonly Color PinkText = Color.FromArgb(255, 185, 210);

        /// <summary>
        /// Only g02 and g03 have entries. Each entry is a list of (x, y, r) triples, so g02 has two
        /// and g03 has one.
        /// </summary>
        private static readonly Dictionary<string, (double x, double y, double r)[]> Tassels = new Dictionary<string, (double x, double y, double r)[]> {
            ["g02"]=new[]{(175.0,280.0,475.0),(540.0,600.0,500.0)}, ["g03"]=new[]{(275.0,525.0,550.0)}
        };
        /// <summary>
        /// Same role as WarpPO but pinned to a single worker, for callers that must not fan out.
        /// WarpPO itself uses half the cores, capped at 4 and at least 1: 8 cores give 4, 2 cores
        /// give 1, and 1 core gives Max(1, 0) = 1.
        /// </summary>
        private static readonly ParallelOptions WarpPO1 = new ParallelOptions{MaxDegreeOfParallelism = 1};

        /// <summary>
        /// All fields must be filled in before Run is called. The job owns srcCopy and always
        /// disposes it when Run ends, whether the run succeeds, is cancelled or fails.
        /// </summary>
        private sealed class BakeJob
        {
            public Engine engine;
            public Tpl t;
            public Bitmap srcCopy;
            public CancellationToken token;
            public int gen;
            public int idx;
            public int bakeN;
            public string bakeKey;
            /// <summary>
            /// Bakes in two passes: first 18 coarse phases, then bakeN full phases. Each pass is
            /// posted separately, so the preview can animate from the coarse set while the full set
            /// is still baking.
            /// </summary>
            internal void Run()
            {
                // Declared outside the try block so that both catch handlers can retire any frames
                // already made when the bake is cancelled or fails; the quick frames only until
                // their hand-off has taken them.
                var frames = new List<Bitmap>();
                var quant = new List<Bitmap>();
                bool quantPosted = false;
                try
                {
                    double bakeScale = engine.BakeScaleFor(t);
                    // For example, if BakeScaleFor returned 0.5 for a01 (1000 by 892), the bake
                    // bitmap would be 500 by 446.
                    int bw = (int)Math.Round(t.W * bakeScale);
                    int bh = (int)Math.Round(t.H * bakeScale);
                    using (Bitmap scaled = new Bitmap(bw, bh, PixelFormat.Format32bppArgb))
                    {
                        using (Graphics sg = Graphics.FromImage(scaled))
                        {
                            sg.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            // Resizes the source once, so every phase warps the smaller bitmap
                            // instead of rescaling it for each frame.
                            sg.DrawImage(srcCopy, 0, 0, bw, bh);
                        }
                        // Produces one phase. If Field is not the empty string, the frame comes
                        // from WarpFrame; otherwise it is a plain copy of scaled. Each call returns
                        // a new bitmap that the caller owns.
                        Bitmap BakePhase(double ph)
                        {
                            Bitmap bf;
                            if (t.Field != "")
                                bf = engine.WarpFrame(scaled, t, ph, bakeScale, null);
                            else
                                bf = new Bitmap(scaled);
                            using (Graphics g = Graphics.FromImage(bf))
                            {
                                // DrawEffects works in template coordinates, so the scale maps
                                // them onto the reduced bitmap. At scale 0.5, a point at x = 500
                                // lands at 250.
                                g.ScaleTransform((float)bakeScale, (float)bakeScale);
                                g.SmoothingMode = SmoothingMode.AntiAlias;
                                engine.DrawEffects(g, t, ph);
                            }
                            return bf;
                        }
                        for (int i = 0; i < 18; i++)
                        {
                            token.ThrowIfCancellationRequested();
                            // The 18 phases are 2π/18 apart (20 degrees), starting at −0.9
                            // radians, and each is passed through NormPhase.
                            quant.Add(BakePhase(NormPhase(2.0 * Math.PI * i / 18.0 - 0.9)));
                        }
                        // 量化预热缓存
                        if (!engine.PostToUi(() =>
                        {
                            // A newer bake, or a cancelled one, makes this result stale. The list
                            // is then retired rather than installed, so it never replaces the
                            // newer frames.
                            if (gen != engine.bakeGen || token.IsCancellationRequested)
                            {
                                engine.RetireBitmaps(quant);
                                return;
                            }
                            // The old quantised frames are retired before the new list replaces
                            // the field, so their bitmaps are not left unreleased.
                            engine.RetireBitmaps(engine.quantumFrames);
                            engine.quantumFrames = quant;
                            engine.quantumTpl = idx;
                            engine.InvalidatePreview?.Invoke();
                        }))
                        {
                            engine.RetireBitmaps(quant);
                        }
                        quantPosted = true;
                        // 主预览动画帧烘焙
                        for (int i = 0; i < bakeN; i++)
                        {
                            token.ThrowIfCancellationRequested();
                            // With bakeN = 36, the step is 10 degrees and uses the same −0.9
                            // radian offset as the coarse pass, so the two sets line up on the
                            // same phase grid.
                            double ph = NormPhase(2.0 * Math.PI * i / bakeN - 0.9);
                            frames.Add(BakePhase(ph));
                        }

                        if (!engine.PostToUi(() =>
                        {
                            if (gen != engine.bakeGen || token.IsCancellationRequested)
                            {
                                engine.RetireBitmaps(frames);
                                return;
                            }
                            engine.RetireBitmaps(engine.bakedFrames);
                            engine.bakedFrames = frames;
                            engine.bakedTpl = idx;
                            // baking is cleared only when a full set is installed, not when the
                            // coarse set arrives.
                            engine.baking = false;
                            engine.bakedScale = bakeScale;
                            engine.bakedKey = bakeKey;
                            engine.InvalidatePreview?.Invoke();
                            // The bake settings may have changed while this job ran. If the key
                            // used for this bake no longer matches, a fresh bake for the same
                            // template starts at once.
                            if (engine.BakeKeyFor(t) != engine.bakedKey)
                                engine.StartBake(idx);
                            // Neighbour prefetching starts only after this template's frames are
                            // in place.
                            engine.PrefetchNeighbors(idx);
                        }))
                        {
                            engine.RetireBitmaps(frames);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is raised only inside the two bake loops, before the second
                    // hand-off, so frames still belongs to this job here, and so does quant
                    // before its own hand-off.
                    engine.RetireBitmaps(frames);
                    if (!quantPosted) engine.RetireBitmaps(quant);
                }
                catch (Exception ex)
                {
                    engine.RetireBitmaps(frames);
                    if (!quantPosted) engine.RetireBitmaps(quant);
                    engine.LogErr("Bake " + t.File, ex);
                    // Without this reset a failed bake would leave the baking flag set and hold
                    // off neighbour prefetching. It is cleared on the UI thread, and only while
                    // this is still the newest bake.
                    engine.PostToUi(() => { if (gen == engine.bakeGen) engine.baking = false; }); // 出错时复位烘焙标志
                }
                finally { srcCopy.Dispose(); }
            }
        }

        /// <summary>
        /// Reloads a template after a delay if nothing newer has happened in the meantime.
        /// </summary>
        private sealed class PreviewRetry
        {
            public int delay;
            public Engine engine;
            public int token;
            public int desired;
            internal async Task Run()
            {
                // Waits off the UI thread, then runs Retry on the UI thread through PostToUi.
                await Task.Delay(delay);
                engine.PostToUi(Retry);
            }
            internal void Retry()
            {
                // previewRetryToken changes whenever a newer retry is scheduled, so an older retry
                // stops here. The retry also stops once the UI is disposed or the editor is
                // hidden.
                if (token != engine.previewRetryToken || engine.uiDisposed || !engine.editorVisible)
                    return;
                // Nothing to do if the wanted template is already loaded with a frame bitmap.
                if (engine.frameBmp != null && engine.loadedTpl == desired)
                    return;
                engine.LoadTemplateCore(desired);
            }
        }

        private sealed class PngFrameWriter
        {
            public Engine engine;
            public string tmp;
            /// <summary>
            /// Holds 0 until frame 0 is saved, then 1 if its corners are transparent and −1 if they
            /// are not. Later frames do not change it.
            /// </summary>
            public int cornerOk;
            internal void SaveFrame(int i, Bitmap bmp)
            {
                if (i == 0)
                    cornerOk = engine.CornersTransparent(bmp) ? 1 : -1;
                // Frame numbers are zero-padded to three digits, so frame 7 is saved as f007.png
                // and frame 12 as f012.png.
                bmp.Save(Path.Combine(tmp, string.Format("f{0:000}.png", i)), ImageFormat.Png);
            }
        }

        private sealed class ChunkRenderer
        {
            public Engine engine;
            public DrawSnap snap;
            public bool withPhoto;
            public int ow;
            public int oh;
            public string tmp;
            public Action<int> onFrame;
            /// <summary>
            /// Returns one BGRA buffer per frame, indexed from the chunk start. With start = 12,
            /// frame 15 goes into bufs[3].
            /// </summary>
            internal byte[][] RenderChunk(int start, int count)
            {
                byte[][] bufs = new byte[count][];
                // Stays 0 for any chunk that does not contain frame 0, so the corner check below
                // can fail only for the first chunk.
                int corner = 0;
                engine.ParallelRenderChunk(snap, withPhoto, start, count, ow, oh, (int i, Bitmap bmp) =>
                {
                    if (i == 0)
                        corner = engine.CornersTransparent(bmp) ? 1 : -1;
                    bufs[i - start] = BitmapToBgra(bmp);
                    // Frame 99 is also written as a PNG in the temp folder. A failed save is
                    // ignored, so the chunk's buffers are still returned.
                    if (i == 99)
                    {
                        try
                        {
                            bmp.Save(Path.Combine(tmp, "f099.png"), ImageFormat.Png);
                        }
                        catch
                        {
                        }
                    }
                }, onFrame);
                // The check runs after the whole chunk has rendered. A first frame with opaque
                // corners then aborts the export through this exception.
                if (start == 0 && corner < 0)
                    throw new InvalidOperationException("corner-transparent-check");
                return bufs;
            }
        }

        /// <summary>
        /// Holds the next start frame and renders one chunk from there.
        /// </summary>
        private sealed class ChunkJob
        {
            public int next;
            public ChunkRenderer renderer;
            internal byte[][] Render()
            {
                // The chunk size is 12, cut short at the 132-frame total: next = 120 renders
                // frames 120 to 131, and next = 126 would render only 6. Starting from 0 in steps
                // of 12 gives exactly 11 full chunks.
                return renderer.RenderChunk(next, Math.Min(12, 132 - next));
            }
        }

        private sealed partial class ExportContext
        {
            /// <summary>
            /// Shared state for one export run: the engine, whether the photo is included, the
            /// output path and the temp folder that frames are written to, plus ff and the two
            /// callbacks.
            /// </summary>
            public Engine engine;
            public bool withPhoto;
            public string ff;
            public string outPath;
            public string tmp;
            public Action firstCallback;
            public Action secondCallback;
        }
    }
}
