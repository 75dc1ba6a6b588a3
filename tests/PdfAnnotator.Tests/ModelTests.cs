/*
 * Tests ModelDownloader against a local host that serves one 300,000-byte random file from a
 * temporary folder. Each test builds a single-file component whose expected SHA-256 is either the
 * payload's real hash or a wrong one. It then checks the installed file, any leftover .part file,
 * the install flag and the requests the host recorded. Telling the host to cut a response partway
 * drives the resume path.
 */
using System.Security.Cryptography;
using PdfAnnotator;
using PdfAnnotator.Models;
using PdfAnnotator.Stubs;

namespace PdfAnnotator.Tests;

/// <summary>Local model downloads through ModelDownloader against the model-host stand-in.</summary>
public class ModelTests : IDisposable
{
    private readonly string _served = Directory.CreateTempSubdirectory("orchid-models-").FullName;
    private readonly ModelHost _host;
    /// <summary>
    /// Random bytes give the payload a hash that belongs to this run alone.
    /// </summary>
    private readonly byte[] _payload = RandomNumberGenerator.GetBytes(300_000);

    public ModelTests()
    {
        File.WriteAllBytes(Path.Combine(_served, "model.onnx"), _payload);
        // The file is written before the host starts, so it is there for the first request.
        _host = new ModelHost(_served);
    }

    public void Dispose()
    {
        _host.Dispose();
        Directory.Delete(_served, true);
    }

    /// <summary>
    /// Fresh Guid-based strings give every call a component identity that no other test shares. Its
    /// one file lists the host's URL as its only source and the payload's size as its expected
    /// length.
    /// </summary>
    private ModelComponent Component(string sha256) => new(
        "test-" + Guid.NewGuid().ToString("N"), () => "test", () => "test", "test-" + Guid.NewGuid().ToString("N"),
        [new ModelFile("model.onnx", _payload.Length, sha256, [_host.BaseUrl + "/model.onnx"])]);

    [Fact]
    public async Task Download_resumes_after_a_cut_and_installs_the_verified_file()
    {
        var component = Component(Convert.ToHexString(SHA256.HashData(_payload)));
        // Cuts the next response after 100,000 of its 300,000 bytes, so the first attempt leaves a
        // partial file.
        _host.DropNext = 1;
        _host.DropAfterBytes = 100_000;
        ModelComponent? changed = null;
        // Changed is a static event. The handler records only this test's component and is removed
        // in finally so it does not outlive the test.
        Action<ModelComponent> onChanged = c => { if (c == component) changed = c; };
        ModelCatalog.Changed += onChanged;
        var reports = new List<ModelDownloadProgress>();
        try
        {
            // SyncProgress reports on the calling thread, so every report is already in the list
            // when DownloadAsync returns, unlike Progress<T>, which posts its callbacks.
            await ModelDownloader.DownloadAsync(component, new SyncProgress(r => { lock (reports) reports.Add(r); }), CancellationToken.None);
        }
        finally { ModelCatalog.Changed -= onChanged; }

        var target = Path.Combine(component.DownloadDirectory, "model.onnx");
        Assert.Equal(_payload, File.ReadAllBytes(target));
        Assert.False(File.Exists(target + ".part"));
        Assert.True(component.IsInstalled);
        Assert.Same(component, changed);
        // The second request asks only for the bytes after the cut.
        Assert.Equal(2, _host.Requests.Count);
        // The resumed request asks for an open-ended range from a nonzero offset, the bytes kept
        // before the cut.
        Assert.Matches(@"^model\.onnx bytes=[1-9]\d*-$", _host.Requests[1]);
        // Progress is on one scale for the whole component and ends at its total.
        lock (reports)
        {
            Assert.Contains(new ModelDownloadProgress(_payload.Length, _payload.Length), reports);
            Assert.All(reports, r => Assert.True(r.Total == _payload.Length && r.Done <= r.Total));
        }

        // A complete file of the right size is not fetched again.
        await ModelDownloader.DownloadAsync(component, null, CancellationToken.None);
        // The count is still two: a complete file of the expected size counts as done, and no
        // request is made.
        Assert.Equal(2, _host.Requests.Count);
    }

    [Fact]
    public async Task Download_with_a_wrong_checksum_is_refused()
    {
        // A 64-digit hex string that is not the payload's hash makes verification fail after the
        // whole file has arrived.
        var component = Component(new string('0', 64));

        await Assert.ThrowsAsync<InvalidDataException>(
            () => ModelDownloader.DownloadAsync(component, null, CancellationToken.None));

        var target = Path.Combine(component.DownloadDirectory, "model.onnx");
        Assert.False(File.Exists(target));
        Assert.False(File.Exists(target + ".part"));
        Assert.False(component.IsInstalled);
        // A file that arrives whole but wrong is not fetched again from the same address.
        Assert.Single(_host.Requests);
    }

    /// <summary>
    /// Calls the given delegate at once on whatever thread reports, with no synchronisation context
    /// involved.
    /// </summary>
    private sealed class SyncProgress(Action<ModelDownloadProgress> report) : IProgress<ModelDownloadProgress>
    {
        public void Report(ModelDownloadProgress value) => report(value);
    }
}
