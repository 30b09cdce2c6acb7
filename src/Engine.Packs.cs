using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace FendeTia;

internal partial class Engine
{
    /// <summary>
    /// The frames of a template's pack, frame 0 being the template's frame; null when not authorized
    /// or when the pack is missing, fails its hash or can't be read. Callers log and retry on null.
    /// </summary>
    private byte[][]? LoadPack(string file) => Authorized() ? ReadPack(file) : null;

    /// <summary>The thumbs pack, one image per template in Tpls order, read once; null on failure.</summary>
    private byte[][]? ThumbFrames() => thumbFrames ??= ReadPack("thumbs"); // 缩略图只作列表展示，不查授权

    /// <summary>
    /// Reads the embedded zip &lt;name&gt;.zip under Packs: its SHA-256 must equal PackHash[name];
    /// the entries' bytes come in name order (000.png, 001.png, …). Any failure gives null.
    /// </summary>
    private static byte[][]? ReadPack(string name)
    {
        try
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            var rn = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("." + name + ".zip", StringComparison.OrdinalIgnoreCase));
            if (rn == null) return null;
            var ms = new MemoryStream();
            using (var fs = asm.GetManifestResourceStream(rn)!) fs.CopyTo(ms);
            if (Sha256Hex(ms.ToArray()) != PackHash[name]) return null;
            using var zip = new ZipArchive(ms, ZipArchiveMode.Read);
            return zip.Entries.OrderBy(en => en.FullName, StringComparer.Ordinal).Select(en =>
            {
                using var s = en.Open();
                var b = new MemoryStream();
                s.CopyTo(b);
                return b.ToArray();
            }).ToArray();
        }
        catch { return null; }
    }
}
