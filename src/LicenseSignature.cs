/*
 * Checks a signed licence grant offline against an embedded RSA public key, then confirms its
 * device binding and expiry. The key is DER SubjectPublicKeyInfo, parsed by hand into
 * RSAParameters by small tag, length and integer readers that share a cursor passed by ref.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

/// Offline verifikace podepsaného povolení (RSA, SHA-256), které přichází
/// s přihlášením a potvrzením zařízení.
public static class LicenseSignature
{
    private const string PUBLIC_KEY_B64 =
        "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAoYouMYfz8SXapf03ykvbH" +
        "+PmAE3JZBfRQxqoN6PkZwEoHxFj4A1JpwRcGt/Mznj5+2KJkAwN3+zQ0Hil1UfPI0" +
        "8K4GRu2XITN3uZ+TX874EhLfT/ivPyt3UlMehmkMrfJCqbI1O4iomusLxtGCvxpuaF" +
        "NzSWo7+1HDuyiuDKs96e9MJfbd4chqZ3A8EhEbGb3geKSppY6kU0w4ITdbVI+M9q2Z" +
        "BO8mA23jS2C/WaipvacnZqzfKF9a/dNv780YMKXI/SepSH21xncfGjIZPxrRkWiZk2" +
        "dpcIU3BF2qQyHk/Fi7y17jeTXf/ga0f4J3Idl51U/kaD5m2lHpQ+yHaUhQIDAQAB";

    /// <summary>
    /// Verifies the response signature. Returns the parsed payload only if
    /// the signature is valid AND the grant is bound to this device and
    /// has not expired. null otherwise.
    /// </summary>
    public static SignedCapPayload VerifyAndParse(string payloadJson, string sigB64)
    {
        // A null or empty payload or signature is denied before any cryptography runs.
        if (string.IsNullOrEmpty(payloadJson) || string.IsNullOrEmpty(sigB64))
            return null;
        try
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(ParseRsaSpki(Convert.FromBase64String(PUBLIC_KEY_B64)));

                byte[] data;
                // The signature covers the UTF-8 bytes of the exact JSON text, so any change in
                // whitespace or key order fails verification.
                using (var sha = SHA256.Create())
                    data = sha.ComputeHash(Encoding.UTF8.GetBytes(payloadJson));

                var deform = new RSAPKCS1SignatureDeformatter(rsa);
                deform.SetHashAlgorithm("SHA256");
                if (!deform.VerifySignature(data, Convert.FromBase64String(sigB64)))
                {
                    Debug.LogWarning("[LicenseSig] signature INVALID — denying");
                    return null;
                }
            }

            var payload = JsonUtility.FromJson<SignedCapPayload>(payloadJson);
            if (payload == null) return null;

            // Even a validly signed grant is rejected if it was issued for a different device.
            if (payload.device_id != SystemInfo.deviceUniqueIdentifier)
            {
                Debug.LogWarning("[LicenseSig] device_id mismatch — denying");
                return null;
            }

            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // exp is in Unix seconds, and exp equal to the current second already counts as
            // expired.
            if (payload.exp <= now)
            {
                Debug.LogWarning("[LicenseSig] grant expired — denying");
                return null;
            }

            return payload;
        }
        catch (Exception e)
        {
            // Bad base64, key-parse errors and JSON errors all land here and deny.
            Debug.LogWarning("[LicenseSig] verify error: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Re-checks an already verified payload without its signature, using the same device and
    /// expiry rules as VerifyAndParse.
    /// </summary>
    public static bool IsGrantValid(SignedCapPayload p) =>
        p != null &&
        p.exp > DateTimeOffset.UtcNow.ToUnixTimeSeconds() &&
        p.device_id == SystemInfo.deviceUniqueIdentifier;

    /// <summary>
    /// Walks the outer SEQUENCE, skips the AlgorithmIdentifier SEQUENCE by its length without
    /// inspecting it, enters the BIT STRING whose unused-bits byte must be zero, then reads the
    /// modulus and exponent INTEGERs.
    /// </summary>
    private static RSAParameters ParseRsaSpki(byte[] der)
    {
        int i = 0;
        ReadTag(der, ref i, 0x30);
        ReadLength(der, ref i);
        ReadTag(der, ref i, 0x30);
        int algLen = ReadLength(der, ref i);
        i += algLen;
        ReadTag(der, ref i, 0x03);
        ReadLength(der, ref i);
        if (der[i] != 0x00)
            throw new CryptographicException("SPKI: nenulový počet nevyužitých bitů");
        i += 1;
        ReadTag(der, ref i, 0x30);
        ReadLength(der, ref i);
        byte[] modulus = ReadInteger(der, ref i);
        byte[] exponent = ReadInteger(der, ref i);
        return new RSAParameters { Modulus = modulus, Exponent = exponent };
    }

    private static void ReadTag(byte[] d, ref int i, byte expected)
    {
        // Bounds and tag are checked before the cursor moves past the tag.
        if (i >= d.Length || d[i] != expected)
            throw new CryptographicException("SPKI: čekal tag 0x" + expected.ToString("X2"));
        i += 1;
    }

    /// <summary>
    /// DER length: a first byte below 0x80 is the length itself, otherwise its low seven bits give
    /// 1 to 4 following bytes, e.g. 0x82 0x01 0x0A gives 266.
    /// </summary>
    private static int ReadLength(byte[] d, ref int i)
    {
        int first = d[i++];
        if (first < 0x80) return first;
        int n = first & 0x7F;
        if (n == 0 || n > 4) throw new CryptographicException("SPKI: nepodporovaná délka");
        int len = 0;
        for (int k = 0; k < n; k++) len = (len << 8) | d[i++];
        return len;
    }

    private static byte[] ReadInteger(byte[] d, ref int i)
    {
        ReadTag(d, ref i, 0x02);
        int len = ReadLength(d, ref i);
        int start = i;
        // Strips one leading zero sign byte so the value is unsigned big-endian as RSAParameters
        // expects, e.g. 257 bytes starting with 0x00 become 256.
        if (len > 1 && d[start] == 0x00) { start++; len--; }
        byte[] result = new byte[len];
        Array.Copy(d, start, result, 0, len);
        i = start + len;
        return result;
    }
}
