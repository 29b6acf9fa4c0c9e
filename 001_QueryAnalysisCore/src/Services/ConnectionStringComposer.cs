using System;
using Microsoft.Data.SqlClient;

namespace QueryAnalysis.Core.Services;

/// <summary>
/// Builds and takes apart SQL Server connection strings for the sign-in dialog.
/// </summary>
public static class ConnectionStringComposer
{
    /// <summary>An interactive Entra sign-in waits for a person, not the network, so the
    /// composed string carries a generous timeout above the SqlClient default.</summary>
    public const int InteractiveConnectTimeoutSeconds = 120;

    /// <summary>
    /// Composes a connection string for the given options. Server, database, and trust
    /// settings are always applied onto the existing string so exotic options such as
    /// application name survive; for <see cref="ConnectionAuthentication.Other"/> the
    /// security settings of the existing string are kept, otherwise they are replaced.
    /// </summary>
    public static string Build(ConnectionOptions options, string existing = null)
    {
        // An unreadable or missing existing string silently starts from an empty builder.
        SqlConnectionStringBuilder builder = TryBuilder(existing) ?? new SqlConnectionStringBuilder();
        builder.DataSource = options.Server.Trim();
        if (string.IsNullOrWhiteSpace(options.Database))
            builder.Remove("Initial Catalog");
        else
            builder.InitialCatalog = options.Database.Trim();
        builder.TrustServerCertificate = options.TrustServerCertificate;

        // Other keeps whatever security keys the existing string has.
        if (options.Authentication == ConnectionAuthentication.Other)
            return builder.ConnectionString;

        // Every security key is cleared before one is set, so keys from a previous method cannot
        // mix with the new one.
        builder.Remove("Integrated Security");
        builder.Remove("Authentication");
        builder.Remove("User ID");
        builder.Remove("Password");
        switch (options.Authentication)
        {
            case ConnectionAuthentication.Windows:
                builder.IntegratedSecurity = true;
                break;
            case ConnectionAuthentication.SqlServer:
                // SQL sign-in always writes both keys, even when they are empty.
                builder.UserID = options.UserName?.Trim() ?? string.Empty;
                builder.Password = options.Password ?? string.Empty;
                break;
            case ConnectionAuthentication.EntraInteractive:
                builder.Authentication = SqlAuthenticationMethod.ActiveDirectoryInteractive;
                if (!string.IsNullOrWhiteSpace(options.UserName)) builder.UserID = options.UserName.Trim();
                break;
            case ConnectionAuthentication.EntraIntegrated:
                builder.Authentication = SqlAuthenticationMethod.ActiveDirectoryIntegrated;
                break;
            case ConnectionAuthentication.EntraDefault:
                builder.Authentication = SqlAuthenticationMethod.ActiveDirectoryDefault;
                break;
        }
        // The timeout is only raised, never lowered, so a longer timeout already set is kept.
        if (options.Authentication == ConnectionAuthentication.EntraInteractive)
        {
            if (builder.ConnectTimeout < InteractiveConnectTimeoutSeconds)
                builder.ConnectTimeout = InteractiveConnectTimeoutSeconds;
        }
        else if (builder.ConnectTimeout == InteractiveConnectTimeoutSeconds)
        {
            // Shed the interactive default when leaving interactive Entra.
            builder.Remove("Connect Timeout");
        }

        return builder.ConnectionString;
    }

    /// <summary>
    /// Recognizes a connection string back into dialog fields so reopening the
    /// dialog shows what is in effect; null when SqlClient cannot read the string.
    /// </summary>
    public static ConnectionOptions Parse(string connectionString)
    {
        SqlConnectionStringBuilder builder = TryBuilder(connectionString);
        if (builder == null) return null;

        ConnectionAuthentication authentication;
        // Any authentication method not listed here maps to Other, so Build keeps its security
        // keys untouched.
        switch (builder.Authentication)
        {
            case SqlAuthenticationMethod.ActiveDirectoryInteractive:
                authentication = ConnectionAuthentication.EntraInteractive;
                break;
            case SqlAuthenticationMethod.ActiveDirectoryIntegrated:
                authentication = ConnectionAuthentication.EntraIntegrated;
                break;
            case SqlAuthenticationMethod.ActiveDirectoryDefault:
                authentication = ConnectionAuthentication.EntraDefault;
                break;
            case SqlAuthenticationMethod.NotSpecified:
            case SqlAuthenticationMethod.SqlPassword:
                // Integrated security or a missing user name means Windows sign-in.
                authentication = builder.IntegratedSecurity || string.IsNullOrEmpty(builder.UserID)
                    ? ConnectionAuthentication.Windows
                    : ConnectionAuthentication.SqlServer;
                break;
            default:
                authentication = ConnectionAuthentication.Other;
                break;
        }

        return new ConnectionOptions
        {
            Server = builder.DataSource,
            Database = string.IsNullOrEmpty(builder.InitialCatalog) ? null : builder.InitialCatalog,
            Authentication = authentication,
            UserName = string.IsNullOrEmpty(builder.UserID) ? null : builder.UserID,
            Password = authentication == ConnectionAuthentication.SqlServer ? builder.Password : null,
            TrustServerCertificate = builder.TrustServerCertificate,
        };
    }

    public static bool IsInteractive(string connectionString)
    {
        SqlConnectionStringBuilder builder = TryBuilder(connectionString);
        return builder != null && builder.Authentication == SqlAuthenticationMethod.ActiveDirectoryInteractive;
    }

    private static SqlConnectionStringBuilder TryBuilder(string connectionString)
    {
        try
        {
            return new SqlConnectionStringBuilder(connectionString ?? string.Empty);
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException or InvalidOperationException)
        {
            return null;
        }
    }
}
