namespace PdfAnnotator.Licensing;

/// <summary>Immutable description of an AI token pack option.</summary>
public sealed record AiPackOption(string Pack, long Tokens, string Label);
