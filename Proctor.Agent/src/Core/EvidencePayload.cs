namespace Proctor.Agent.Core;

// Evidence PAYLOADS, not hashes. The two look alike and are not: the hash is computed by
// EvidenceChain from (At, Kind, PayloadJson, PrevHash) and sent beside the payload, so a payload that
// escaped differently on the client and the server would not change the hash but would change what is
// stored - and a reviewer re-hashing a decoded field against the recorded hash would find a mismatch
// that is in the SERIALISATION, not in any tampering.
//
// One way to write a payload, by name and exact value, rather than every writer hand-rolling
// interpolation and each one having to get the escaping right.
public static class EvidencePayload
{
    /// <summary>
    /// Every value is written as a JSON string; numbers or booleans are passed as text.
    /// </summary>
    public static string Of(params (string Key, string Value)[] fields)
    {
        ArgumentNullException.ThrowIfNull(fields);
        var body = new System.Text.StringBuilder("{");
        for (var i = 0; i < fields.Length; i++)
        {
            if (i > 0) body.Append(',');
            // Keys and values are escaped by System.Text.Json, so quotes and control characters
            // cannot break the object.
            body.Append('"').Append(System.Text.Json.JsonEncodedText.Encode(fields[i].Key))
                .Append("\":")
                .Append('"').Append(System.Text.Json.JsonEncodedText.Encode(fields[i].Value)).Append('"');
        }
        // No fields give "{}".
        return body.Append('}').ToString();
    }
}
