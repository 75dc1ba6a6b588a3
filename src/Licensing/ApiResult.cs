/*
 * Carries the outcome of a licensing operation as a success flag plus optional message or error
 * text; Success has both texts null.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PdfAnnotator.Licensing;

/// <summary>许可接口操作的结果：成功时 <see cref="Message"/> 可带一句结果说明（如到期时间），失败时 <see cref="Error"/> 是可直接展示的原因</summary>
public readonly record struct ApiResult(bool Ok, string? Message = null, string? Error = null)
{
    public static ApiResult Success => new(true);
}
