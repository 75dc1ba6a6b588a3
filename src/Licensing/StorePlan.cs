namespace PdfAnnotator.Licensing;

/// <summary>One purchasable option: its store ID, billing interval and display price.</summary>
public sealed record StorePlan(string Token, string StoreId, string Interval, string FormattedPrice);
