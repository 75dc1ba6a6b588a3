using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PdfAnnotator;
using PdfAnnotator.Licensing;
using PdfAnnotator.Updates;
using PdfSharp.Pdf;
using Stubs.Licensing;

namespace PdfAnnotator.Tests;

/// <summary>
/// Account, entitlements, save gate, update check and usage ping, through the program's own classes
/// against the licensing stand-in (stubs/licensing) on 127.0.0.1.
/// </summary>
public class LicensingTests
{
    internal static LicensingStandIn Server = null!;

    /// <summary>
    /// Runs when the test assembly loads, before any test touches LicensingServer (it reads
    /// Data/licensing.dev.json once): the data folder (the same one TestDataDir keeps), the stand-in,
    /// and the program's debug-server file pointing at it.
    /// </summary>
    [ModuleInitializer]
    internal static void PointProgramAtStandIn()
    {
        var dir = Environment.GetEnvironmentVariable("ORCHIDNOTE_DATA_DIR");
        if (string.IsNullOrEmpty(dir))
        {
            dir = Directory.CreateTempSubdirectory("orchid-data-").FullName;
            Environment.SetEnvironmentVariable("ORCHIDNOTE_DATA_DIR", dir);
        }
        Server = new LicensingStandIn();
        File.WriteAllText(Path.Combine(dir, "licensing.dev.json"),
            JsonSerializer.Serialize(new { ServerUrl = Server.Url }));
    }

    private static readonly Lazy<bool> Started = new(() =>
    {
        // The program's start order (InitEntitlements): session first, then entitlements.
        Account.Initialize();
        Entitlements.Initialize();
        return true;
    });

    public LicensingTests()
    {
        _ = Started.Value;
        Assert.Equal(Server.Url, LicensingServer.Url);
        // Not the mock source, so nothing is unlocked for want of a server.
        Assert.False(Entitlements.IsMockSource);
    }

    [Fact]
    public async Task Login_IsRefused_WithTheServersReason_AndNobodyIsSignedIn()
    {
        var password = await Account.PasswordLoginAsync("reader@example.org", "not-a-password");
        var code = await Account.LoginAsync("reader@example.org", "123456");

        Assert.False(password.Ok);
        Assert.Equal("invalid_credentials", password.Error);
        Assert.Equal("邮箱或密码错误", password.Message);
        Assert.False(code.Ok);
        Assert.Equal("验证码错误或已过期", code.Message);
        Assert.False(Account.IsLoggedIn);
        Assert.Null(Account.AccessToken);
        Assert.Equal("free", Entitlements.Current.Plan);
    }

    [Fact]
    public async Task Entitlements_StayFree_AndGatedFeaturesAreRefused()
    {
        await Entitlements.RefreshAsync(force: true);
        Assert.Equal("free", Entitlements.Current.Plan);
        // Each paid key the program passes to the gate has its name (the refusal shows it, and the
        // full feature set is built from the names) and is refused. Login-free features still need
        // a login.
        foreach (var key in new[] { "ad_clean", "object_edit", "stamp", "ai_byok", "ai_credits",
                     "doc_export", "table_export", "scan_enhance", "seal_seam" })
        {
            Assert.True(FeatureKeys.Names.ContainsKey(key), key);
            Assert.False(Entitlements.Has(key), key);
        }
        Assert.True(Entitlements.Has(FeatureKeys.PageManager));

        // A session token the server never issued: the server rejects it and the program drops to Free.
        Entitlements.AccessTokenProvider = () => "token-nobody-issued";
        try
        {
            await Entitlements.RefreshAsync(force: true);
            Assert.Equal("free", Entitlements.Current.Plan);
            Assert.False(Entitlements.Has(FeatureKeys.Stamp));
        }
        finally { Entitlements.AccessTokenProvider = () => Account.AccessToken; }

        // Paid actions are refused the same way.
        var (redeem, outcome) = await Billing.RedeemAsync("ABCD-EFGH-IJKL-MNOP");
        Assert.False(redeem.Ok);
        Assert.Null(outcome);
        var (plans, options) = await Billing.GetPlansAsync();
        Assert.True(plans.Ok);
        Assert.Empty(options);
    }

    [Fact]
    public void EntitlementDocument_WithForeignSignature_IsRejected_AndProgramStaysFree()
    {
        var doc = new EntitlementDocument
        {
            Plan = "pro",
            Features = FeatureKeys.Names.Keys.ToDictionary(k => k, _ => true),
        };
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(doc, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var signed = new SignedEntitlements
        {
            Payload = Convert.ToBase64String(payload),
            Signature = Convert.ToBase64String(other.SignData(payload, HashAlgorithmName.SHA256)),
        };
        Assert.Equal("pro", JsonSerializer.Deserialize<EntitlementDocument>(payload,
            new JsonSerializerOptions(JsonSerializerDefaults.Web))!.Plan);

        Assert.Null(signed.Verify(LicensingServer.PublicKeyPem));

        // The same envelope planted as the entitlement cache is verified again on load and ignored.
        var cache = Path.Combine(AppPaths.DataDir, "entitlements.json");
        File.WriteAllText(cache, JsonSerializer.Serialize(signed, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        Entitlements.AccessTokenProvider = () => "token-nobody-issued";
        try
        {
            Entitlements.Initialize();
            Assert.Equal("free", Entitlements.Current.Plan);
            Assert.False(Entitlements.Has(FeatureKeys.AdClean));
        }
        finally
        {
            Entitlements.AccessTokenProvider = () => Account.AccessToken;
            File.Delete(cache);
            Entitlements.Initialize();
        }
    }

    [Fact]
    public async Task UpdateCheck_ReportsNoUpdate_AndRecordsTheCheck()
    {
        var before = DateTimeOffset.UtcNow;
        var result = await UpdateService.CheckAsync();

        Assert.True(result.Ok, result.Error);
        Assert.Null(result.Update);
        // The check is recorded only once the server has answered.
        Assert.True(SettingsManager.Instance.LastUpdateCheck >= before);
    }

    [Fact]
    public async Task UpdateDownload_KeepsOnlyAnInstallerOfTheSignedHash()
    {
        // The installer host named by a signed manifest: here a listener on this machine.
        byte[] installer = RandomNumberGenerator.GetBytes(70_000);
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        string url = $"http://127.0.0.1:{((System.Net.IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        using var host = new System.Net.HttpListener { Prefixes = { url } };
        host.Start();
        _ = Task.Run(async () =>
        {
            while (host.IsListening)
            {
                var ctx = await host.GetContextAsync();
                ctx.Response.ContentLength64 = installer.Length;
                await ctx.Response.OutputStream.WriteAsync(installer);
                ctx.Response.Close();
            }
        });
        var manifest = new UpdateManifest
        {
            Kind = UpdateManifest.KindValue, Version = "99.0.0", Url = url + "setup.exe", Size = installer.Length,
            Sha256 = Convert.ToHexString(SHA256.HashData(installer)).ToLowerInvariant(),
        };
        var forged = new UpdateManifest
        {
            Kind = manifest.Kind, Version = manifest.Version, Url = manifest.Url, Size = manifest.Size,
            Sha256 = new string('0', 64),
        };
        try
        {
            await Assert.ThrowsAsync<InvalidDataException>(() => UpdateService.DownloadAsync(forged, null, default));
            Assert.Empty(Directory.GetFiles(UpdateService.DownloadDir));

            string path = await UpdateService.DownloadAsync(manifest, null, default);
            Assert.Equal(installer, File.ReadAllBytes(path));
        }
        finally
        {
            foreach (var f in Directory.GetFiles(UpdateService.DownloadDir)) File.Delete(f);
        }
    }

    [Fact]
    public async Task UsagePing_IsSentOnceADay_AndNotWhenStatsAreOff()
    {
        // The ping goes out from installed copies only (an uninstaller beside the program).
        var uninstaller = Path.Combine(AppContext.BaseDirectory, "unins000.exe");
        bool made = !File.Exists(uninstaller);
        if (made) File.WriteAllBytes(uninstaller, []);
        var s = SettingsManager.Instance;
        try
        {
            s.AnonymousStats = true;
            s.LastStatsPingDay = "";
            int start = Server.Pings.Count;

            await UsageStats.PingIfDueAsync();
            await UsageStats.PingIfDueAsync();
            Assert.Equal(start + 1, Server.Pings.Count);
            var ping = Server.Pings[^1];
            Assert.Equal(s.InstallId, ping.GetProperty("id").GetString());
            Assert.False(ping.GetProperty("login").GetBoolean());
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), s.LastStatsPingDay);

            // The next day it is due again, unless the user turned stats off.
            s.LastStatsPingDay = "2000-01-01";
            s.AnonymousStats = false;
            await UsageStats.PingIfDueAsync();
            Assert.Equal(start + 1, Server.Pings.Count);
            s.AnonymousStats = true;
            await UsageStats.PingIfDueAsync();
            Assert.Equal(start + 2, Server.Pings.Count);
        }
        finally
        {
            if (made) File.Delete(uninstaller);
        }
    }

    [Fact]
    public void SaveGate_ForAFreeUser_SavesWithWatermarkOrLeavesTheFile()
    {
        // A free user is never given the clean save.
        Assert.False(Entitlements.Has(FeatureKeys.ObjectEdit));

        var path = Path.Combine(Path.GetTempPath(), "savegate-" + Guid.NewGuid().ToString("N") + ".pdf");
        using (var pdf = new PdfDocument())
        {
            pdf.AddPage();
            pdf.Save(path);
        }
        try
        {
            byte[] original = File.ReadAllBytes(path);
            SaveGate.Finish(path, SaveGate.Mode.Cancel);
            SaveGate.Finish(path, SaveGate.Mode.Proceed);
            Assert.Equal(original, File.ReadAllBytes(path));

            SaveGate.Finish(path, SaveGate.Mode.Watermark);
            Assert.Contains("/DeftFree", Encoding.Latin1.GetString(File.ReadAllBytes(path)));
        }
        finally { File.Delete(path); }
    }
}
