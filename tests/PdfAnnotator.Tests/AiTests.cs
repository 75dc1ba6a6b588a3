using System.Text.Json;
using PdfAnnotator.Learning;
using PdfAnnotator.Licensing;
using Stubs.Llm;

namespace PdfAnnotator.Tests;

/// <summary>AI and learning: saved conversations in learning.db, the provider list, (against the LLM stand-in) the
/// connection test, streamed answers and mind maps; answer tables; a printed contents page.</summary>
public class AiTests : IDisposable
{
    private readonly LlmStandIn _llm = new("sk-good");

    public void Dispose() => _llm.Dispose();

    [Fact]
    public void Saved_conversation_with_a_follow_up_is_read_back_and_its_delete_can_be_undone()
    {
        using var db = new LearningDatabase();
        string book = "book-" + Guid.NewGuid().ToString("N");
        long root = db.AddSavedCard(new SavedCard
        {
            BookHash = book, Page = 3, SourceLabel = "P4", Question = "什么是熵？",
            SystemPrompt = "sys", UserContent = "【我的问题】什么是熵？", Body = "熵是**无序度**的量度。",
        });
        long reply = db.AddSavedCard(new SavedCard
        {
            BookHash = book, ParentId = root, Question = "举个例子", Body = "冰融化时熵增加。",
        });
        db.SetSavedCardTitle(root, "熵");

        var threads = db.GetSavedCards(book);
        var card = Assert.Single(threads);          // follow-ups are not listed as conversations
        Assert.Equal(root, card.Id);
        Assert.Equal("熵", card.Title);
        Assert.Equal(3, card.Page);
        Assert.Equal("熵是**无序度**的量度。", card.Body);
        Assert.Equal(reply, Assert.Single(db.GetSavedCardReplies(root)).Id);

        // Deleting the first turn promotes the follow-up; undo brings the thread back as it was.
        var (backup, removed, shift) = db.DeleteTurnUndoable(root);
        Assert.Equal(root, removed);
        Assert.Equal(reply, shift);
        Assert.Equal(reply, Assert.Single(db.GetSavedCards(book)).Id);
        db.RestoreSavedCard(backup);
        Assert.Equal(root, Assert.Single(db.GetSavedCards(book)).Id);
        Assert.Equal(reply, Assert.Single(db.GetSavedCardReplies(root)).Id);
    }

    [Fact]
    public void Built_in_provider_list_ships_with_the_program_for_the_quick_setup()
    {
        // The LLM settings window builds its provider cards from this list when it opens.
        var catalog = LlmProviderCatalogService.Current;
        Assert.True(catalog.IsValid);
        Assert.Contains(catalog.Providers, p => p.Region == "cn");
        Assert.Contains(catalog.Providers, p => p.Region == "global");
        var local = Assert.Single(catalog.Providers, p => p.Region == "local");
        Assert.True(local.NoKey);
        Assert.All(catalog.Providers, p => Assert.False(string.IsNullOrEmpty(p.ChatModel.Id)));
    }

    [Fact]
    public async Task Connection_test_succeeds_with_the_right_key_and_names_the_key_when_it_is_wrong()
    {
        var ok = await LlmConnectionTester.TestTextAsync(_llm.BaseUrl, "sk-good", "stand-in-chat", disableThinking: true);
        Assert.True(ok.Ok, ok.Message);

        var bad = await LlmConnectionTester.TestTextAsync(_llm.BaseUrl, "sk-wrong", "stand-in-chat", disableThinking: true);
        Assert.False(bad.Ok);
        Assert.Equal(LlmConnectionTester.Friendly(new LlmClient.FatalApiException("x", 401)), bad.Message);
        Assert.Contains("API Key", bad.Message);

        var models = await LlmConnectionTester.ListModelsAsync(_llm.BaseUrl + "/chat/completions", "sk-good");
        Assert.Equal(new[] { "stand-in-chat", "stand-in-vision" }, models);
    }

    [Fact]
    public async Task Streamed_answer_is_assembled_from_its_chunks_with_usage_and_one_logged_exchange()
    {
        var logged = new List<LlmExchange>();
        LlmClient.OnExchange = logged.Add;
        try
        {
            using var client = new LlmClient(_llm.BaseUrl, "sk-good", "stand-in-chat");
            var turns = new List<LlmClient.ChatTurn>
            {
                new("user", "first question"),
                new("assistant", "first answer"),
                new("user", "what is entropy exactly"),
            };
            var chunks = new List<string>();
            await foreach (var d in client.StreamConversationAsync("sys", turns, CancellationToken.None))
                chunks.Add(d);

            Assert.True(chunks.Count > 1);                 // it really came in pieces
            Assert.Equal("4 words: what is entropy exactly", string.Concat(chunks));
            Assert.NotNull(client.LastUsage);
            var ex = Assert.Single(logged);
            Assert.Equal("ok", ex.Status);
            Assert.Equal("what is entropy exactly", ex.UserContent);
            Assert.Equal("4 words: what is entropy exactly", ex.Response);
        }
        finally { LlmClient.OnExchange = null; }
    }

    [Fact]
    public async Task Wrong_key_is_fatal_for_the_client_and_recorded_as_an_error()
    {
        using var client = new LlmClient(_llm.BaseUrl, "sk-wrong", "stand-in-chat");
        var first = await Assert.ThrowsAsync<LlmClient.FatalApiException>(() => client.ChatAsync("s", "hello", CancellationToken.None));
        Assert.Equal(401, first.StatusCode);
        int sent = _llm.Requests.Count;
        // Later calls on the same client stop before the network.
        await Assert.ThrowsAsync<LlmClient.FatalApiException>(() => client.ChatAsync("s", "again", CancellationToken.None));
        Assert.Equal(sent, _llm.Requests.Count);
    }

    [Fact]
    public async Task Chapter_mind_map_is_built_from_the_reply()
    {
        using var client = new LlmClient(_llm.BaseUrl, "sk-good", "stand-in-chat");
        string md = await MindmapService.GenerateMarkdownAsync(client, "热力学", "熵 温度 能量", CancellationToken.None);

        var lines = MindmapMarkdown.SplitLines(md);
        Assert.Equal("# 热力学", lines[0]);                // the chapter title heads the map
        // The stand-in counted and echoed the words of the prompt that carried the chapter text.
        Assert.Matches(@"^\d+ words: .*熵 温度 能量", lines.Last(l => l.Length > 0));
        Assert.Contains("熵 温度 能量", MindmapMarkdown.ToPlainOutline(md));
    }

    [Fact]
    public void Answer_tables_are_extracted_for_copying_as_tsv()
    {
        const string answer = "### 对比\n\n| 量 | 单位 |\n|---|---|\n| 熵 | J/K |\n| 温度 | K |\n\n说明【P3】见**上表**。\n\n| a | b | c |\n|---|---|---|\n| 1 | x<y |\n";
        var tables = MarkdownRenderer.ExtractTables(answer);
        Assert.Equal(2, tables.Count);
        Assert.Equal(new[] { "量", "单位" }, tables[0].Rows[0]);
        Assert.Equal(new[] { "1", "x<y", "" }, tables[1].Rows[1]);     // short rows are padded
        Assert.Equal("量\t单位\r\n熵\tJ/K\r\n温度\tK\r\n\r\na\tb\tc\r\n1\tx<y\t\r\n",
            MarkdownRenderer.TablesToTsv(tables));
        Assert.Empty(MarkdownRenderer.ExtractTables("没有表格的回答"));
    }

    /// <summary>A book: a title page, a printed contents page, then eight numbered body pages (printed page
    /// n is PDF page n + 1), with chapter headings on printed pages 1, 3, 5 and 7.</summary>
    private static string MakeBook(string dir)
    {
        var path = Path.Combine(dir, "book.pdf");
        using var doc = new PdfSharp.Pdf.PdfDocument();
        PdfSharp.Pdf.PdfPage Page(params (string Text, int Size, double X, double Y)[] lines)
        {
            var page = doc.AddPage();
            page.Width = PdfSharp.Drawing.XUnit.FromPoint(595);
            page.Height = PdfSharp.Drawing.XUnit.FromPoint(842);
            var font = new PdfSharp.Pdf.PdfDictionary(doc);
            font.Elements["/Type"] = new PdfSharp.Pdf.PdfName("/Font");
            font.Elements["/Subtype"] = new PdfSharp.Pdf.PdfName("/Type1");
            font.Elements["/BaseFont"] = new PdfSharp.Pdf.PdfName("/Helvetica");
            doc.Internals.AddObject(font);
            var fonts = new PdfSharp.Pdf.PdfDictionary(doc);
            fonts.Elements["/F1"] = font.Reference;
            page.Resources.Elements["/Font"] = fonts;
            PdfSharpUtil.AppendContent(page, string.Concat(lines.Select(l => $"BT /F1 {l.Size} Tf {l.X} {l.Y} Td ({l.Text}) Tj ET ")));
            return page;
        }
        string[] chapters = { "Introduction", "Methods", "Results", "Discussion" };
        Page(("A Small Book", 28, 150, 600));
        Page(new[] { ("Contents", 20, 72.0, 760.0) }
            .Concat(chapters.Select((c, i) => ($"{i + 1} {c} .................................... {2 * i + 1}", 12, 72.0, 700.0 - 24 * i)))
            .ToArray());
        for (int printed = 1; printed <= 8; printed++)
        {
            var lines = new List<(string, int, double, double)>();
            if (printed % 2 == 1) lines.Add(($"{printed / 2 + 1} {chapters[printed / 2]}", 18, 72, 760));
            if (printed % 2 == 1) lines.Add(($"{printed / 2 + 1}.1 Overview", 14, 72, 730));
            lines.Add(($"Body text on page {printed} about {chapters[(printed - 1) / 2]} and more words here.", 11, 72, 700));
            lines.Add(($"Another plain sentence of the body on page {printed}.", 11, 72, 684));
            lines.Add(($"{printed}", 10, 290, 40));
            Page(lines.ToArray());
        }
        doc.Save(path);
        return path;
    }

    [Fact]
    public void Printed_contents_page_is_found_and_its_entries_land_on_their_pages()
    {
        var dir = Directory.CreateTempSubdirectory("orchid-toc-").FullName;
        try
        {
            var analysis = OutlineGenerator.Analyze(MakeBook(dir), null, null, CancellationToken.None);
            var toc = analysis.BookToc;
            Assert.NotNull(toc);
            Assert.Equal(new[] { 1 }, toc!.TocPages);
            Assert.Equal(4, toc.Entries.Count);
            Assert.Equal(new int?[] { 1, 3, 5, 7 }, toc.Entries.Select(e => e.Printed));
            Assert.Equal(1, toc.Offset);                      // printed page 1 is PDF page 2 (index 1 + 1)
            var placed = BookTocParser.Resolve(toc, toc.Offset, toc.RomanOffset);
            Assert.Equal(new[] { 2, 4, 6, 8 }, placed.Select(c => c.PageIndex));
            Assert.Contains("Introduction", placed[0].Text);

            // The font route sees the same chapters as larger-than-body lines, outside the contents page.
            Assert.Equal(11f, analysis.BodyFontSize);
            var headings = analysis.Candidates.Where(c => c.FontSize == 18f).ToList();
            Assert.Equal(new[] { 2, 4, 6, 8 }, headings.Select(c => c.PageIndex));
            var tree = OutlineGenerator.BuildTree(headings);
            Assert.Equal(4, tree.Count);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void Font_route_nests_sections_under_chapters_and_excluded_headings_drop_out()
    {
        var dir = Directory.CreateTempSubdirectory("orchid-toc-").FullName;
        try
        {
            var analysis = OutlineGenerator.Analyze(MakeBook(dir), null, null, CancellationToken.None);
            // As the generate window filters: ticked sizes, an exclude keyword (which wins), then levels.
            var filter = new OutlineGenerator.Filter { Sizes = { 18f, 14f }, Exclude = OutlineGenerator.Filter.ParseKeywords("Discussion，Appendix") };
            var picked = analysis.Candidates.Where(filter.Matches).ToList();
            OutlineGenerator.AssignLevels(picked, 2);
            var tree = OutlineGenerator.BuildTree(picked);

            Assert.Equal(new[] { "1 Introduction", "2 Methods", "3 Results" }, tree.Select(n => n.Title));
            Assert.Equal("1.1 Overview", Assert.Single(tree[0].Children).Title);
            Assert.Equal(2, tree[0].Children[0].PageIndex);
            // Without its own chapter heading, 4.1 hangs under the chapter before it.
            Assert.Equal(new[] { "3.1 Overview", "4.1 Overview" }, tree[2].Children.Select(n => n.Title));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void Reading_time_adds_up_per_day_and_per_page_for_the_statistics()
    {
        using var db = new LearningDatabase();
        string book = "book-" + Guid.NewGuid().ToString("N");
        db.AddReadingTime(book, 2, 15);
        db.AddReadingTime(book, 2, 15);
        db.AddReadingTime(book, 5, 15);
        db.AddReadingTime(book, -1, 15);    // no page known: counts for the day only
        db.AddReadingTime(book, 7, 0);      // nothing to add

        var stats = db.GetReadingStats(book, 1);
        Assert.Equal(60, stats.TotalSeconds);
        Assert.Equal(1, stats.DayCount);
        Assert.Equal(DateTime.Today, stats.LastDay);
        Assert.Equal((2, 30L), Assert.Single(stats.TopPages));
        Assert.Equal(new Dictionary<int, long> { [2] = 30, [5] = 15 }, db.GetPageReadSeconds(book));
        Assert.True(db.GetReadingSecondsSince(DateTime.Today) >= 60);
    }

    [Fact]
    public void Ask_panel_continues_the_conversation_last_added_to_and_counts_the_asks_on_a_page()
    {
        using var db = new LearningDatabase();
        string book = "book-" + Guid.NewGuid().ToString("N");
        Assert.Null(db.GetLatestConversation(book));
        long older = db.AddSavedCard(new SavedCard { BookHash = book, Page = 2, Question = "什么是熵？", Body = "无序度。" });
        long newer = db.AddSavedCard(new SavedCard { BookHash = book, Page = 2, Question = "什么是焓？", Body = "热含量。" });
        Assert.Equal(newer, db.GetLatestConversation(book).Id);
        // A follow-up on the older conversation makes it the one to continue; it is not a page ask.
        db.AddSavedCard(new SavedCard { BookHash = book, ParentId = older, Page = 2, Question = "举个例子", Body = "冰融化。" });
        Assert.Equal(older, db.GetLatestConversation(book).Id);
        Assert.Equal(2, db.CountSavedCardsOnPage(book, 2));
        Assert.Equal(0, db.CountSavedCardsOnPage(book, 3));
    }

    [Fact]
    public void Conversations_are_grouped_and_favoured_and_a_deleted_one_comes_back_with_its_attachments()
    {
        using var db = new LearningDatabase();
        string book = "book-" + Guid.NewGuid().ToString("N");
        db.SaveBook(book, "热力学讲义", "/books/thermo.pdf", 10);
        long a = db.AddSavedCard(new SavedCard { BookHash = book, Question = "什么是熵？", Body = "无序度。" });
        long b = db.AddSavedCard(new SavedCard { BookHash = book, Question = "什么是焓？", Body = "热含量。" });
        db.AddSavedCardAttachments(a, new[] { new SavedCardAttachment { Kind = "file", Name = "第 3 页", Content = "【P3】熵的定义" } });
        long group = db.AddConversationGroup("物理");
        db.SetSavedCardGroup(a, group);
        db.SetSavedCardFavorite(b, true);

        var all = db.GetAllSavedCards().Where(c => c.BookHash == book).ToList();
        Assert.Equal(new[] { b, a }, all.Select(c => c.Id));             // favourites first
        Assert.All(all, c => Assert.Equal("热力学讲义", c.BookTitle));     // the "all conversations" list names the book
        Assert.Equal(group, all[1].GroupId);

        // Deleting a group keeps its conversations, ungrouped.
        db.DeleteConversationGroup(group);
        Assert.DoesNotContain(db.GetConversationGroups(), g => g.Id == group);
        Assert.Null(db.GetAllSavedCards().Single(c => c.Id == a).GroupId);

        var backup = db.DeleteSavedCardUndoable(a);
        Assert.Empty(db.GetSavedCardAttachments(a));
        Assert.Equal(b, Assert.Single(db.GetSavedCards(book)).Id);
        db.RestoreSavedCard(backup);
        Assert.Equal(2, db.GetSavedCards(book).Count);
        Assert.Equal("【P3】熵的定义", Assert.Single(db.GetSavedCardAttachments(a)).Content);
    }

    [Fact]
    public async Task Request_log_keeps_each_exchange_under_its_book_and_entries_can_be_deleted()
    {
        using var db = new LearningDatabase();
        string book = "book-" + Guid.NewGuid().ToString("N");
        // As the learning panel hooks it up: every exchange lands in learning.db under the open book.
        LlmClient.OnExchange = ex => { ex.BookHash = book; db.AddLlmExchange(ex); };
        try
        {
            using (var ok = new LlmClient(_llm.BaseUrl, "sk-good", "stand-in-chat"))
                await ok.ChatAsync("sys", "hello there", CancellationToken.None);
            using (var bad = new LlmClient(_llm.BaseUrl, "sk-wrong", "stand-in-chat"))
                await Assert.ThrowsAsync<LlmClient.FatalApiException>(() => bad.ChatAsync("sys", "again", CancellationToken.None));
        }
        finally { LlmClient.OnExchange = null; }

        var log = db.GetLlmExchanges(book);
        Assert.Equal(new[] { "again", "hello there" }, log.Select(e => e.UserContent));   // newest first
        Assert.Equal(("error", "ok"), (log[0].Status, log[1].Status));
        Assert.Equal("2 words: hello there", log[1].Response);
        Assert.DoesNotContain(db.GetLlmExchanges("another-book"), e => e.BookHash == book);
        db.DeleteLlmExchange(log[1].Id);
        Assert.Equal("again", Assert.Single(db.GetLlmExchanges(book)).UserContent);
    }

    [Fact]
    public async Task Key_points_are_taken_only_when_the_model_changed_nothing_but_bold()
    {
        const string map = "# 热力学\n## 熵 <!-- P3 -->\n- 无序度\n- 第二定律";
        using var client = new LlmClient(_llm.BaseUrl, "sk-good", "stand-in-chat");
        // The stand-in answers with its word count, which rewrites the nodes: the result is refused.
        Assert.Null(await MindmapService.MarkKeyPointsAsync(client, "热力学", map, CancellationToken.None));
        Assert.True(MindmapMarkdown.SameExceptBold(map, map.Replace("- 第二定律", "- **第二定律**")));
        Assert.False(MindmapMarkdown.SameExceptBold(map, map.Replace("第二定律", "第三定律")));
    }

    [Fact]
    public async Task An_edited_prompt_is_saved_and_is_what_the_model_is_sent()
    {
        const string key = LearningPrompts.KeyMindmap;
        const string mine = "把章节整理成大纲，只列三条。";
        try
        {
            LearningPrompts.Set(key, mine);
            LearningPrompts.Save();
            var saved = JsonSerializer.Deserialize<Dictionary<string, string>>(
                File.ReadAllText(Path.Combine(AppPaths.DataDir, "learning-prompts.json")));
            Assert.Equal(mine, saved![key]);

            using var client = new LlmClient(_llm.BaseUrl, "sk-good", "stand-in-chat");
            await MindmapService.GenerateMarkdownAsync(client, "热力学", "熵", CancellationToken.None);
            var system = JsonDocument.Parse(_llm.Requests.Last()).RootElement.GetProperty("messages")[0];
            Assert.Equal("system", system.GetProperty("role").GetString());
            Assert.StartsWith(mine, system.GetProperty("content").GetString());

            // The editor's "restore default" puts the default text back: no longer an override.
            LearningPrompts.Set(key, LearningPrompts.All.Single(p => p.Key == key).Default);
            Assert.False(LearningPrompts.IsCustomized(key));
        }
        finally { LearningPrompts.Reset(key); LearningPrompts.Save(); }
    }

    [Fact]
    public async Task Feature_routes_pick_profile_and_model_and_the_official_marker_goes_to_the_account_service()
    {
        using var local = new LlmStandIn("");      // a local server that needs no key
        var settings = new AppSettings
        {
            LlmProfiles =
            {
                new LlmProfile { Name = "local", BaseUrl = local.BaseUrl, Models = { "stand-in-chat", "stand-in-vision" } },
                new LlmProfile { Name = "官方", BaseUrl = OfficialAi.BaseUrlMarker, Models = { "auto" } },
            },
            DefaultProfileName = "local",
            LlmFeatureRoutes =
            {
                ["tutor"] = new LlmRoute { ProfileName = "local", Model = "stand-in-vision" },
                ["mindmap"] = new LlmRoute { ProfileName = "官方" },
            },
        };
        Assert.Equal("stand-in-chat", settings.ResolveLlm(LlmFeatures.Translation)!.Value.Model);   // no route: default profile
        var official = settings.ResolveLlm(LlmFeatures.Mindmap)!.Value;
        Assert.Equal(OfficialAi.Endpoint, official.BaseUrl);
        Assert.Equal("auto", official.Model);

        using var tutor = LlmClient.ForFeature(settings, LlmFeatures.Tutor)!;
        Assert.Equal("1 words: question", await tutor.ChatAsync("sys", "question", CancellationToken.None));
        Assert.Equal("stand-in-vision", JsonDocument.Parse(local.Requests.Last()).RootElement.GetProperty("model").GetString());
    }
}
