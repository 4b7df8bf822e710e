using System.Security.Cryptography;
using Proctor.Shared;

namespace Proctor.Agent.Core;

// The agent's own integrity digest. The binary half is computed here from the file's own bytes; the
// format that combines it with the firewall-rule digest lives in Proctor.Shared.
public static class IntegrityDigest
{
    public static string Of(string binarySha256, string firewallRuleDigest) =>
        IntegrityDigestFormat.Of(binarySha256, firewallRuleDigest);

    public static async Task<string> HashBinaryAsync(string path, CancellationToken ct)
    {
        // A missing path gives a fixed marker instead of throwing, so the digest can still be
        // reported.
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return "unknown-binary";
        try
        {
            await using var stream = File.OpenRead(path);
            var hash = await SHA256.HashDataAsync(stream, ct);
            // Lower-case hex, so the same file gives the same string on every machine.
            return Convert.ToHexStringLower(hash);
        }
        catch (IOException) { return "unreadable-binary"; }
        catch (UnauthorizedAccessException) { return "unreadable-binary"; }
    }
}
