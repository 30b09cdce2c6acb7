using System.Drawing;
using System.Threading.Tasks;

namespace FendeTia;

internal partial class Engine
{
    private Bitmap WarpFrame(Bitmap src, Tpl t, double phase, double scale, ParallelOptions? po) => throw new System.NotImplementedException("[warp]");
    private Bitmap WarpedFor(Tpl t, double phase, Bitmap? frame) => throw new System.NotImplementedException("[warp]");
    private float[][] FieldCoeffs(Tpl t) => throw new System.NotImplementedException("[warp]");
    private double BakeScaleFor(Tpl t) => throw new System.NotImplementedException("[warp]");
    private string BakeKeyFor(Tpl t) => throw new System.NotImplementedException("[warp]");
}
