using Xunit;

// J67: the foreground browser title that makes the character read the newspaper (ActivityDetector → NewsSiteMatcher).
public class ActivityDetectionTests
{
    [Theory]
    [InlineData("Talks resume in Geneva - BBC News - Google Chrome", true)]
    [InlineData("Markets rally as rates hold | Reuters — Mozilla Firefox", true)]
    [InlineData("Hacker News - Brave", true)]
    [InlineData("Newsletter preferences - Personal - Microsoft Edge", false)]
    [InlineData("Lo-fi beats to study to - YouTube - Google Chrome", false)]
    [InlineData("", false)]
    [InlineData(null, false)]
    public void NewsTitles(string title, bool news)
    {
        Assert.Equal(news, NewsSiteMatcher.IsNewsTitle(title));
    }
}
