namespace Nop.Plugin.Misc.Fenrilor.Components
{
    /// <summary>
    /// Represents an account link model
    /// </summary>
    /// <param name="Url">Unique page URL</param>
    /// <param name="Label">Link title</param>
    public record AccountLinkModel(string Url, string Label);
}
