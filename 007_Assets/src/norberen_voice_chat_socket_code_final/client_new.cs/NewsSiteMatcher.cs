using System.Text.RegularExpressions;

/// <summary>Tells a news site or channel from a browser window title.</summary>
public static class NewsSiteMatcher
{
    // Whole words only: "News" of "BBC News" / "Google News" / "news.ycombinator.com",
    // or an outlet's name; not "newsletter" or "Newsom".
    static readonly Regex NewsPattern = new Regex(
        @"\b(news|cnn|reuters|bloomberg|politico|axios|npr|wsj|nytimes|the guardian|new york times|washington post|" +
        @"wall street journal|financial times|al jazeera|associated press|le monde|der spiegel|tagesschau)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static bool IsNewsTitle(string title)
    {
        return !string.IsNullOrEmpty(title) && NewsPattern.IsMatch(title);
    }
}
