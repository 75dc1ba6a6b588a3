/*
 * Builds question text from selected text, captured regions, pasted images and file attachments,
 * sends it to a chat model, and streams the answer back to the caller. It also stores each
 * answered turn and its attachments in the learning database. AskInlineAsync drives the flow: it
 * picks a vision or tutor client, chooses the system prompt, turns every AskTurn into a user
 * message with BuildAskTurnText, and pushes the growing answer through throttled onDelta calls.
 * Its finally block records usage and token estimates when present, saves a successful answer
 * through PersistAnswer and ToAttachments, and then calls onDone. Follow-up turns are saved with
 * the first turn's SavedId as their parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using PdfAnnotator.Localization;

namespace PdfAnnotator.Learning
{
    public partial class LearningPanel
    {
        /// <summary>「划文字 / 框选区域 → 问 AI」所用的系统提示词（可在提示词设置中单独调整）。</summary>
        private static string SelectionAskSystemPrompt => LearningPrompts.WithRenderNote(LearningPrompts.Get("selectionask"));

        /// <summary>框选区域（附带视觉模型）时使用的系统提示词——专门面向那一小块图像区域。</summary>
        private static string RegionAskSystemPrompt => LearningPrompts.WithRenderNote(LearningPrompts.Get("regionask"));

        /// <summary>问题里可引用的页数（附件中的页码标记与来源页去重）。
        /// 不够 2 页就不要求标注引用页。</summary>
        private static int CitablePageCount(IEnumerable<AskTurn> turns)
        {
            // Counts distinct 1-based page numbers. File contents carry 【P n】 markers that are
            // already 1-based, while SourcePages hold 0-based indexes, so those get +1 before
            // going into the same set. For example, a file marked 【P3】 plus SourcePages {2} count
            // as one page.
            var pages = new HashSet<int>();
            foreach (var t in turns)
            {
                foreach (var f in t.Files)
                    foreach (Match m in PageMarkerRx.Matches(f.Content))
                        pages.Add(int.Parse(m.Groups[1].Value));
                foreach (var p in t.SourcePages) pages.Add(p + 1);
            }
            return pages.Count;
        }

        /// <summary>给「问 AI」留底的标签：多项拼到一起时分不清是哪一条，统一叫「多项附件」。</summary>
        private static string AskTurnLabel(AskTurn turn)
        {
            // Counts how many kinds of attachment the turn carries. With more than one kind, a
            // single attachment name would mislead, so the generic mixed label is used. Otherwise
            // the label comes from the first image's label, then the first file's name, then a
            // text label. A bare question gets the plain ask label.
            int kinds = (turn.Texts.Count > 0 ? 1 : 0) + (turn.Files.Count > 0 ? 1 : 0) + (turn.Images.Count > 0 ? 1 : 0);
            if (kinds > 1) return Loc.T("多项附件");
            if (turn.Images.Count > 0) return turn.Images[0].Label;
            if (turn.Files.Count > 0) return Loc.T("附件 ") + turn.Files[0].Name;
            if (turn.Texts.Count > 0) return Loc.T("选中文字");
            return Loc.T("提问");
        }

        /// <summary>
        /// Converts a turn's texts, files and images into attachment records for the saved-card
        /// history, in that order. File records keep the Truncated flag, and image records take the
        /// image label as their name.
        /// </summary>
        private static List<SavedCardAttachment> ToAttachments(AskTurn turn)
        {
            var list = new List<SavedCardAttachment>();
            foreach (var t in turn.Texts) list.Add(new SavedCardAttachment { Kind = "text", Content = t });
            foreach (var f in turn.Files) list.Add(new SavedCardAttachment
                { Kind = "file", Name = f.Name, Content = f.Content, Truncated = f.Truncated });
            foreach (var im in turn.Images)
            {
                // 转成 JPEG 再落库，免得原图让数据库膨胀；转不了就存原图
                byte[]? jpeg = null;
                // Quality 90 is passed to the encoder. A thrown exception leaves jpeg null, which
                // makes the record keep the unconverted bytes.
                try { jpeg = ImageCodec.ToJpeg(im.Data, 90); }
                catch (Exception ex) { Logger.Log("[问 AI] 图片转 JPEG 失败，改存原图: " + ex.Message); }
                list.Add(new SavedCardAttachment { Kind = "image", Name = im.Label, Data = jpeg ?? im.Data });
            }
            return list;
        }

        /// <summary>带附件的发送内容：真正拼给模型的全文。</summary>
        private static string BuildAskTurnText(AskTurn turn, bool withImages)
        {
            // Images count only when the caller says the model can see them. When withImages is
            // false, the image note and the image kind are left out entirely.
            bool hasImages = withImages && turn.Images.Count > 0;
            var question = turn.Question.Trim();
            int kinds = (turn.Texts.Count > 0 ? 1 : 0) + (turn.Files.Count > 0 ? 1 : 0) + (hasImages ? 1 : 0);
            // An empty question gets a default prompt chosen by what is attached. Mixed kinds come
            // first, then images, then files; anything else, including a turn with nothing
            // attached, gets the text prompt.
            if (question.Length == 0)
                question = kinds > 1 ? Loc.T("请结合以上内容进行解释。")
                         : hasImages ? Loc.T("请解释图中的内容。")
                         : turn.Files.Count > 0 ? Loc.T("请概括附件的主要内容。")
                         : Loc.T("请解释这段文字。");
            // With nothing attached, the message is just the question, with no source line and no
            // question header.
            if (kinds == 0) return question;
            var sb = new StringBuilder();
            if (turn.Source.Length > 0) sb.Append(Loc.T("【来源】")).Append(turn.Source);
            if (hasImages)
            {
                var note = Loc.F("，附图 {0} 张（附图为框选区域截图或用户粘贴的图片）", turn.Images.Count);
                // The image note starts with a comma so it can follow the source text. When there
                // is no source, the leading comma and spaces are trimmed so the message does not
                // open with punctuation.
                sb.Append(sb.Length > 0 ? note : note.TrimStart('，', ',', ' '));
            }
            for (int i = 0; i < turn.Texts.Count; i++)
            {
                // Several selections are numbered from 1, so two texts get headers 1 and 2. A
                // single selection gets the unnumbered header.
                sb.Append(turn.Texts.Count > 1 ? Loc.F("\n\n【选中的文字 {0}】\n", i + 1) : Loc.T("\n\n【选中的文字】\n"));
                sb.Append(turn.Texts[i]);
            }
            foreach (var f in turn.Files)
            {
                sb.Append(Loc.F("\n\n【附件：{0}】\n", f.Name)).Append(f.Content);
                if (f.Truncated) sb.Append(Loc.T("\n（附件内容过长，只截取了前面一部分）"));
            }
            // The question always comes last, after every attachment, under its own header.
            sb.Append(Loc.T("\n\n【我的问题】\n")).Append(question);
            return sb.ToString();
        }

        /// <summary>流出当前这轮回答的文字（让调用方在自己的面板上渲染）。</summary>
        public async Task AskInlineAsync(IReadOnlyList<AskTurn> turns, Action<string> onDelta,
            Action<string?, bool> onDone, Action<string> onNotice, CancellationToken token)
        {
            // error and fatal are handed to onDone. fatal is set for missing configuration, for an
            // image-only turn without a vision model, and for FatalApiException; other exceptions
            // leave it false.
            string? error = null;
            bool fatal = false;
            LlmClient? client = null;
            var sb = new StringBuilder();
            bool ok = false;
            // Only the last turn is answered and saved; earlier turns only supply context.
            var cur = turns.Count > 0 ? turns[^1] : null;               // 真正要落存的那一轮
            bool imageReady = false;
            var systemPrompt = SelectionAskSystemPrompt;
            try
            {
                try
                {
                    // These early returns still run the finally block, so onDone receives the
                    // message, and nothing is saved because ok stays false.
                    if (cur == null) { error = Loc.T("请输入问题。"); return; }
                    if (!EnsureConfigured()) { error = NotConfiguredMessage; fatal = true; return; }

                    // 任一轮带了图片就用视觉客户端（整段对话得有支持看图的模型来读）
                    if (turns.Any(t => t.Images.Count > 0))
                    {
                        // One image anywhere in the conversation sends the whole exchange to the
                        // vision client, because earlier turns' images are resent with those
                        // turns.
                        client = LlmClient.FromSettingsVision(Settings);
                        imageReady = client != null;
                        // Without a vision client, an image-only current turn is refused. If the
                        // turn also has text, files or a question, the user gets a notice and the
                        // turn is sent without images. Images in earlier turns are dropped without
                        // a notice in this case.
                        if (!imageReady && cur.Images.Count > 0)
                        {
                            if (cur.Texts.Count == 0 && cur.Files.Count == 0 && string.IsNullOrWhiteSpace(cur.Question))
                            {
                                error = Loc.T("当前模型不支持看图。请在 AI 设置中启用看图模型，或改用文字提问。");
                                fatal = true;
                                return;
                            }
                            onNotice(Loc.T("当前模型不支持看图，本次仅发送文字。"));
                        }
                    }
                    // Falls back to the tutor client when no turn has images or no vision client
                    // could be created.
                    client ??= LlmClient.ForFeature(Settings, "tutor");
                    if (client == null) { error = NotConfiguredMessage; fatal = true; return; }
                    if (imageReady) systemPrompt = RegionAskSystemPrompt;
                    // 有 2 页以上可引用时，要求模型标注引用页
                    if (!cur.Standalone && CurrentBookProvider?.Invoke() != null && CitablePageCount(turns) >= 2)
                        systemPrompt = LearningPrompts.WithCitationNote(systemPrompt);

                    // Each earlier turn becomes a user message followed by its stored answer
                    // (empty if none). The current turn ends the list as a lone user message.
                    var messages = new List<LlmClient.ChatTurn>();
                    foreach (var t in turns)
                    {
                        // Image bytes go along only when the vision client is in use; otherwise
                        // the image list is null.
                        var images = imageReady && t.Images.Count > 0 ? t.Images.Select(i => i.Data).ToList() : null;
                        messages.Add(new LlmClient.ChatTurn("user", BuildAskTurnText(t, imageReady), images));
                        if (!ReferenceEquals(t, cur))
                            messages.Add(new LlmClient.ChatTurn("assistant", t.Answer ?? string.Empty));
                    }
                    // Input tokens are estimated from the exact prompt and messages being sent.
                    // The finally block estimates output tokens only when this line was reached.
                    cur.EstInputTokens = TokenEstimator.EstimateMessages(systemPrompt, messages);

                    // lastTick starts at 0, so the first delta is pushed at once. After that,
                    // onDelta gets the whole accumulated text at most about every 60 ms. For
                    // example, after a push at time T, a delta at T+30 ms is only buffered and one
                    // at T+70 ms is pushed.
                    int lastTick = 0;
                    await foreach (var delta in client.StreamConversationAsync(systemPrompt, messages, token))
                    {
                        sb.Append(delta);
                        int now = Environment.TickCount;
                        if (now - lastTick >= 60)
                        {
                            lastTick = now;
                            onDelta(sb.ToString());
                        }
                    }
                    // A final push delivers any text buffered since the last throttled call.
                    onDelta(sb.ToString());
                    // Reaching here marks success. A cancellation lands in the empty catch with ok
                    // false and no error, so onDone gets (null, false) and nothing is saved.
                    ok = true;
                }
                catch (OperationCanceledException) { }
                catch (LlmClient.FatalApiException ex) { error = ex.Message; fatal = true; }
                catch (Exception ex) { error = ex.Message; }
            }
            finally
            {
                // 把这一问的用量挂到本轮上
                if (cur != null && client?.LastUsage is { } u)
                {
                    // Usage is recorded even when the stream failed or was cancelled, as long as
                    // the client reported some.
                    cur.UsageInput = u.Input;
                    cur.UsageOutput = u.Output;
                }
                client?.Dispose();
                // Output tokens are estimated from whatever text arrived, which may be partial.
                if (cur?.EstInputTokens != null)
                    cur.EstOutputTokens = TokenEstimator.EstimateText(sb.ToString());

                // Saving needs a completed stream, no error, and a non-empty answer.
                if (ok && error == null && cur != null && sb.Length > 0)
                {
                    // The first turn is saved as a root card labelled by AskTurnLabel. Later turns
                    // get the follow-up label, are parented to the first turn's SavedId, and are
                    // anchored to the first turn's page. A later turn stores the full built text
                    // only if it carries attachments; otherwise it stores just the trimmed
                    // question.
                    bool first = ReferenceEquals(cur, turns[0]);
                    cur.SavedId = PersistAnswer(first ? AskTurnLabel(cur) : Loc.T("追问"),
                        systemPrompt, first || cur.Texts.Count > 0 || cur.Files.Count > 0 || cur.Images.Count > 0
                            ? BuildAskTurnText(cur, imageReady) : cur.Question.Trim(),
                        sb.ToString(), first ? null : turns[0].SavedId, cur.Question, cur.Source, cur.Standalone,
                        turns[0].AnchorPage);

                    // 把附图 / 附件一并存进历史记录
                    if (cur.SavedId is { } savedId && Db is { } db)
                    {
                        var saved = cur;
                        try
                        {
                            // The attachment insert runs on a worker thread. Its failures are
                            // logged and do not change what onDone receives.
                            await Task.Run(() => db.AddSavedCardAttachments(savedId, ToAttachments(saved)));
                        }
                        catch (Exception ex) { Logger.Log("[问 AI] 附件存历史失败: " + ex.Message); }
                    }
                }

                // Called last, after any save, with error null on success or cancellation.
                onDone(error, fatal);
            }
        }

        /// <summary>
        /// Returns the new card id, or null when there is no database or when saving the book or
        /// the card throws. Standalone questions are stored with no book hash and page 0; otherwise
        /// the book record is saved first.
        /// </summary>
        private long? PersistAnswer(string sourceLabel, string systemPrompt, string userContent, string body,
            long? parentId, string? question = null, string? source = null, bool standalone = false,
            int? page = null)
        {
            if (Db == null) return null;
            long? id = null;
            try
            {
                // 记下书名，「全部对话」里按书显示
                if (!standalone && CurrentBookProvider?.Invoke() is { } book)
                    Db.SaveBook(book.FileHash, book.Title, book.FilePath, book.PageCount);
                // The page comes from the explicit page if given, then the current page, then 0.
                id = Db.AddSavedCard(new SavedCard
                {
                    BookHash = standalone ? null : CurrentBookProvider?.Invoke()?.FileHash,
                    SourceLabel = sourceLabel,
                    Page = standalone ? 0 : page ?? CurrentPageProvider?.Invoke() ?? 0,
                    SystemPrompt = systemPrompt,
                    UserContent = userContent,
                    Body = body,
                    ParentId = parentId,
                    Question = question,
                    Source = source
                });
            }
            catch { }
            // The notebook list is re-read from the database only while the notebook is visible.
            if (NotebookView.IsVisible) ReloadHistory();
            return id;
        }
    }
}
