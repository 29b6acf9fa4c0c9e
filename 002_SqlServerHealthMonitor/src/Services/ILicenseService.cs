using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Owns this installation's own license - loads, validates, and exposes the parsed license at
/// runtime, and accepts a newly-uploaded license file.
/// </summary>
public interface ILicenseService
{
    /// <summary>
    /// It reflects the last ReloadAsync or successful InstallAsync.
    /// </summary>
    LicenseStatus Current { get; }

    /// <summary>Re-reads <see cref="LicenseFilePath"/> from disk and re-validates it.</summary>
    Task<LicenseStatus> ReloadAsync();

    /// <summary>Validates an uploaded file's bytes without persisting.</summary>
    Task<LicenseStatus> ValidateAsync(byte[] fileContent);

    /// <summary>
    /// Validates, then — only on success — writes the file over <see cref="LicenseFilePath"/>
    /// and re-loads <see cref="Current"/>.
    /// </summary>
    Task<LicenseStatus> InstallAsync(byte[] fileContent);

    /// <summary>
    /// InstallAsync overwrites this file, and ReloadAsync reads it back.
    /// </summary>
    string LicenseFilePath { get; }
}
