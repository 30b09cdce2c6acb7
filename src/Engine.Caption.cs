using System.Drawing;

namespace FendeTia;

internal partial class Engine
{
    private void DrawTextAnim(Graphics g, Tpl t, string text, float size, float maxWidth, double phase, Color? color, int fontIdx, float dy) => throw new System.NotImplementedException("[caption]");
}
