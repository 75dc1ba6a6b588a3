/*
 * Unlocks Pro offline by comparing a salted SHA-256 of the normalized code with a built-in hash.
 * IsActive reads the saved file once through Load and caches the answer in _active; TryActivate
 * writes the normalized code and sets the cache, so later reads skip the disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PdfAnnotator.Licensing;

/// <summary>
/// 本机授权（没有网的电脑也能开 Pro 功能用）。
///
/// ⚠️ <b>这不是安全机制</b>：公式和盐都编在程序里，拿到 App 源码的人什么都能算出来。
/// 它只是堵住"没付款"这条最常见的路。
///
/// 激活成功后写一个文件（<see cref="FileName"/>，存的是规范化后的授权码），下次启动直接读。
/// </summary>
public static class LocalLicense
{
    /// <summary>完整授权码的哈希。</summary>
    private const string Hash = "6c6944ba9a9cff9ec11d6ce19e87d3af9b47d9c611e0ea606391dcdc67d671ea";

    /// <summary>盐（写在代码里，仅够防君子）。</summary>
    private const string Salt = "<LICENSE_SALT>";

    internal const string FileName = "device.dat";

    private static string FilePath => Path.Combine(AppPaths.DataDir, FileName);

    /// <summary>启动后读一次磁盘，之后复用结果。</summary>
    private static bool? _active;

    /// <summary>有没有授权 Pro（首次读取后缓存，激活成功时更新）。</summary>
    public static bool IsActive => _active ??= Load();

    /// <summary>校验并保存。返回是否成功（码不对什么都不做）。</summary>
    public static bool TryActivate(string input)
    {
        if (!Matches(input)) return false;
        // If the write throws, the exception leaves this method before _active is set, so the
        // cached state is unchanged.
        File.WriteAllText(FilePath, Normalize(input));
        _active = true;
        Logger.Log("[授权] 本机授权已更新");
        return true;
    }

    private static bool Load()
    {
        try
        {
            return File.Exists(FilePath) && Matches(File.ReadAllText(FilePath));
        }
        catch { return false; }
    }

    private static bool Matches(string input)
    {
        var s = Normalize(input);
        // Length is checked after normalizing, so a code typed in dashed groups counts only its 25
        // letters and digits.
        if (s.Length != 25) return false;
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(Salt + s));
        return CryptographicOperations.FixedTimeEquals(bytes, Convert.FromHexString(Hash));
    }

    /// <summary>大写、去掉空格和横线；易混字符回成 0/1。</summary>
    private static string Normalize(string input)
    {
        // Upper-casing runs first so that lowercase o, i and l are mapped too: "ab-c o" becomes
        // "ABC0".
        return new string(input.ToUpperInvariant()
            .Where(c => !char.IsWhiteSpace(c) && c != '-')
            .Select(c => c switch { 'O' => '0', 'I' or 'L' => '1', _ => c })
            .ToArray());
    }
}
