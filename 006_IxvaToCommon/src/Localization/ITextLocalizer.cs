namespace IxvaTo.Common.Localization
{
    /// <summary>
    /// Gives the text of a key for one culture, falling back to a second culture.
    /// </summary>
    public interface ITextLocalizer
    {
        string this[string key] { get; }

        string this[string key, params object[] args] { get; }

        bool ContainsKey(string key);

        /// <summary>The name of the primary culture (such as "en-US").</summary>
        string? GetPrimaryName();
    }
}
