/*
 * Shows license status and installs an uploaded license for this monitor. GET resolves the license
 * service from request services, then reads its status, the number of configured servers from the
 * MonitoringSettings options, and the license file path. POST checks the upload, reads its
 * contents as text or pulls a .lic entry out of a zip archive, and passes the text to
 * InstallLicenseContents. Every POST branch calls OnGet before returning the same page, so it
 * always shows refreshed status next to the error or success message.
 */
using System.IO.Compression;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using SqlServerHealthMonitor.Services;

namespace SqlServerHealthMonitor.Pages.Settings;

[Authorize]
public class LicenseModel : PageModel
{
    // 256 KB is several orders of magnitude larger than any legitimate license.
    // Guards against memory exhaustion from a misconfigured upload or hostile user.
    private const int MaxLicenseBytes = 256 * 1024;

    /// <summary>
    /// Can be set before a handler runs; when null, both handlers resolve it from request services,
    /// and OnGet falls back to a default status and path if none is registered.
    /// </summary>
    public ILicenseService? LicenseService { get; set; }
    public LicenseStatus Status { get; set; } = new();
    public int ConfiguredServers { get; set; }
    public string LicenseFilePath { get; set; } = "";
    public string? ErrorMessage { get; set; }
    public string? SuccessMessage { get; set; }

    public void OnGet()
    {
        LicenseService ??= HttpContext.RequestServices.GetService<ILicenseService>();
        Status = LicenseService?.GetStatus() ?? new LicenseStatus();
        ConfiguredServers = HttpContext.RequestServices
            .GetService<Microsoft.Extensions.Options.IOptions<SqlServerHealthMonitor.Models.MonitoringSettings>>()?.Value.Servers.Count ?? 0;
        LicenseFilePath = LicenseService?.LicenseFilePath ?? ".skh-license.json";
    }

    public IActionResult OnPost()
    {
        LicenseService ??= HttpContext.RequestServices.GetService<ILicenseService>();
        if (LicenseService == null)
        {
            ErrorMessage = "License service is not available.";
            OnGet();
            return Page();
        }

        var file = Request.Form.Files.GetFile("LicenseFile");
        if (file == null || file.Length == 0)
        {
            ErrorMessage = "Please choose a license file to install.";
            OnGet();
            return Page();
        }

        if (file.Length > MaxLicenseBytes)
        {
            ErrorMessage = $"License file exceeds the allowed size ({MaxLicenseBytes / 1024} KB).";
            OnGet();
            return Page();
        }

        string contents;
        try
        {
            contents = ReadLicenseContents(file);
        }
        catch (Exception ex)
        {
            ErrorMessage = "Could not read license file: " + ex.Message;
            OnGet();
            return Page();
        }
        // A file of only whitespace passes the length check above, so blank contents are rejected
        // here.
        if (string.IsNullOrWhiteSpace(contents) || contents.Length > MaxLicenseBytes)
        {
            ErrorMessage = $"License content is empty or exceeds the allowed size ({MaxLicenseBytes / 1024} KB).";
            OnGet();
            return Page();
        }

        if (!LicenseService.InstallLicenseContents(contents))
        {
            // The service's own ActivationError is shown when present; the generic text covers a
            // blank one.
            ErrorMessage = string.IsNullOrWhiteSpace(LicenseService.ActivationError)
                ? "License file could not be read or accepted by this monitor."
                : LicenseService.ActivationError;
            OnGet();
            return Page();
        }

        SuccessMessage = "License installed successfully.";
        OnGet();
        return Page();
    }

    private static string ReadLicenseContents(IFormFile file)
    {
        using var stream = file.OpenReadStream();
        using var bytes = new MemoryStream();
        stream.CopyTo(bytes);
        var data = bytes.ToArray();
        if (LooksLikeZip(data))
        {
            using var archive = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read);
            // An entry named exactly license.lic wins; otherwise the first entry in archive order
            // whose name ends in .lic, in any case.
            var entry = archive.GetEntry("license.lic") ?? archive.Entries.FirstOrDefault(e => e.Name.EndsWith(".lic", StringComparison.OrdinalIgnoreCase));
            if (entry == null)
                throw new InvalidOperationException("The archive does not contain a .lic file.");
            // This rejects an entry whose header already reports a size over the cap. The loop
            // below counts the bytes actually read, so it also stops an entry that reports a
            // smaller size. With the 262144-byte cap, three full 81920-byte reads reach 245760,
            // and a fourth full read would reach 327680 and throw.
            if (entry.Length > MaxLicenseBytes)
                throw new InvalidOperationException($"The license entry exceeds the allowed size ({MaxLicenseBytes / 1024} KB).");
            using var entryStream = entry.Open();
            using var entryBytes = new MemoryStream();
            var buffer = new byte[81920];
            int read;
            while ((read = entryStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (entryBytes.Length + read > MaxLicenseBytes)
                    throw new InvalidOperationException($"The license entry exceeds the allowed size ({MaxLicenseBytes / 1024} KB).");
                entryBytes.Write(buffer, 0, read);
            }
            return System.Text.Encoding.UTF8.GetString(entryBytes.ToArray());
        }

        return System.Text.Encoding.UTF8.GetString(data);
    }

    /// <summary>
    /// Only the first two bytes, the ASCII letters PK, are compared, and anything under four bytes
    /// is read as plain text.
    /// </summary>
    private static bool LooksLikeZip(byte[] data) =>
        data.Length >= 4 && data[0] == 0x50 && data[1] == 0x4B;
}
