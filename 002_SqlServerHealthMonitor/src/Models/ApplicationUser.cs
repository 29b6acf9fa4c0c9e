using Microsoft.AspNetCore.Identity;

namespace SqlServerHealthMonitor.Models;

/// <summary>
/// The Identity user of the panel. Adds the account creation time to the IdentityUser columns.
/// </summary>
public class ApplicationUser : IdentityUser
{
    /// <summary>UTC time the account was created; set when the object is constructed.</summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
