using Microsoft.Data.SqlClient;

namespace QueryAnalysis.Core.Services;

/// <summary>
/// The fields of the connection dialog, independent of any UI framework so the string
/// composition and parsing stay unit-testable in the analysis layer.
/// </summary>
public sealed class ConnectionOptions
{
    public string Server { get; set; } = string.Empty;
    /// <summary>
    /// Null or blank means no initial catalog in the composed string.
    /// </summary>
    public string Database { get; set; }
    public ConnectionAuthentication Authentication { get; set; }
    /// <summary>
    /// Null is read as empty where a user name is needed.
    /// </summary>
    public string UserName { get; set; }
    public string Password { get; set; }
    public bool TrustServerCertificate { get; set; }
}
