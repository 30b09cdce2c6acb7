/*
 * Stands in for FendeTia's licence and update server, which can't be had. A net48 console on
 * HttpListener at http://127.0.0.1:PORT/, started as `mono FendeTia.Stub.exe PORT [INSTALLER_DIR]`;
 * the program reaches it through a "server" entry in config.json. Its licence calls (POST
 * /api/restore, POST /api/verify) always refuse, with a reason. POST /api/update answers with the
 * newest installer in INSTALLER_DIR, named FendeTia-Setup-X.Y.Z.exe (code: the digits of X.Y.Z run
 * together, as 5.1.9 is 519), and GET /files/NAME serves it. Tests start it through StubServer.
 */
using System;
using System.Linq;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace FendeTia.Stub;

/// <summary>The stand-in server: Start() listens on 127.0.0.1:port, Stop() or Dispose() ends it.</summary>
public sealed class StubServer : IDisposable
{
    /// <summary>The reason every licence call is refused with.</summary>
    public const string Refusal = "测试服务器不发放授权";
    private static readonly Regex Installer = new(@"^FendeTia-Setup-(\d+(?:\.\d+)*)\.exe$");
    private readonly HttpListener listener = new();
    private readonly string prefix, dir;

    public StubServer(int port, string? dir = null)
    {
        prefix = "http://127.0.0.1:" + port + "/";
        this.dir = dir ?? "";
        listener.Prefixes.Add(prefix);
    }

    public StubServer Start()
    {
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
        return this;
    }

    public void Stop() => listener.Close();

    public void Dispose() => Stop();

    private void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = listener.GetContext(); } catch { return; }
            try { Answer(ctx); }
            catch (Exception e) { Console.Error.WriteLine(e.Message); }
            finally { try { ctx.Response.Close(); } catch { } }
        }
    }

    private void Answer(HttpListenerContext ctx)
    {
        var path = ctx.Request.Url.AbsolutePath;
        var body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
        Console.WriteLine(ctx.Request.HttpMethod + " " + path + " " + body);
        if (path == "/api/restore" || path == "/api/verify")
            Send(ctx, "{\"ok\":false,\"reason\":\"" + Refusal + "\"}");
        else if (path == "/api/update")
        {
            var f = Newest();
            Send(ctx, f == null ? "{\"ok\":true,\"code\":0}" : "{\"ok\":true,\"code\":" + Code(f) + ",\"name\":\"" + Installer.Match(f).Groups[1].Value +
                "\",\"sha256\":\"" + Sha256(File.ReadAllBytes(Path.Combine(dir, f))) + "\",\"url\":\"" + prefix + "files/" + f + "\"}");
        }
        else if (path.StartsWith("/files/") && Newest() is { } f && path == "/files/" + f)
        {
            var b = File.ReadAllBytes(Path.Combine(dir, f));
            ctx.Response.ContentType = "application/octet-stream";
            ctx.Response.ContentLength64 = b.Length;
            ctx.Response.OutputStream.Write(b, 0, b.Length);
        }
        else
            ctx.Response.StatusCode = 404;
    }

    /// <summary>The file name of the newest installer in dir, or null when there is none.</summary>
    private string? Newest() => dir == "" || !Directory.Exists(dir) ? null : Directory.GetFiles(dir)
        .Select(Path.GetFileName).Where(n => Installer.IsMatch(n)).OrderByDescending(Code).FirstOrDefault();

    private static int Code(string file) => int.Parse(Installer.Match(file).Groups[1].Value.Replace(".", ""));

    private static string Sha256(byte[] b)
    {
        using var h = System.Security.Cryptography.SHA256.Create();
        return string.Concat(h.ComputeHash(b).Select(x => x.ToString("x2")));
    }

    private static void Send(HttpListenerContext ctx, string json)
    {
        var b = Encoding.UTF8.GetBytes(json);
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.ContentLength64 = b.Length;
        ctx.Response.OutputStream.Write(b, 0, b.Length);
    }
}

internal static class Program
{
    public static void Main(string[] args)
    {
        var port = int.Parse(args[0]);
        using var server = new StubServer(port, args.Length > 1 ? args[1] : null).Start();
        Console.WriteLine("FendeTia stand-in on http://127.0.0.1:" + port + "/");
        Thread.Sleep(Timeout.Infinite);
    }
}
