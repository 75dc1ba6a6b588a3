using System;
namespace PdfAnnotator;
/// <summary>
/// IsEnabled may be null. SearchOnly is set only through an initializer and defaults to false.
/// </summary>
public sealed record PaletteCommand(string Title, string Group, string Keys, string Keywords, Action Run, Func<bool> IsEnabled = null)
{
	public string Title { get; init; } = Title;
	public string Group { get; init; } = Group;
	public string Keys { get; init; } = Keys;
	public string Keywords { get; init; } = Keywords;
	public Action Run { get; init; } = Run;
	public Func<bool> IsEnabled { get; init; } = IsEnabled;
	public bool SearchOnly { get; init; }
}
