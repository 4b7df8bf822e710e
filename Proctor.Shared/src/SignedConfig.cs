/*
 * Bundles a config document with the base64 signature that ConfigSigner.Verify checks.
 */
namespace Proctor.Shared;

public sealed record SignedConfig(ConfigDocument Document, string Signature);
