/*
 * Opens PDF documents through PDFium, using passwords remembered per file for the current run.
 * PdfPasswords is the shared, thread-safe store: a caller tests a password with CheckPassword and
 * stores it with Set, and later Open and SaveDecryptedCopy look it up by full path. A wrong or
 * missing password surfaces as PdfPasswordException.
 */
using System.Collections.Concurrent;
using System.IO;
using PdfAnnotator.Engine.Pdfium;

namespace PdfAnnotator.Engine;

/// <summary>PDF 引擎入口（PDFium）。打开时用 PdfPasswords 里为该文件存的密码。</summary>
public static class PdfEngine
{
    /// <summary>打开文档；有打开密码而没有存对密码时抛 <see cref="PdfPasswordException"/>。</summary>
    public static IPdfEngineDocument Open(string path) => PdfiumDocument.Open(path, PdfPasswords.Get(path));

    /// <summary>用这个密码（null 为不用密码）能否打开文档。文件坏了等其它错误照常抛出。</summary>
    public static bool CheckPassword(string path, string? password)
    {
        // The document is opened and disposed at once just to test the password; only the password
        // exception turns into false.
        try
        {
            using var doc = PdfiumDocument.Open(path, password);
            return true;
        }
        catch (PdfPasswordException)
        {
            return false;
        }
    }

    /// <summary>用存好的密码打开 source，去掉加密整份另存到 dest。</summary>
    internal static void SaveDecryptedCopy(string source, string dest)
    {
        using var doc = PdfiumDocument.Open(source, PdfPasswords.Get(source));
        // The copy is saved whole rather than incrementally and with security removed, so it opens
        // without a password.
        doc.SaveCopy(dest, PdfiumLibrary.FPDF_NO_INCREMENTAL | PdfiumLibrary.FPDF_REMOVE_SECURITY);
    }
}

/// <summary>文档有打开密码，而给的密码不对（或没给）。</summary>
public sealed class PdfPasswordException : Exception
{
    public PdfPasswordException(string path)
        : base(string.Format(Localization.Loc.T("「{0}」需要打开密码"), Path.GetFileName(path))) { }
}

/// <summary>本次运行中校验通过的打开密码，按完整路径存（不落盘）。</summary>
public static class PdfPasswords
{
    /// <summary>
    /// Keys are full paths compared without regard to case, so "a.pdf" and "A.PDF" in one folder
    /// share a single password.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> _byPath = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Normalising to the full path makes relative and absolute spellings of one file reach the
    /// same entry.
    /// </summary>
    private static string Key(string path) => Path.GetFullPath(path);

    public static string? Get(string path) => _byPath.TryGetValue(Key(path), out var p) ? p : null;

    /// <summary>
    /// Set replaces any earlier password for the same file.
    /// </summary>
    public static void Set(string path, string password) => _byPath[Key(path)] = password;

    public static void Forget(string path) => _byPath.TryRemove(Key(path), out _);
}
