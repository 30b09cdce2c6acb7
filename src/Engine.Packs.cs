namespace FendeTia;

internal partial class Engine
{
    private byte[][]? LoadPack(string file) => throw new System.NotImplementedException("[packs]");
    private byte[][]? ThumbFrames() => throw new System.NotImplementedException("[packs]");
}
