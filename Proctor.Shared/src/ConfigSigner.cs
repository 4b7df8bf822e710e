/*
 * Checks an Ed25519 signature over a config document by serialising it to UTF-8 JSON through the
 * generated ProctorJsonContext and passing those bytes to the verifier. Base64 or key input that
 * raises FormatException or ArgumentException gives false instead of an exception.
 */
using System;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Proctor.Shared;

public static class ConfigSigner
{
    /// <summary>
    /// Canonicalisation used for signing and verification.
    /// JSON via ProctorJsonContext, UTF-8.
    /// </summary>
    public static byte[] Canonicalise(ConfigDocument document)
        => Encoding.UTF8.GetBytes(JsonSerializer.Serialize(document, ProctorJsonContext.Default.ConfigDocument));

    public static bool Verify(ConfigDocument document, string signatureBase64, string publicKeyBase64)
    {
        try
        {
            var pub = new Ed25519PublicKeyParameters(Convert.FromBase64String(publicKeyBase64));
            var verifier = new Ed25519Signer();
            verifier.Init(forSigning: false, pub);
            // These must be the same bytes that were signed. Any change in how the serialiser
            // orders, names or omits properties alters them, and verification then fails.
            var data = Canonicalise(document);
            verifier.BlockUpdate(data, 0, data.Length);
            return verifier.VerifySignature(Convert.FromBase64String(signatureBase64));
        }
        catch (FormatException) { return false; }
        catch (ArgumentException) { return false; }
    }
}
