namespace PdfAnnotator.Licensing;

/// <summary>Immutable description of a subscription plan option.</summary>
public sealed record PlanOption(string Plan, string Interval, string Label);
