/*
 * Reports the process's package identity by asking kernel32 for the current package family name
 * and application user model id. Each value is looked up once, on first use, and is null when the
 * process has no package, when a call fails, or when kernel32 lacks the function.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace PdfAnnotator;

/// <summary>
/// 封装身份（Store / MSIX）：本进程是否以封装应用运行、包系列名与 AppUserModelId。
/// 安装版与便携版没有封装身份：IsPackaged 为 false，另两项为 null。
/// </summary>
public static class AppPackage
{
    /// <summary>APPMODEL_ERROR_NO_PACKAGE：进程没有封装身份。</summary>
    private const int NoPackage = 15700;

    private static readonly Lazy<string?> _familyName = new(() => Read(GetCurrentPackageFamilyName));
    private static readonly Lazy<string?> _appUserModelId = new(() => Read(GetCurrentApplicationUserModelId));

    public static bool IsPackaged => FamilyName != null;

    /// <summary>包系列名（Name_PublisherId）。</summary>
    public static string? FamilyName => _familyName.Value;

    /// <summary>形如 <c>FamilyName!App</c>。</summary>
    public static string? AppUserModelId => _appUserModelId.Value;

    private delegate int Query(ref int length, StringBuilder? buffer);

    private static string? Read(Query query)
    {
        try
        {
            // The first call only reports the length; an unpackaged process gets NoPackage.
            int length = 0;
            // A zero length also counts as no identity. Otherwise the reported length sizes the
            // buffer for the second call.
            if (query(ref length, null) == NoPackage || length == 0) return null;
            var buffer = new StringBuilder(length);
            // Any non-zero result from the second call gives null rather than a partial string.
            return query(ref length, buffer) == 0 ? buffer.ToString() : null;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFamilyName(ref int packageFamilyNameLength, StringBuilder? packageFamilyName);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentApplicationUserModelId(ref int applicationUserModelIdLength, StringBuilder? applicationUserModelId);
}
