namespace RalveLin.Releases.Signing;

/// <summary>
///   The outer Windows container layer: an Authenticode signature over the
///   executable file. When present the signature gates trusting this binary
///   as an UPDATER, but it never acts as the mod manifest signature - the
///   channel authenticator is always the embedded ECDSA key.
/// </summary>
public sealed class AuthenticodeInfo
{
    public bool Signed { get; set; }
    public bool Valid { get; set; }
    public string Subject { get; set; }
    public string Thumbprint { get; set; }

    /// <summary>Human-readable status ("not signed" / "valid signature" / an
    /// error message) - what the trust warnings print.</summary>
    public string Status { get; set; }

    public static AuthenticodeInfo Unsigned(string status = "not signed")
    {
        return new AuthenticodeInfo { Status = status };
    }

    /// <summary>
    ///   Null when a candidate updater stays at least as well outer-signed as
    ///   the current one; otherwise why it was refused. A validly signed
    ///   updater is never replaced by an unsigned, invalidly signed or
    ///   differently signed one. An unsigned current install stays
    ///   permissive, as long as any signature the candidate brings is valid.
    /// </summary>
    public static string CheckSameSigner(
        AuthenticodeInfo current, AuthenticodeInfo candidate)
    {
        // A current updater that is signed but invalid counts as unsigned here: it has no valid
        // signer for the candidate to match.
        if (current == null || !current.Valid)
        {
            // No valid signature to defend. If the candidate brings a signature,
            // it must at least be a valid one.
            if (candidate != null && candidate.Signed && !candidate.Valid)
            {
                return "the new updater carries an invalid signature (" + candidate.Status + ")";
            }
            return null;
        }
        if (candidate == null || !candidate.Signed)
        {
            return "the new updater is not signed, but this one is signed by " + current.Subject;
        }
        if (!candidate.Valid)
        {
            return "the new updater's signature is not valid (" + candidate.Status + ")";
        }
        // Signers are compared by subject text only, ordinally; the thumbprint plays no part, so a
        // renewed certificate with the same subject passes.
        if (!string.Equals(current.Subject, candidate.Subject, System.StringComparison.Ordinal))
        {
            return "the new updater is signed by '" + candidate.Subject
                + "', not by '" + current.Subject + "'";
        }
        return null;
    }
}
