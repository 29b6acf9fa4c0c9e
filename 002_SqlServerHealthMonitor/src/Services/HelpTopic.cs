namespace SqlServerHealthMonitor.Services;

/// <summary>One help topic in one language: its slug, its title and its paragraphs.</summary>
public sealed record HelpTopic(string Slug, string Title, IReadOnlyList<string> Paragraphs);

/// <summary>The table of contents of one language: its topics, ordered by slug.</summary>
public sealed record HelpToc(string Culture, IReadOnlyList<HelpTopic> Topics);
