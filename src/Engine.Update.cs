namespace FendeTia;

internal partial class Engine
{
    public void CheckUpdate(bool manual) => throw new System.NotImplementedException("[update]");
}
