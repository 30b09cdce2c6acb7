/*
 * Stands in for FendeTia's licence server, which can't be had. A net48 console on HttpListener at
 * http://127.0.0.1:PORT/, started as `mono FendeTia.Stub.exe PORT`; the program reaches it through
 * a "server" entry in config.json. Its licence calls (POST /api/restore, POST /api/verify) always
 * refuse, with a reason. Tests start it in their own process through StubServer.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace FendeTia.Stub;

/// <summary>The stand-in server: Start() listens on 127.0.0.1:port, Stop() or Dispose() ends it.</summary>
public sealed class StubServer : IDisposable
{
    /// <summary>The reason every licence call is refused with.</summary>
    public const string Refusal = "测试服务器不发放授权";
    private readonly HttpListener listener = new();

    public StubServer(int port) => listener.Prefixes.Add("http://127.0.0.1:" + port + "/");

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
        else
            ctx.Response.StatusCode = 404;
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
        using var server = new StubServer(port).Start();
        Console.WriteLine("FendeTia stand-in on http://127.0.0.1:" + port + "/");
        Thread.Sleep(Timeout.Infinite);
    }
}
