using System.IO;
using System.Text;

namespace PdfAnnotator;

/// <summary>
/// 几个 OrchidNote 窗口（进程）共用的小文件（settings.json、llm-api.json）：
/// 读写时文件可能正被另一个实例占着，稍等重试几次；一直占着就抛出 IOException，由调用方决定怎么办。
/// </summary>
public static class SharedFile
{
    private const int Attempts = 10;
    private const int RetryDelayMs = 50;

    public static string ReadAllText(string path) => Retry(() =>
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    });

    public static void WriteAllText(string path, string contents) => Retry(() =>
    {
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        using var writer = new StreamWriter(stream, new UTF8Encoding(false));
        writer.Write(contents);
        return true;
    });

    private static T Retry<T>(Func<T> action)
    {
        for (int attempt = 1; ; attempt++)
        {
            try { return action(); }
            // FileNotFound / DirectoryNotFound are not "held by another instance": they go straight up.
            catch (IOException ex) when (attempt < Attempts && ex is not FileNotFoundException && ex is not DirectoryNotFoundException)
            {
                Thread.Sleep(RetryDelayMs);
            }
        }
    }
}
