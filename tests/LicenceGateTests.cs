/*
 * Checks the licence gate's pure rules: a signed grant is refused unless its signature verifies, a
 * grant counts only for this device and before its expiry, and version strings compare part by
 * part as numbers.
 */
using System;
using UnityEngine;
using Xunit;

public class LicenceGateTests
{
    [Fact]
    public void SignedGrantWithForgedSignatureIsRefused()
    {
        string payload = JsonUtility.ToJson(new SignedCapPayload {
            uid = "u1", device_id = SystemInfo.deviceUniqueIdentifier, tier = "pro", can_edit = true,
            exp = DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeSeconds() });
        // This value decodes as Base64 but was not produced by signing this payload. An empty
        // signature must be refused as well.
        string forged = Convert.ToBase64String(new byte[256]);
        Assert.Null(LicenseSignature.VerifyAndParse(payload, forged));
        Assert.Null(LicenseSignature.VerifyAndParse(payload, ""));
    }

    [Fact]
    public void GrantIsValidOnlyForThisDeviceAndBeforeExpiry()
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        string device = SystemInfo.deviceUniqueIdentifier;
        Assert.True(LicenseSignature.IsGrantValid(new SignedCapPayload { device_id = device, exp = now + 60 }));
        // One second past exp is already invalid, as is a device id that differs by a single
        // character.
        Assert.False(LicenseSignature.IsGrantValid(new SignedCapPayload { device_id = device, exp = now - 1 }));
        Assert.False(LicenseSignature.IsGrantValid(new SignedCapPayload { device_id = device + "x", exp = now + 60 }));
        Assert.False(LicenseSignature.IsGrantValid(null));
    }

    [Fact]
    public void VersionGateComparesNumericParts()
    {
        // These cases fix the rules: parts compare as numbers (7 is less than 61), missing parts
        // count as 0, and a non-numeric part compares equal to 0.
        Assert.Equal(-1, VersionGate.Compare("1.6", "1.7"));
        Assert.Equal(-1, VersionGate.Compare("1.7", "1.61"));
        Assert.Equal(0, VersionGate.Compare("1.6.0", "1.6"));
        Assert.Equal(1, VersionGate.Compare("2.0", "1.99.9"));
        Assert.Equal(0, VersionGate.Compare("1.x", "1.0"));
    }
}
