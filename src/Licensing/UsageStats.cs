/*
 * Sends at most one anonymous activity ping per local calendar day, and only when stats are
 * enabled, the licensing server is configured and the copy is installed. The date is stored in
 * settings only after a success response, so a failure is logged and retried on a later call.
 * While a ping is in flight, _sending makes a second call return at once.
 */
using System;
using System.Net.Http.Json;
using System.Threading.Tasks;
using PdfAnnotator.Localization;

namespace PdfAnnotator.Licensing;

/// <summary>
/// 活跃用户统计的客户端部分。每天最多发一次：
/// <c>{ "id": 设置里的匿名 GUID, "ver": 本构建版本, "lang": 界面语言, "login": 有没有账号 }</c>
///
/// 关闭开关、构建没接服务端地址或不是安装版则不发任何请求。
/// 发送失败只记日志，下次启动再试。
///
/// 同一个人一天的多次打开按 <see cref="AppSettings.LastStatsPingDay"/> 去掉，
/// 所以数出来的是"日活用户数"，不是"今天开了几次软件"。
/// </summary>
public static class UsageStats
{
    private static bool _sending;

    public static async Task PingIfDueAsync()
    {
        var s = SettingsManager.Instance;
        if (_sending || !s.AnonymousStats || !LicensingServer.IsConfigured || !PdfAnnotator.Updates.UpdateService.IsInstalledCopy)
            return;

        // The local date in a fixed format, so comparing it with the stored day is plain string
        // equality.
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        if (s.LastStatsPingDay == today)
            return;

        // 只有服务器确认收到才记下这一天；发送期间不重复发。
        _sending = true;
        try
        {
            if (string.IsNullOrEmpty(s.InstallId))
                s.InstallId = Guid.NewGuid().ToString("N");   // 第一次发送时生成匿名 ID

            var body = new { id = s.InstallId, ver = LicensingServer.ClientVersion,
                lang = TranslationSource.Instance.CurrentLanguage, login = Account.IsLoggedIn };
            using var resp = await LicensingServer.SendAsync(
                url => new System.Net.Http.HttpRequestMessage(
                    System.Net.Http.HttpMethod.Post, url + "/v1/stats/ping")
                {
                    Content = JsonContent.Create(body),
                });
            if (resp.IsSuccessStatusCode)
            {
                s.LastStatsPingDay = today;
                SettingsManager.Save();
            }
        }
        catch (System.Exception ex)
        {
            Logger.Log("[统计] 发送失败: " + ex.Message);
        }
        finally { _sending = false; }
    }
}
