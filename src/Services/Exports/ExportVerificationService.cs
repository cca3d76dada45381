/*
 * Produces and checks short codes that tie an export to its id, shooting range and record count.
 * The codes come from an HMAC-SHA256 keyed with the configured Export:SecretKey.
 */
using System.Security.Cryptography;
using System.Text;

namespace RangeDesk.Services.Exports;

public class ExportVerificationService
{
    private readonly string? _secret;

    public ExportVerificationService(IConfiguration config)
    {
        _secret = config["Export:SecretKey"];
    }

    public string GenerateCode(Guid exportId, Guid shootingRangeId, int recordCount)
    {
        string payload = $"{exportId}|{shootingRangeId}|{recordCount}";
        // The key is checked on each call, not in the constructor, so a missing key fails only
        // when a code is generated or verified.
        if (string.IsNullOrWhiteSpace(_secret))
            throw new InvalidOperationException("Export:SecretKey is not configured.");
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_secret));
        var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));

        var shortCode = BitConverter.ToString(hash)
            .Replace("-", "")
            .ToLowerInvariant();

        // The 64-hex-character digest is cut to its first 16 characters, which is 8 of the 32 hash
        // bytes.
        return shortCode.Substring(0, 16);
    }

    public bool Verify(Guid exportId, Guid shootingRangeId, int recordCount, string providedCode)
    {
        var expected = GenerateCode(exportId, shootingRangeId, recordCount);
        // An uppercased code still verifies because the comparison ignores case.
        return string.Equals(expected, providedCode, StringComparison.OrdinalIgnoreCase);
    }
}
