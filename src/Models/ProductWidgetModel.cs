namespace Nop.Plugin.Misc.Fenrilor.Models;

/// <summary>
/// One-time or subscribe price breakdown for the product detail page.
/// </summary>
public record ProductWidgetModel(int MappingId, string Once, string Subscribe, string Save, string Note, IList<(string Index, string Label)> Intervals);
