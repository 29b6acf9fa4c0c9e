/*
 * Admin-only Razor page that lists application users and lets an administrator create accounts,
 * reset passwords, switch users between the Admin and Viewer roles, delete accounts and clear
 * two-factor authentication. Each post handler finds the user through the Identity UserManager,
 * puts the outcome into SuccessMessage or ErrorMessage, records successes in the audit log, and
 * catches any exception into ErrorMessage. Every handler, early exits included, calls LoadAsync
 * before returning the page, so the user table and suggested password are rebuilt for each
 * response. Demotion and deletion refuse to leave the Admin role empty.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services;

namespace SqlServerHealthMonitor.Pages.Settings;

/// <summary>
/// Only signed-in members of the Admin role reach these handlers; the checks inside only stop the
/// role from being emptied or an admin deleting their own account.
/// </summary>
[Authorize(Roles = "Admin")]
public class UsersModel : PageModel
{
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly IAuditLogger _audit;
    private readonly ILogger<UsersModel> _logger;

    /// <summary>
    /// Filled by LoadAsync and sorted by user name; it stays empty until LoadAsync runs.
    /// </summary>
    public List<UserRow> Users { get; set; } = new();
    /// <summary>
    /// Regenerated on every LoadAsync call, so each rendered page offers a new value.
    /// </summary>
    public string SuggestedPassword { get; set; } = string.Empty;

    public UsersModel(
        UserManager<ApplicationUser> userManager,
        IAuditLogger audit,
        ILogger<UsersModel> logger)
    {
        _userManager = userManager;
        _audit = audit;
        _logger = logger;
    }

    /// <summary>
    /// Both stay null on a plain GET; a handler whose audit call throws after success can end up
    /// with both set.
    /// </summary>
    public string? SuccessMessage { get; set; }
    public string? ErrorMessage { get; set; }

    public async Task OnGetAsync()
    {
        await LoadAsync();
    }

    public async Task<IActionResult> OnPostCreateAsync(string userName, string email, string password, bool isAdmin)
    {
        try
        {
            var user = new ApplicationUser
            {
                UserName = userName,
                Email = email ?? string.Empty,
                EmailConfirmed = true
            };
            var created = await _userManager.CreateAsync(user, password);
            if (!created.Succeeded)
            {
                // Identity may report several failures at once; for example, two password rule
                // errors become one message separated by "; ".
                ErrorMessage = string.Join("; ", created.Errors.Select(e => e.Description));
            }
            else
            {
                // The role is chosen only by the isAdmin flag; users created here are never left
                // without one of the two roles.
                await _userManager.AddToRoleAsync(user, isAdmin ? "Admin" : "Viewer");
                SuccessMessage = $"User '{userName}' created.";
                _logger.LogInformation("User {UserName} created by {Admin}.",
                    userName, User.Identity?.Name);
                await _audit.LogAsync("UserCreated", userName,
                    isAdmin ? "Role=Admin" : "Role=Viewer");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating user");
            ErrorMessage = ex.Message;
        }
        await LoadAsync();
        return Page();
    }

    public async Task<IActionResult> OnPostResetPasswordAsync(string userId)
    {
        try
        {
            var user = await _userManager.FindByIdAsync(userId);
            // Even on this early exit the list is reloaded, because the page renders Users and
            // would otherwise show an empty table.
            if (user is null) { ErrorMessage = "User not found."; await LoadAsync(); return Page(); }
            // The token is created and consumed at once, so the reset does not need the user's
            // current password.
            var token = await _userManager.GeneratePasswordResetTokenAsync(user);
            var newPassword = GenerateBootstrapPassword();
            var result = await _userManager.ResetPasswordAsync(user, token, newPassword);
            if (result.Succeeded)
            {
                // The generated password appears only in this message; the log and audit calls
                // below receive just the user name.
                SuccessMessage = $"New password for {user.UserName}: {newPassword} — share securely and have the user change it.";
                _logger.LogInformation("Password reset for {UserName} by {Admin}.",
                    user.UserName, User.Identity?.Name);
                await _audit.LogAsync("UserPasswordReset", target: user.UserName);
            }
            else
            {
                ErrorMessage = string.Join("; ", result.Errors.Select(e => e.Description));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error resetting password");
            ErrorMessage = ex.Message;
        }
        await LoadAsync();
        return Page();
    }

    public async Task<IActionResult> OnPostToggleAdminAsync(string userId)
    {
        try
        {
            var user = await _userManager.FindByIdAsync(userId);
            if (user is null) { ErrorMessage = "User not found."; await LoadAsync(); return Page(); }
            // Current Admin membership decides the direction: admins are demoted to Viewer,
            // everyone else is promoted to Admin.
            var isAdmin = await _userManager.IsInRoleAsync(user, "Admin");
            if (isAdmin)
            {
                // Don't allow toggling off the last admin
                var admins = await _userManager.GetUsersInRoleAsync("Admin");
                // The user is already known to be an admin, so a count of 1 means they are the
                // only one and demoting them would leave no administrator.
                if (admins.Count <= 1)
                {
                    ErrorMessage = "Cannot demote the last administrator.";
                }
                else
                {
                    await _userManager.RemoveFromRoleAsync(user, "Admin");
                    await _userManager.AddToRoleAsync(user, "Viewer");
                    SuccessMessage = $"{user.UserName} is now a Viewer.";
                    await _audit.LogAsync("UserRoleChanged", user.UserName,
                        "Admin → Viewer");
                }
            }
            else
            {
                // Viewer is removed before Admin is added, so a promoted user holds Admin alone
                // rather than both roles.
                await _userManager.RemoveFromRoleAsync(user, "Viewer");
                await _userManager.AddToRoleAsync(user, "Admin");
                SuccessMessage = $"{user.UserName} is now an Administrator.";
                await _audit.LogAsync("UserRoleChanged", user.UserName,
                    "Viewer → Admin");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error toggling admin role");
            ErrorMessage = ex.Message;
        }
        await LoadAsync();
        return Page();
    }

    public async Task<IActionResult> OnPostDeleteAsync(string userId)
    {
        try
        {
            var user = await _userManager.FindByIdAsync(userId);
            if (user is null) { ErrorMessage = "User not found."; await LoadAsync(); return Page(); }
            // Self-deletion is checked first by comparing the target's user name with the
            // signed-in identity name.
            if (user.UserName == User.Identity?.Name)
            {
                ErrorMessage = "You cannot delete the account you're signed in with.";
            }
            else if (await _userManager.IsInRoleAsync(user, "Admin")
                     && (await _userManager.GetUsersInRoleAsync("Admin")).Count <= 1)
            {
                // Reached only when the target is an admin and the Admin role has a single member,
                // which must be the target itself.
                ErrorMessage = "Cannot delete the last administrator.";
            }
            else
            {
                var result = await _userManager.DeleteAsync(user);
                if (result.Succeeded)
                {
                    SuccessMessage = $"User '{user.UserName}' deleted.";
                    _logger.LogInformation("User {UserName} deleted by {Admin}.",
                        user.UserName, User.Identity?.Name);
                    await _audit.LogAsync("UserDeleted", target: user.UserName);
                }
                else
                {
                    ErrorMessage = string.Join("; ", result.Errors.Select(e => e.Description));
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting user");
            ErrorMessage = ex.Message;
        }
        await LoadAsync();
        return Page();
    }

    /// <summary>Admin-initiated 2FA reset for a user who has lost their authenticator.
    /// Clears the authenticator key and disables 2FA; the user can re-enroll on next sign-in.</summary>
    public async Task<IActionResult> OnPostReset2faAsync(string userId)
    {
        try
        {
            var user = await _userManager.FindByIdAsync(userId);
            if (user is null) { ErrorMessage = "User not found."; await LoadAsync(); return Page(); }
            // Users without 2FA are rejected with a message instead of having their key and
            // security stamp changed for nothing.
            var twoFactorEnabled = await _userManager.GetTwoFactorEnabledAsync(user);
            if (!twoFactorEnabled)
            {
                ErrorMessage = $"{user.UserName} does not have 2FA enabled.";
                await LoadAsync(); return Page();
            }
            // 2FA is switched off first and the old authenticator key is replaced, so the lost
            // device's codes no longer match.
            await _userManager.SetTwoFactorEnabledAsync(user, false);
            await _userManager.ResetAuthenticatorKeyAsync(user);
            // Invalidate any active session cookies for this user by changing the security stamp.
            await _userManager.UpdateSecurityStampAsync(user);

            SuccessMessage = $"2FA reset for {user.UserName}. They can re-enroll from Account → Security.";
            _logger.LogInformation("2FA reset for {UserName} by {Admin}.", user.UserName, User.Identity?.Name);
            await _audit.LogAsync("UserTwoFactorReset", target: user.UserName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error resetting 2FA");
            ErrorMessage = ex.Message;
        }
        await LoadAsync();
        return Page();
    }

    private async Task LoadAsync()
    {
        // Clearing first keeps rows from stacking up if LoadAsync runs more than once in a
        // request.
        Users.Clear();
        // ToList reads all users up front, so the per-user role and 2FA lookups are awaited after
        // enumeration finishes.
        foreach (var u in _userManager.Users.ToList())
        {
            Users.Add(new UserRow
            {
                Id = u.Id,
                UserName = u.UserName ?? string.Empty,
                Email = u.Email ?? string.Empty,
                Roles = (await _userManager.GetRolesAsync(u)).ToList(),
                CreatedAt = u.CreatedAt,
                TwoFactorEnabled = await _userManager.GetTwoFactorEnabledAsync(u)
            });
        }
        // Sorting happens after all rows are built, since they are added in whatever order the
        // user store returns.
        Users = Users.OrderBy(u => u.UserName).ToList();

        // Pre-generate a strong bootstrap password for the Create form.
        SuggestedPassword = GenerateBootstrapPassword();
    }

    /// <summary>
    /// Each of the first eight random bytes picks a letter by remainder, e.g. byte 30 gives 30 % 26
    /// = 4, which is 'e'; the result always has this fixed shape of eight lowercase letters, one
    /// digit and '!'.
    /// </summary>
    private static string GenerateBootstrapPassword()
    {
        // 10 chars: 8 lowercase letters, a digit and a special char
        const string letters = "abcdefghijklmnopqrstuvwxyz";
        var rng = System.Security.Cryptography.RandomNumberGenerator.Create();
        var bytes = new byte[10];
        rng.GetBytes(bytes);
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < 8; i++) sb.Append(letters[bytes[i] % letters.Length]);
        // The digit is from 1 to 9: byte 200 gives 200 % 9 = 2, plus 1, which appends 3.
        sb.Append(bytes[8] % 9 + 1); // a digit
        sb.Append('!');
        return sb.ToString();
    }

    /// <summary>
    /// Flattened, display-ready copy of a user, with null user names and emails turned into empty
    /// strings and roles and 2FA state looked up ahead of time.
    /// </summary>
    public class UserRow
    {
        public string Id { get; set; } = string.Empty;
        public string UserName { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public List<string> Roles { get; set; } = new();
        public DateTime CreatedAt { get; set; }
        public bool TwoFactorEnabled { get; set; }
    }
}
