namespace SqlServerHealthMonitor.Models;

/// <summary>
/// Central home of the role-name string literals.
///
/// Keep these strings stable: roles are persisted in ASP.NET Core Identity's <c>AspNetRoles</c>
/// table, so a rename would orphan every existing assignment.
/// </summary>
public static class ApplicationRoles
{
    /// <summary>
    /// Const values are baked into callers at compile time, so changing one means rebuilding them.
    /// </summary>
    public const string Admin = "Admin";
    public const string Viewer = "Viewer";
}
