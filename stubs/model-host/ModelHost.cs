// Stand-in for the model download hosts (the catalog's mirrors): a small static file server on
// 127.0.0.1 that serves the files of one folder, honours "Range: bytes=N-" with 206 answers, and
// can drop the connection after a number of body bytes to act out a cut download.
using System.Net;
using System.Net.Sockets;

namespace PdfAnnotator.Stubs;

public sealed class ModelHost : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _root;
    private readonly Task _loop;

    /// <summary>The next this many answers stop after DropAfterBytes body bytes and abort the connection.</summary>
    public int DropNext { get; set; }
    public long DropAfterBytes { get; set; }

    /// <summary>Each request as "path" or "path bytes=N-".</summary>
    public List<string> Requests { get; } = new();

    public string BaseUrl { get; }

    public ModelHost(string root)
    {
        _root = root;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _loop = Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(() => Serve(ctx));
        }
    }

    private void Serve(HttpListenerContext ctx)
    {
        var res = ctx.Response;
        try
        {
            var rel = Uri.UnescapeDataString(ctx.Request.Url!.AbsolutePath.TrimStart('/'));
            var range = ctx.Request.Headers["Range"];
            lock (Requests) Requests.Add(range == null ? rel : rel + " " + range);
            var path = Path.GetFullPath(Path.Combine(_root, rel));
            if (!path.StartsWith(Path.GetFullPath(_root)) || !File.Exists(path))
            {
                res.StatusCode = 404;
                res.Close();
                return;
            }
            var bytes = File.ReadAllBytes(path);
            long from = 0;
            if (range != null && range.StartsWith("bytes=") && range.EndsWith("-")
                && long.TryParse(range[6..^1], out var start) && start < bytes.Length)
            {
                from = start;
                res.StatusCode = 206;
                res.Headers["Content-Range"] = $"bytes {from}-{bytes.Length - 1}/{bytes.Length}";
            }
            res.ContentLength64 = bytes.Length - from;
            bool drop;
            lock (Requests)
            {
                drop = DropNext > 0;
                if (drop) DropNext--;
            }
            if (drop)
            {
                res.OutputStream.Write(bytes, (int)from, (int)Math.Min(DropAfterBytes, bytes.Length - from));
                res.OutputStream.Flush();
                // Let the client take in what was sent before the connection drops.
                Thread.Sleep(300);
                res.Abort();
                return;
            }
            res.OutputStream.Write(bytes, (int)from, (int)(bytes.Length - from));
            res.Close();
        }
        catch
        {
            try { res.Abort(); } catch { }
        }
    }

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
        try { _loop.Wait(2000); } catch { }
    }
}
