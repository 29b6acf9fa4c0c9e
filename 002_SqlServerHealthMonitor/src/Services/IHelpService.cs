/*
 * Declares help lookup: a table of contents and topics by culture.
 */
namespace SqlServerHealthMonitor.Services;

public interface IHelpService
{
    HelpToc GetToc(string culture);
    HelpTopic? GetTopic(string culture, string slug);
}
