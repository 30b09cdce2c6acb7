/*
 * The licence: a token for this device in config.json, restored from the server when there is
 * none, checked with the server in the background when there is one, and removed on logout. The
 * server is cfg "server" when set, else the built-in Server; every call is a small JSON POST that
 * carries this device's id and gets a flat JSON answer: {"ok":true,...} or {"ok":false,"reason":...}.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace FendeTia;

internal partial class Engine
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>This machine and user as hex SHA-256: the same from run to run.</summary>
    internal static string DeviceId() =>
        Sha256Hex(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserDomainName + "|" + Environment.UserName));

    /// <summary>
    /// POSTs body to server + path and returns the flat JSON answer. Throws when the server can't be
    /// reached or answers no JSON.
    /// </summary>
    private static async Task<Dictionary<string, string>> AskServer(string server, string path, string body)
    {
        using var resp = await Http.PostAsync(server.TrimEnd('/') + path, new StringContent(body, Encoding.UTF8, "application/json"));
        return JsonConvert.DeserializeObject<Dictionary<string, string>>(await resp.Content.ReadAsStringAsync())
            ?? throw new InvalidDataException("服务器应答为空");
    }

    private static bool IsOk(Dictionary<string, string> r) => string.Equals(CfgGet(r, "ok", ""), "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True, with verified set, only when cfg holds a token for this device that has not expired
    /// ("expires" read as Authorized reads it).
    /// </summary>
    internal bool LocalAuthValid()
    {
        if (CfgGet(cfg, "device", "") != DeviceId()) return false;
        verified = true;          // Authorized() 按同一规则查 token 与到期
        return verified = Authorized();
    }

    /// <summary>
    /// Asks the server, one call at a time, whether the local licence still holds. A refusal logs out
    /// with the server's reason on the activation screen; a licence that holds refreshes expires and
    /// the status line; no answer keeps the local licence.
    /// </summary>
    internal void SyncAuthInBackground()
    {
        if (authSyncing) return;
        authSyncing = true;
        var server = CfgGet(cfg, "server", Server);
        var body = "{\"device\":" + JsonConvert.ToString(DeviceId()) + ",\"token\":" + JsonConvert.ToString(CfgGet(cfg, "token", "")) + "}";
        Task.Run(async () =>
        {
            try
            {
                var r = await AskServer(server, "/api/verify", body);
                if (IsOk(r))
                    PostToUi(() => { cfg["expires"] = CfgGet(r, "expires", CfgGet(cfg, "expires", "0")); SaveCfg(); status.Text = ExpiryText(); });
                else
                    PostToUi(() => { Logout(); actStatus.Text = CfgGet(r, "reason", "授权已失效"); });
            }
            catch (Exception ex) { LogMsg("SyncAuth", "授权服务器无应答，保留本地授权：" + ex.Message); }
            finally { authSyncing = false; }
        });
    }

    /// <summary>
    /// Asks the server off the UI thread to restore this device's licence. Success stores token,
    /// expires and device, saves config.json and opens the editor; a refusal shows the server's
    /// reason on the activation screen, no answer says so there. manual is the retry button.
    /// </summary>
    public Task RestoreAsync(bool manual)
    {
        if (manual) ShowActivate("正在恢复授权…");
        var server = CfgGet(cfg, "server", Server);
        var device = DeviceId();
        return Task.Run(async () =>
        {
            Dictionary<string, string> r;
            try { r = await AskServer(server, "/api/restore", "{\"device\":" + JsonConvert.ToString(device) + "}"); }
            catch (Exception ex)
            {
                LogMsg("RestoreAsync", "授权服务器无应答：" + ex.Message);
                PostToUi(() => ShowActivate("无法连接授权服务器，请检查网络后重试"));
                return;
            }
            var token = CfgGet(r, "token", "");
            if (!IsOk(r) || token == "") { PostToUi(() => ShowActivate(CfgGet(r, "reason", "授权恢复失败"))); return; }
            PostToUi(() =>
            {
                cfg["token"] = token;
                cfg["expires"] = CfgGet(r, "expires", "0");
                cfg["device"] = device;
                SaveCfg();
                verified = true;
                ShowEditor();
            });
        });
    }

    /// <summary>Removes the licence (token, expires, device) from cfg and config.json on disk; other settings stay.</summary>
    private void ClearLocalAuth()
    {
        cfg.Remove("token");
        cfg.Remove("expires");
        cfg.Remove("device");
        SaveCfg();
    }
}
