/*
 * Checks a license file and keeps the current license state for the running instance. ReloadAsync
 * reads the configured file path and passes the bytes to ValidateInternal, which decodes a
 * LicenseEnvelope, verifies its RSA signature with the configured public key, and only then reads
 * the LicensePayload and compares its expiry date with the current UTC time. InstallAsync writes
 * an uploaded file to the same path and reloads it. The result is cached in _current, which
 * Current returns and which only ReloadAsync and InstallAsync replace.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SqlServerHealthMonitor.Services;

/// <summary>Current license state for the running instance.</summary>
public class LicenseStatus
{
    public LicenseState State { get; set; }
    public string Reason { get; set; } = "No license file installed.";
    public string? Customer { get; set; }
    public DateTime? IssuedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public string? Edition { get; set; }
    public int? DaysRemaining { get; set; }

    /// <summary>0 = unlimited. Present in payload; not enforced by this build.</summary>
    public int MaxServers { get; set; }

    /// <summary>True when the license is valid.</summary>
    public bool IsValid => State == LicenseState.Valid;

    /// <summary>Whether support/updates are currently covered — the commercial "feature gate".</summary>
    public bool HasSupport => State == LicenseState.Valid;

    public bool NeedsAttention => State is LicenseState.Expired or LicenseState.Missing or LicenseState.Tampered;
}

/// <summary>
/// JSON structure of the license file (signed inside a detached envelope — see <see cref="LicenseEnvelope"/>).
/// Kept deliberately flat so client and signing CLI agree on byte representation easily.
/// </summary>
public class LicensePayload
{
    [JsonPropertyName("customer")]
    public string Customer { get; set; } = string.Empty;

    [JsonPropertyName("issued")]
    public DateTime IssuedAt { get; set; }

    [JsonPropertyName("expires")]
    public DateTime ExpiresAt { get; set; }

    [JsonPropertyName("edition")]
    public string Edition { get; set; } = "Standard";

    [JsonPropertyName("maxServers")]
    public int MaxServers { get; set; }
}

/// <summary>
/// On-disk license file: base64 of the JSON payload, plus a base64 RSA (SHA-256,
/// PKCS#1 v1.5) signature over those same payload bytes.
/// </summary>
public class LicenseEnvelope
{
    [JsonPropertyName("payload")]
    public string Payload { get; set; } = string.Empty;

    [JsonPropertyName("signature")]
    public string Signature { get; set; } = string.Empty;
}

public class LicensingOptions
{
    /// <summary>
    /// Base64 of a SubjectPublicKeyInfo-encoded RSA public key; while it is blank, every validation
    /// returns Invalid before the file is even parsed.
    /// </summary>
    public string PublicKeyBase64 { get; set; } = string.Empty;
    public string LicenseFilePath { get; set; } = "license.lic";
}

public class LicenseService : ILicenseService
{
    private readonly LicensingOptions _options;
    private readonly ILogger<LicenseService> _logger;
    /// <summary>
    /// Starts as a default status, State Missing (the enum's first value), until ReloadAsync
    /// runs at start.
    /// </summary>
    private LicenseStatus _current = new();

    public LicenseService(Microsoft.Extensions.Options.IOptions<LicensingOptions> options, ILogger<LicenseService> logger)
    {
        _options = options.Value;
        _logger = logger;
    }

    public LicenseStatus Current => _current;
    public string LicenseFilePath => _options.LicenseFilePath;

    /// <summary>
    /// A missing file gives Missing. Any exception from reading or checking the file is logged and
    /// gives Invalid with the exception message, so this method does not throw for file problems.
    /// </summary>
    public async Task<LicenseStatus> ReloadAsync()
    {
        try
        {
            if (!File.Exists(_options.LicenseFilePath))
            {
                _current = new LicenseStatus
                {
                    State = LicenseState.Missing,
                    Reason = $"No license file at '{_options.LicenseFilePath}'."
                };
                return _current;
            }

            var content = await File.ReadAllBytesAsync(_options.LicenseFilePath);
            _current = ValidateInternal(content);
            return _current;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error reading license file");
            _current = new LicenseStatus { State = LicenseState.Invalid, Reason = $"License file unreadable: {ex.Message}" };
            return _current;
        }
    }

    /// <summary>
    /// Checks uploaded bytes without writing them to disk and without changing Current.
    /// </summary>
    public Task<LicenseStatus> ValidateAsync(byte[] fileContent) => Task.FromResult(ValidateInternal(fileContent));

    public async Task<LicenseStatus> InstallAsync(byte[] fileContent)
    {
        // The upload is checked in memory first, so a rejected file never overwrites the license
        // file that is already installed.
        var status = ValidateInternal(fileContent);
        // Install it even when merely "Expired" — expiry is a support/feature state, not a product-unlock gate.
        if (status.State is LicenseState.Valid or LicenseState.Expired)
        {
            await File.WriteAllBytesAsync(_options.LicenseFilePath, fileContent);
            _logger.LogInformation("New license file installed for customer '{Customer}'.", status.Customer);
        }
        // Reloads from disk even after a rejected upload, so Current keeps describing the file
        // actually installed rather than the upload; the caller gets the upload's own result.
        _current = await ReloadAsync();
        return status;
    }

    /// <summary>
    /// The checks run in a fixed order, and the first one that fails returns. That order is key,
    /// then envelope JSON, then both fields present, then Base64, then key import, then signature,
    /// then payload JSON, then expiry. Because the signature is checked before the payload is
    /// parsed, customer, dates and edition come only from bytes that the configured key has signed.
    /// </summary>
    private LicenseStatus ValidateInternal(byte[] fileContent)
    {
        if (string.IsNullOrWhiteSpace(_options.PublicKeyBase64))
        {
            return new LicenseStatus
            {
                State = LicenseState.Invalid,
                Reason = "No public key configured (Licensing:PublicKeyBase64). Set it in appsettings to enable license validation."
            };
        }

        LicenseEnvelope? envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<LicenseEnvelope>(fileContent);
        }
        catch (Exception ex)
        {
            return new LicenseStatus { State = LicenseState.Invalid, Reason = $"License file is not valid JSON: {ex.Message}" };
        }

        // Deserialize returns null for a JSON null literal, and an envelope with either field
        // absent keeps its empty default, so this check covers both cases.
        if (envelope == null || string.IsNullOrEmpty(envelope.Payload) || string.IsNullOrEmpty(envelope.Signature))
            return new LicenseStatus { State = LicenseState.Invalid, Reason = "License envelope is missing payload or signature." };

        byte[] payloadBytes;
        byte[] signatureBytes;
        try
        {
            payloadBytes = Convert.FromBase64String(envelope.Payload);
            signatureBytes = Convert.FromBase64String(envelope.Signature);
        }
        catch
        {
            return new LicenseStatus { State = LicenseState.Invalid, Reason = "Payload or signature is not valid Base64." };
        }

        // The RSA object is disposed when the method returns, on every exit path that follows.
        using var rsa = RSA.Create();
        try
        {
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(_options.PublicKeyBase64), out _);
        }
        catch (Exception ex)
        {
            return new LicenseStatus { State = LicenseState.Invalid, Reason = $"Configured public key is not valid SPKI Base64: {ex.Message}" };
        }

        // The signature covers the decoded payload bytes, not the Base64 text, so the signing side
        // must sign exactly the bytes it then encodes. A mismatch is reported as Tampered and not
        // Invalid, which makes it one of the NeedsAttention states.
        var signatureValid = rsa.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        if (!signatureValid)
            return new LicenseStatus { State = LicenseState.Tampered, Reason = "License signature does not match — file is tampered or signed with a different key." };

        LicensePayload? payload;
        try
        {
            payload = JsonSerializer.Deserialize<LicensePayload>(payloadBytes);
        }
        catch (Exception ex)
        {
            return new LicenseStatus { State = LicenseState.Invalid, Reason = $"License payload is not valid JSON: {ex.Message}" };
        }
        if (payload == null)
            return new LicenseStatus { State = LicenseState.Invalid, Reason = "License payload could not be parsed." };

        var now = DateTime.UtcNow;
        // The cast truncates toward zero. For example, 2.9 days left gives 2, and a license that
        // expired half a day ago gives 0, not -1, although State is still Expired.
        var daysRemaining = (int)(payload.ExpiresAt - now).TotalDays;

        // A payload that has expired still passes back its customer, dates and edition, so
        // InstallAsync can accept it and the views can show whose license ran out.
        if (now > payload.ExpiresAt)
        {
            return new LicenseStatus
            {
                State = LicenseState.Expired,
                Reason = $"License expired on {payload.ExpiresAt:yyyy-MM-dd}.",
                Customer = payload.Customer,
                IssuedAt = payload.IssuedAt,
                ExpiresAt = payload.ExpiresAt,
                Edition = payload.Edition,
                MaxServers = payload.MaxServers,
                DaysRemaining = daysRemaining
            };
        }

        return new LicenseStatus
        {
            State = LicenseState.Valid,
            Reason = $"License valid until {payload.ExpiresAt:yyyy-MM-dd} ({daysRemaining} days).",
            Customer = payload.Customer,
            IssuedAt = payload.IssuedAt,
            ExpiresAt = payload.ExpiresAt,
            Edition = payload.Edition,
            MaxServers = payload.MaxServers,
            DaysRemaining = daysRemaining
        };
    }
}
