using System.Security.Cryptography;
using System.Text;

namespace BeldeMex.Services;

/// <summary>
/// Signs and checks launcher updates. A missing or invalid signature fails closed.
/// </summary>
public static class Signature
{
    /// <summary>P-256 public key, DER/SubjectPublicKeyInfo, base64. The private half never leaves the signing machine.</summary>
    public const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEYWLjv0sR7yTLgGCUQA/fQmcvZBBl+Z5Ll7ggaZR+X2wKPek8WxZ0gyw2VqOqJJ4+AGoFDmbJBi45DSR/mj7/rA==";

    /// <summary>
    /// The payload binds the version to the digest, lowercased so the hex case of the manifest does
    /// not change the signed bytes.
    /// </summary>
    public static byte[] UpdatePayload(string version, string sha256) =>
        Encoding.UTF8.GetBytes($"beldemex-update\n{version}\n{sha256.ToLowerInvariant()}");

    /// <summary>
    /// Checks a base64 signature as Sign makes it against a base64 SubjectPublicKeyInfo key; any malformed input
    /// gives false.
    /// </summary>
    public static bool Verify(byte[] data, string signature, string publicKey = PublicKey)
    {
        try
        {
            using var ec = ECDsa.Create();
            ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            return ec.VerifyData(data, Convert.FromBase64String(signature), HashAlgorithmName.SHA256);
        }
        catch (Exception e) when (e is FormatException or CryptographicException) { return false; }
    }

    /// <summary>
    /// Expects a PKCS#8 P-256 private key; the signature is ECDSA over SHA-256, base64 encoded.
    /// </summary>
    public static string Sign(byte[] data, byte[] pkcs8PrivateKey)
    {
        using var ec = ECDsa.Create();
        ec.ImportPkcs8PrivateKey(pkcs8PrivateKey, out _);
        return Convert.ToBase64String(ec.SignData(data, HashAlgorithmName.SHA256));
    }
}
