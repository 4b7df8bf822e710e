/*
 * Builds a row's chain hash by joining its millisecond timestamp, kind name, payload and previous
 * hash, then hashing the UTF-8 bytes with SHA-256 into lowercase hex.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Proctor.Shared;

public static class EvidenceChain
{
    // hash = sha256_hex("O:" + ToUnixTimeMilliseconds + "|" + kind + "|" + payloadJson + "|" + prevHash)
    //
    // The "O:" prefix is a domain separator.
    public static string ComputeHash(DateTimeOffset at, EvidenceKind kind, string payloadJson, string prevHash)
    {
        ArgumentNullException.ThrowIfNull(payloadJson);
        ArgumentNullException.ThrowIfNull(prevHash);
        // Invariant culture keeps the number text the same on every machine, so the hash does not
        // change.
        var input = string.Create(CultureInfo.InvariantCulture, $"O:{at.ToUnixTimeMilliseconds()}|{kind}|{payloadJson}|{prevHash}");
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(input)));
    }
}
