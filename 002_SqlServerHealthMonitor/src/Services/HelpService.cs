using System.Globalization;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// The help topics, read once from <c>Help/&lt;culture&gt;/&lt;slug&gt;.txt</c> under the content
/// root: the first line is the title, blank lines separate the paragraphs. A culture other than
/// "de" or "en" gets the German topics.
/// </summary>
public class HelpService : IHelpService
{
    private readonly Dictionary<string, HelpToc> _tocs;

    public HelpService(IWebHostEnvironment environment)
    {
        var folder = Path.Combine(environment.ContentRootPath, "Help");
        _tocs = NotificationCulture.Supported.ToDictionary(c => c, c => Load(Path.Combine(folder, c), c));
    }

    public HelpToc GetToc(string culture) => _tocs[Language(culture)];

    public HelpTopic? GetTopic(string culture, string slug) =>
        GetToc(culture).Topics.FirstOrDefault(t => string.Equals(t.Slug, slug, StringComparison.OrdinalIgnoreCase));

    // "en-US" gives "en"; anything unsupported gives "de".
    private static string Language(string culture) =>
        NotificationCulture.Resolve(culture, CultureInfo.InvariantCulture).Name;

    private static HelpToc Load(string folder, string culture)
    {
        var topics = Directory.Exists(folder)
            ? Directory.GetFiles(folder, "*.txt").Order(StringComparer.Ordinal).Select(Parse).ToList()
            : new List<HelpTopic>();
        return new HelpToc(culture, topics);
    }

    private static HelpTopic Parse(string path)
    {
        var lines = File.ReadAllLines(path);
        var paragraphs = new List<string>();
        var current = new List<string>();
        foreach (var line in lines.Skip(1).Append(""))
        {
            if (line.Trim().Length > 0) { current.Add(line.Trim()); continue; }
            if (current.Count > 0) paragraphs.Add(string.Join(' ', current));
            current.Clear();
        }
        return new HelpTopic(Path.GetFileNameWithoutExtension(path), lines.FirstOrDefault()?.Trim() ?? "", paragraphs);
    }
}
