/*
 * Stores one model call's request and reply as a record and derives display text from it: a
 * one-line question preview, a localized status label, and the full sent and returned texts.
 * Status decides how the reply is rendered, and any value other than stopped or error is shown as
 * complete.
 */
using System;
using System.Text;
using PdfAnnotator.Localization;

namespace PdfAnnotator.Learning;

/// <summary>一次大模型调用的完整留痕：每个环节都发多次（每段一次），本类把 AI 做的每一次调用原样保存下来。</summary>
public class LlmExchange
{
    public long Id { get; set; }
    public string BookHash { get; set; }                       // 全局调用（如 AI 对话）为空
    public string Model { get; set; } = "";
    public string SystemPrompt { get; set; } = "";             // 写进请求的 system 消息
    public string UserContent { get; set; } = "";              // 写进请求的 user 消息（含装配出来的上下文）
    public bool HasImage { get; set; }
    public string Response { get; set; } = "";                 // 返回；停止/出错时带已收到的内容
    public string Status { get; set; } = "ok";                 // ok / stopped / error
    public string Error { get; set; }
    public DateTime CreatedAt { get; set; }

    /// <summary>历史列表里展示的时间。</summary>
    public string TimeText => CreatedAt.ToString("MM-dd HH:mm:ss");

    /// <summary>历史列表里展示的提问摘要。</summary>
    public string Preview
    {
        get
        {
            // Newlines become spaces so the preview stays on one line, and a null UserContent is
            // treated as empty.
            var s = (UserContent ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            if (s.Length == 0) s = HasImage ? Loc.T("[图片]") : Loc.T("(空)");
            // Example: a 50-character question yields its first 40 characters plus an ellipsis,
            // while 40 or fewer pass through unchanged.
            return s.Length > 40 ? s.Substring(0, 40) + "…" : s;
        }
    }

    /// <summary>状态的展示文案。</summary>
    public string StatusLabel => Status switch
    {
        "stopped" => Loc.T("已停止"),
        "error" => Loc.T("出错"),
        _ => Loc.T("完成"),
    };

    /// <summary>发送的全文（system + user）。</summary>
    public string SentText
    {
        get
        {
            var sb = new StringBuilder();
            sb.Append(Loc.T("【模型】")).Append(Model).Append('\n');
            if (HasImage) sb.Append(Loc.T("【附带图片】是\n"));
            // Empty prompts are shown as a localized placeholder instead of being left blank.
            sb.Append('\n').Append(Loc.T("【系统提示词 system】\n")).Append(string.IsNullOrEmpty(SystemPrompt) ? Loc.T("(无)") : SystemPrompt).Append('\n');
            sb.Append('\n').Append(Loc.T("【用户内容 user】\n")).Append(string.IsNullOrEmpty(UserContent) ? Loc.T("(无)") : UserContent);
            return sb.ToString();
        }
    }

    /// <summary>返回的全文。</summary>
    public string ReturnedText
    {
        get
        {
            // On error any partially received reply is kept above the error message, separated by
            // a blank line.
            if (Status == "error")
                return (string.IsNullOrEmpty(Response) ? "" : Response + "\n\n") + Loc.T("【错误】") + Error;
            if (Status == "stopped")
                return (string.IsNullOrEmpty(Response) ? Loc.T("(无)") : Response) + Loc.T("\n\n[已停止]");
            return string.IsNullOrEmpty(Response) ? Loc.T("(无返回)") : Response;
        }
    }
}
