/*
 * Keeping the program up to date: the server (cfg "server", as for the licence) names its newest
 * version {"code","name","sha256","url"}; a newer one is offered to the user, downloaded to a temp
 * file, checked against its SHA-256, started, and the program leaves.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;

namespace FendeTia;

internal partial class Engine
{
    /// <summary>
    /// One check at a time, an automatic one at most every 6 hours. Off the UI thread it asks the
    /// server; a newer version is offered (Yes/No), downloaded, started, and the program exits.
    /// Only a manual check tells that there is nothing newer or why it failed.
    /// </summary>
    public Task CheckUpdate(bool manual)
    {
        if (updateBusy || !manual && DateTime.Now - lastUpdateCheck < TimeSpan.FromHours(6)) return Task.CompletedTask;
        updateBusy = true;
        lastUpdateCheck = DateTime.Now;
        var server = CfgGet(cfg, "server", Server);
        return Task.Run(async () =>
        {
            try
            {
                var offer = await FetchUpdateOffer(server);
                if (offer == null)
                {
                    if (manual) PostToUi(() => ShowMsg("已是最新版本 " + VersionName, "dh头像框"));
                    return;
                }
                // 对话框在 UI 线程上问；这里等它的回答
                var yes = new TaskCompletionSource<bool>();
                if (!PostToUi(() =>
                {
                    try { yes.TrySetResult(ShowMsg("发现新版本 " + CfgGet(offer, "name", "") + "（当前 " + VersionName + "），现在下载并安装？", "dh头像框", MessageBoxButton.YesNo) == MessageBoxResult.Yes); }
                    catch (Exception ex) { yes.TrySetException(ex); }
                })) return;
                if (!await yes.Task) return;
                var path = Path.Combine(Path.GetTempPath(), "FendeTia-Setup-" + Guid.NewGuid().ToString("N") + ".exe");
                await DownloadUpdate(offer, path);
                Process.Start(path);
                PostToUi(() => ExitAppFunc?.Invoke());
            }
            catch (Exception ex)
            {
                LogMsg("CheckUpdate", ex.Message);
                var why = ex is HttpRequestException || ex is TaskCanceledException ? "无法连接更新服务器" : ex.Message;
                if (manual) PostToUi(() => ShowMsg("检查更新失败：" + why, "dh头像框"));
            }
            finally { updateBusy = false; }
        });
    }

    /// <summary>
    /// Asks server for the newest version. Returns its answer (code, name, sha256, url) when its code
    /// is above VersionCode, else null; throws when the server can't be reached.
    /// </summary>
    internal static async Task<Dictionary<string, string>?> FetchUpdateOffer(string server)
    {
        var r = await AskServer(server, "/api/update", "{\"code\":" + VersionCode + "}");
        return int.TryParse(CfgGet(r, "code", "0"), out var code) && code > VersionCode ? r : null;
    }

    /// <summary>
    /// Downloads the offered installer to path with progress through UpdateProgress (fraction, text),
    /// then checks its SHA-256 against the offer: a mismatch deletes the file and throws.
    /// </summary>
    internal async Task DownloadUpdate(Dictionary<string, string> offer, string path)
    {
        using (var resp = await Http.GetAsync(CfgGet(offer, "url", ""), HttpCompletionOption.ResponseHeadersRead))
        {
            resp.EnsureSuccessStatusCode();
            var total = resp.Content.Headers.ContentLength ?? 0;
            using var src = await resp.Content.ReadAsStreamAsync();
            using var dst = File.Create(path);
            var buf = new byte[81920];
            long done = 0;
            var shown = -1;
            for (int n; (n = await src.ReadAsync(buf, 0, buf.Length)) > 0;)
            {
                await dst.WriteAsync(buf, 0, n);
                done += n;
                var pct = total > 0 ? (int)(done * 100 / total) : 0;
                if (pct == shown) continue;
                shown = pct;
                PostToUi(() => UpdateProgress?.Invoke(pct / 100d, "正在下载更新… " + pct + "%"));
            }
        }
        if (!string.Equals(Sha256Hex(File.ReadAllBytes(path)), CfgGet(offer, "sha256", ""), StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(path);
            throw new InvalidDataException("安装包校验失败，已删除");
        }
    }
}
