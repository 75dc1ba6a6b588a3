/*
 * Bundles a page index, vertical fraction and selected text into one immutable value.
 */
namespace PdfAnnotator;

/// <summary>
/// Being a record, two instances with equal fields compare equal.
/// </summary>
public sealed record OutlineInsertContext(int PageIndex, double YFraction, string SelectedText);
