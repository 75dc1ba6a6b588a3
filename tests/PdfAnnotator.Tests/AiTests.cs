using PdfAnnotator.Learning;

namespace PdfAnnotator.Tests;

/// <summary>AI and learning: saved conversations in learning.db, and (against the LLM stand-in) the
/// connection test, streamed answers and mind maps.</summary>
public class AiTests
{
    static AiTests()
    {
        // AppPaths resolves the data folder once per process; a test run keeps its stores in a
        // temporary folder unless another test already chose one.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ORCHIDNOTE_DATA_DIR")))
            Environment.SetEnvironmentVariable("ORCHIDNOTE_DATA_DIR",
                Directory.CreateTempSubdirectory("orchid-ai-").FullName);
    }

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
}
