/*
 * Holds one command-palette entry and ranks entries against typed search tokens. A group's best
 * match decides where the whole group is placed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace PdfAnnotator;
public sealed record PaletteCommand(string Title, string Group, string Keys, string Keywords, Action Run, Func<bool> IsEnabled = null)
{
	public string Title { get; init; } = Title;
	public string Group { get; init; } = Group;
	public string Keys { get; init; } = Keys;
	public string Keywords { get; init; } = Keywords;
	public Action Run { get; init; } = Run;
	public Func<bool> IsEnabled { get; init; } = IsEnabled;
	/// <summary>
	/// SearchOnly is not a constructor parameter; it is false unless set in an initializer.
	/// </summary>
	public bool SearchOnly { get; init; }

	/// <summary>
	/// The commands every token matches (in title, group, keywords or keys), best first, at most max of them.
	/// </summary>
	public static List<PaletteCommand> Rank(IEnumerable<PaletteCommand> enabled, string[] tokens, int max)
	{
        // 排序键：标题开头匹配优于标题包含匹配，其余命中排最后；
        // 同档位按命令集里的顺序（索引）稳定排序
        int Score(PaletteCommand c) =>
            c.Title.StartsWith(tokens[0], StringComparison.OrdinalIgnoreCase) ? 0
            : c.Title.Contains(tokens[0], StringComparison.OrdinalIgnoreCase) ? 1 : 2;
        // 每个 token 都要命中 标题/分组/关键词/快捷键 之一
        var scored = enabled.Select((c, i) => (c, i, text: $"{c.Title} {c.Group} {c.Keywords} {c.Keys}"))
            .Where(x => tokens.All(t => x.text.Contains(t, StringComparison.OrdinalIgnoreCase)))
            .Select(x => (x.c, x.i, s: Score(x.c))).ToList();
        // 分组排序：组内最佳命中决定它在结果里的位置，再按组内首条命令的索引
        var groups = scored.GroupBy(x => x.c.Group)
            .ToDictionary(g => g.Key, g => (best: g.Min(x => x.s), pos: g.Min(x => x.i)));
        // Example: A (index 0, group File, score 2), B (index 1, group Edit, score 0) and C (index
        // 2, group File, score 1) give File best 1, pos 0 and Edit best 0, pos 1. The order is
        // therefore B, C, A before Take(max) cuts the list.
        return scored.OrderBy(x => groups[x.c.Group].best)
            .ThenBy(x => groups[x.c.Group].pos).ThenBy(x => x.s).ThenBy(x => x.i)
            .Select(x => x.c).Take(max).ToList();
	}
}
