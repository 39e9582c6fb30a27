// Stands in for NetSparkleUpdater's Ed25519Checker (not served): verifies base64 Ed25519 signatures
// against a base64 public key with NSec.Cryptography.
using System.Text;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Interfaces;
using NSec.Cryptography;

namespace NetSparkleUpdater.SignatureVerifiers;

public class Ed25519Checker : ISignatureVerifier
{
    private readonly PublicKey? _key;

    public Ed25519Checker(SecurityMode mode, string publicKey)
    {
        SecurityMode = mode;
        try
        {
            _key = PublicKey.Import(SignatureAlgorithm.Ed25519, Convert.FromBase64String(publicKey), KeyBlobFormat.RawPublicKey);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            // A malformed key leaves _key null, so every signature is refused.
            _key = null;
        }
    }

    /// <summary>
    /// The mode is stored but never read here; in NetSparkleUpdater the checker's answer for a
    /// missing key or signature depends on it.
    /// </summary>
    public SecurityMode SecurityMode { get; set; }

    public bool HasValidKeyInformation() => _key != null;

    public ValidationResult VerifySignature(string signature, byte[] dataToVerify)
    {
        if (_key == null || string.IsNullOrWhiteSpace(signature))
        {
            return ValidationResult.Invalid;
        }

        byte[] sig;
        try
        {
            sig = Convert.FromBase64String(signature.Trim());
        }
        catch (FormatException)
        {
            return ValidationResult.Invalid;
        }

        return SignatureAlgorithm.Ed25519.Verify(_key, dataToVerify, sig) ? ValidationResult.Valid : ValidationResult.Invalid;
    }

    public ValidationResult VerifySignatureOfFile(string signature, string binaryPath)
        => VerifySignature(signature, File.ReadAllBytes(binaryPath));

    public ValidationResult VerifySignatureOfString(string signature, string data)
        => VerifySignature(signature, Encoding.UTF8.GetBytes(data));
}
