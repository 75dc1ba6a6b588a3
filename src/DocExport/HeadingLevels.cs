namespace PdfAnnotator.DocExport;

/// <summary>Heading levels from heading font sizes: the distinct sizes (to half a point), largest
/// first, become levels 1, 2, 3 …; sizes past the sixth share level 6.</summary>
public static class HeadingLevels
{
    private const int MaxLevel = 6;

    public static void Assign(List<DocBlock> blocks)
    {
        var headings = blocks.OfType<DocHeading>().ToList();
        var sizes = headings.Select(h => Key(h.FontSize)).Distinct().OrderByDescending(s => s).ToList();
        foreach (var h in headings)
            h.Level = Math.Min(MaxLevel, sizes.IndexOf(Key(h.FontSize)) + 1);
    }

    private static double Key(double size) => Math.Round(size * 2) / 2;
}
