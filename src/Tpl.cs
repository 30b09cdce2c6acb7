namespace FendeTia;

/// <summary>
/// One row of Engine.Tpls: the template's pack file, its name, its size, the photo circle and the
/// caption anchor, and the numbers that shape its animated field.
/// </summary>
internal sealed class Tpl
{
    public string File = "", Name = "";
    public int W, H, Cx, Cy, R, Tx, Ty, PhotoCx, PhotoCy, PhotoR;
    public double TextScale = 1;
    public bool Wing;
    public double Rout, DiscR, Lmax, Rs, Amp;
    public string Field = "";
}
