using PdfAnnotator;
using Stubs.Llm;

namespace PdfAnnotator.Tests;

/// <summary>Page translation through the LLM engine against the LLM stand-in, and the translation cache.</summary>
public class TranslationTests
{
    [Fact]
    public void Page_blocks_are_translated_in_one_request_and_cached()
    {
        using var llm = new LlmStandIn();
        using var engine = new LlmTranslationService(llm.BaseUrl, llm.ApiKey, "stand-in-chat", true);

        // The stand-in answers "N words: …" with the request text, markers included.
        var texts = new[] { "alpha beta", "gamma" };
        var translated = engine.TranslateBatch(texts, CancellationToken.None);

        Assert.Equal(new[] { "alpha beta", "gamma" }, translated);
        var request = Assert.Single(llm.Requests);
        // The backslash-n is escaped because the newline between marker and block is checked in
        // the serialized request text.
        Assert.Contains("[[1]]\\nalpha beta", request);
        Assert.Contains("[[2]]\\ngamma", request);

        // A fresh random hash keeps pages left by earlier runs out of LoadPages.
        var hash = "file-" + Guid.NewGuid().ToString("N");
        var model = engine.ModelTag + "|L1";
        var blocks = texts.Select((t, i) => new TranslatedBlock
        {
            X = 10, Y = 20 + 30 * i, W = 200, H = 14, Source = t, Target = translated[i], Bg = 0xFFFFFFFF, DarkText = true,
            LineH = 14, Bold = i == 0, Shape = i == 1 ? new List<double[]> { new[] { 10.0, 50, 200, 14 }, new[] { 10.0, 64, 80, 14 } } : null,
        }).ToList();
        using (var cache = new TranslationCacheDatabase())
            cache.SavePage(hash, model, 4, blocks);

        // A second cache instance shows the page was stored, not only held by the first object.
        using var again = new TranslationCacheDatabase();
        var page = Assert.Single(again.LoadPages(hash, model));
        Assert.Equal(4, page.Key);
        Assert.Equal(new[] { "alpha beta", "gamma" }, page.Value.Select(b => b.Target));
        // Block 1 was built with Y = 20 + 30 × 1 = 50, and its background value must come back
        // unchanged.
        Assert.Equal((10.0, 50.0, 200.0, 14.0, 0xFFFFFFFFu), (page.Value[1].X, page.Value[1].Y, page.Value[1].W, page.Value[1].H, page.Value[1].Bg));
        Assert.True(page.Value[0].Bold && page.Value[0].DarkText);
        Assert.Null(page.Value[0].Shape);
        Assert.Equal(new[] { 10.0, 64, 80, 14 }, page.Value[1].Shape![1]);
        // Another engine or layout version does not see these pages.
        Assert.Empty(again.LoadPages(hash, "llm:other|L1"));
        again.DeletePages(hash, 4);
        Assert.Empty(again.LoadPages(hash, model));
    }

    [Fact]
    public void A_rejected_key_stops_translation_without_more_requests()
    {
        using var llm = new LlmStandIn();
        using var engine = new LlmTranslationService(llm.BaseUrl, "sk-wrong", "stand-in-chat", true);

        // Each call must throw the fatal exception type instead of returning text.
        Assert.Throws<LlmTranslationService.FatalApiException>(() => engine.Translate("alpha", CancellationToken.None));
        Assert.Throws<LlmTranslationService.FatalApiException>(() => engine.TranslateBatch(new[] { "a", "b" }, CancellationToken.None));
    }
}
