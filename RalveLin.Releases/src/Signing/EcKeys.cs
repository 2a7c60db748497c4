namespace RalveLin.Releases.Signing;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using RalveLin.Releases.Hashing;

/// <summary>
///   The mod-manifest signing primitive: ECDSA P-256 with SHA-256. Key
///   interop is hand-rolled in exactly two places where the BCL would
///   otherwise bind the key material to implementation-specific formats:
///
///   - PUBLIC key PEM is SubjectPublicKeyInfo, byte for byte the shape
///     openssl writes.
///   - PRIVATE key PEM is PKCS#8 unencrypted with the RFC 5915 ECPrivateKey
///     body: the same format modern OpenSSL and .NET export. Imports REQUIRE
///     the embedded public point ([1]; PKCS#8 without it is rejected as
///     "the public point is missing").
///
///   Coordinates and private scalars are always written as 32 bytes,
///   left-padded with zeros.
/// </summary>
public static class EcKeys
{
    /// <summary>
    ///   SubjectPublicKeyInfo prefix: SEQUENCE { SEQUENCE { OID ecPublicKey,
    ///   OID prime256v1 }, BIT STRING (0 unused bits) ... }, followed by the
    ///   65-byte uncompressed point.
    /// </summary>
    private static readonly byte[] SpkiPrefix = Sha256Util.FromHex(
        "3059301306072a8648ce3d020106082a8648ce3d030107034200");

    private static readonly byte[] OidEcPublicKey = Sha256Util.FromHex("2a8648ce3d0201");
    private static readonly byte[] OidP256 = Sha256Util.FromHex("2a8648ce3d030107");

    public static ECDsa Generate()
    {
        return ECDsa.Create(ECCurve.NamedCurves.nistP256);
    }

    /// <summary>Public key as SubjectPublicKeyInfo DER (the PEM body).</summary>
    public static byte[] ExportSpki(ECDsa key)
    {
        // Q.X and Q.Y are padded by EncodeSpki, so a provider that returns shorter coordinates
        // still yields a 91-byte SPKI.
        ECParameters p = key.ExportParameters(false);
        return EncodeSpki(p.Q.X, p.Q.Y);
    }

    public static byte[] EncodeSpki(byte[] x, byte[] y)
    {
        var spki = new byte[SpkiPrefix.Length + 65];
        Buffer.BlockCopy(SpkiPrefix, 0, spki, 0, SpkiPrefix.Length);
        spki[SpkiPrefix.Length] = 0x04;
        Buffer.BlockCopy(Pad32(x), 0, spki, SpkiPrefix.Length + 1, 32);
        Buffer.BlockCopy(Pad32(y), 0, spki, SpkiPrefix.Length + 33, 32);
        return spki;
    }

    /// <summary>Import an SPKI DER public key (EC P-256 only).</summary>
    public static ECDsa ImportSpki(byte[] spki)
    {
        Der.Node root = Der.Read(spki, 0, out int end);
        // Trailing bytes after the outer SEQUENCE are refused, so the bytes KeyId hashes are
        // exactly the key and nothing more.
        if (root.Tag != 0x30 || end != spki.Length)
        {
            throw new CryptographicException("public key: not a DER SubjectPublicKeyInfo");
        }
        List<Der.Node> fields = Der.Children(spki, root);
        if (fields.Count != 2 || fields[0].Tag != 0x30 || fields[1].Tag != 0x03)
        {
            throw new CryptographicException("public key: unexpected structure");
        }
        List<Der.Node> alg = Der.Children(spki, fields[0]);
        if (alg.Count != 2
            || !Der.ValueEquals(spki, alg[0], OidEcPublicKey)
            || !Der.ValueEquals(spki, alg[1], OidP256))
        {
            throw new CryptographicException("public key: not an EC P-256 key");
        }
        Der.Node bits = fields[1];
        // 66 bytes is the unused-bits octet 0 plus the 65-byte uncompressed point; compressed and
        // hybrid points are refused.
        if (bits.Length != 66 || spki[bits.Offset] != 0 || spki[bits.Offset + 1] != 0x04)
        {
            throw new CryptographicException("public key: expected an uncompressed P-256 point");
        }
        var x = new byte[32];
        var y = new byte[32];
        Buffer.BlockCopy(spki, bits.Offset + 2, x, 0, 32);
        Buffer.BlockCopy(spki, bits.Offset + 34, y, 0, 32);
        var key = ECDsa.Create();
        key.ImportParameters(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = x, Y = y },
        });
        return key;
    }

    /// <summary>
    ///   PKCS#8 unencrypted PrivateKeyInfo with the embedded RFC 5915
    ///   ECPrivateKey, including the public point.
    /// </summary>
    public static byte[] ExportPkcs8(ECDsa key)
    {
        ECParameters p = key.ExportParameters(true);
        // The embedded public point [1] is always written: imports require it.
        byte[] point = new byte[66];
        point[0] = 0x00;
        point[1] = 0x04;
        Buffer.BlockCopy(Pad32(p.Q.X), 0, point, 2, 32);
        Buffer.BlockCopy(Pad32(p.Q.Y), 0, point, 34, 32);
        byte[] ecPrivateKey = Der.Seq(
            Der.Tlv(0x02, new byte[] { 0x01 }),
            Der.Tlv(0x04, Pad32(p.D)),
            Der.Tlv(0xa1, Der.Tlv(0x03, point)));
        return Der.Seq(
            Der.Tlv(0x02, new byte[] { 0x00 }),
            Der.Seq(Der.Tlv(0x06, OidEcPublicKey), Der.Tlv(0x06, OidP256)),
            Der.Tlv(0x04, ecPrivateKey));
    }

    public static ECDsa ImportPkcs8(byte[] pkcs8)
    {
        Der.Node root = Der.Read(pkcs8, 0, out int end);
        List<Der.Node> outer = Der.Children(pkcs8, root);
        if (root.Tag != 0x30 || outer.Count < 3 || outer[1].Tag != 0x30 || outer[2].Tag != 0x04)
        {
            throw new CryptographicException("private key: not a PKCS#8 PrivateKeyInfo");
        }
        List<Der.Node> algorithm = Der.Children(pkcs8, outer[1]);
        if (algorithm.Count < 2
            || !Der.ValueEquals(pkcs8, algorithm[0], OidEcPublicKey)
            || !Der.ValueEquals(pkcs8, algorithm[1], OidP256))
        {
            throw new CryptographicException("private key: not an EC P-256 key");
        }
        // The OCTET STRING's contents are parsed as their own DER element, the nested
        // ECPrivateKey.
        Der.Node inner = Der.Read(pkcs8, outer[2].Offset, out end);
        var innerValues = Der.Children(pkcs8, inner);
        if (innerValues.Count < 2 || innerValues[1].Tag != 0x04)
        {
            throw new CryptographicException("private key: bad ECPrivateKey");
        }
        var d = new byte[innerValues[1].Length];
        Buffer.BlockCopy(pkcs8, innerValues[1].Offset, d, 0, d.Length);
        // Pad32 left-pads a short scalar and strips leading zero bytes from a longer one, so D
        // always becomes 32 bytes.
        d = Pad32(d);
        byte[] x = null, y = null;
        foreach (Der.Node f in innerValues.Skip(2))
        {
            // [1] publicKey BIT STRING :66 00 04 <x> <y>
            if (f.Tag == 0xa1)
            {
                Der.Node bitStr = Der.Read(pkcs8, f.Offset, out end);
                // Only an uncompressed point of the exact length is taken; any other [1] leaves x
                // null and fails just below.
                if (bitStr.Length == 66 && pkcs8[bitStr.Offset + 1] == 0x04)
                {
                    x = new byte[32];
                    y = new byte[32];
                    Buffer.BlockCopy(pkcs8, bitStr.Offset + 2, x, 0, 32);
                    Buffer.BlockCopy(pkcs8, bitStr.Offset + 34, y, 0, 32);
                }
            }
        }
        if (x == null)
        {
            throw new CryptographicException(
                "private key: the public point is missing (re-export with the public key)");
        }
        var ecdsa = ECDsa.Create();
        ecdsa.ImportParameters(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            D = d,
            Q = new ECPoint { X = x, Y = y },
        });
        return ecdsa;
    }

    /// <summary>Key id: the SHA-256 of the SPKI DER.</summary>
    public static string KeyId(byte[] spki)
    {
        return Sha256Util.Of(spki);
    }

    /// <summary>OpenPGP fingerprint style: 4-char groups.</summary>
    public static string Fingerprint(byte[] spki)
    {
        return FormatFingerprint(KeyId(spki));
    }

    public static string FormatFingerprint(string keyId)
    {
        var sb = new StringBuilder();
        // Groups run from the start, so a 64-character hex id gives sixteen groups of four.
        for (int i = 0; i < keyId.Length; i += 4)
        {
            if (i > 0)
            {
                sb.Append(' ');
            }
            sb.Append(keyId, i, Math.Min(4, keyId.Length - i));
        }
        return sb.ToString();
    }

    public static string ToPem(string label, byte[] der)
    {
        string b64 = Convert.ToBase64String(der);
        var sb = new StringBuilder();
        sb.Append("-----BEGIN ").Append(label).Append("-----\n");
        for (int i = 0; i < b64.Length; i += 64)
        {
            // Base64 lines are wrapped at 64 characters with LF endings, as openssl writes them.
            sb.Append(b64, i, Math.Min(64, b64.Length - i)).Append('\n');
        }
        sb.Append("-----END ").Append(label).Append("-----\n");
        return sb.ToString();
    }

    public static byte[] FromPem(string pem, string label)
    {
        string begin = "-----BEGIN " + label + "-----";
        string end = "-----END " + label + "-----";
        int start = pem.IndexOf(begin, StringComparison.Ordinal);
        // Only the first BEGIN and the first END are used; an END that comes before the BEGIN is
        // treated as not found.
        int stop = pem.IndexOf(end, StringComparison.Ordinal);
        if (start < 0 || stop < start)
        {
            throw new CryptographicException("PEM block '" + label + "' not found");
        }
        string body = pem.Substring(start + begin.Length, stop - start - begin.Length);
        // Whitespace inside the body is dropped, so CRLF and indented PEM decode the same way; any
        // other stray character makes the base64 decode throw.
        return Convert.FromBase64String(new string(body.Where(c => !char.IsWhiteSpace(c)).ToArray()));
    }

    /// <summary>True when the text carries a block with exactly this label.</summary>
    public static bool HasPem(string pem, string label)
    {
        return pem.IndexOf("-----BEGIN " + label + "-----", StringComparison.Ordinal) >= 0;
    }

    public static ECDsa ImportPublicPem(string pem)
    {
        return ImportSpki(FromPem(pem, "PUBLIC KEY"));
    }

    /// <summary>
    ///   The raw SPKI DER inside a "PUBLIC KEY" PEM block - the bytes
    ///   <see cref="KeyId"/> hashes.
    /// </summary>
    public static byte[] SpkiFromPublicPem(string pem)
    {
        return FromPem(pem, "PUBLIC KEY");
    }

    private static byte[] Pad32(byte[] v)
    {
        if (v.Length == 32)
        {
            return v;
        }
        // A longer value is accepted only if its extra leading bytes are zero, as with an INTEGER
        // carrying a sign byte.
        if (v.Length > 32)
        {
            int shift = v.Length - 32;
            if (v.Take(shift).Any(x => x != 0))
            {
                throw new CryptographicException("value longer than 32 bytes");
            }
            return v.Skip(shift).ToArray();
        }
        var p = new byte[32];
        Buffer.BlockCopy(v, 0, p, 32 - v.Length, v.Length);
        return p;
    }
}

/// <summary>
///   Minimal DER reader/writer, just enough for SubjectPublicKeyInfo and
///   PKCS#8 PrivateKeyInfo (definite lengths, SEQUENCE/INTEGER/BIT
///   STRING/OCTET STRING/OID only - no BCL dependency on any ASN.1 parser).
/// </summary>
internal static class Der
{
    internal struct Node
    {
        public byte Tag;
        public int Offset; // of the value bytes
        public int Length; // of the value bytes
    }

    internal static Node Read(byte[] b, int pos, out int end)
    {
        if (pos + 2 > b.Length)
        {
            throw new CryptographicException("DER: truncated");
        }
        byte tag = b[pos++];
        int len = b[pos++];
        if (len >= 0x80)
        {
            int n = len & 0x7f;
            // Long-form lengths are limited to three bytes, so len stays under 2^24 and cannot
            // overflow an int.
            if (n == 0 || n > 3 || pos + n > b.Length)
            {
                throw new CryptographicException("DER: bad length");
            }
            len = 0;
            for (int i = 0; i < n; i++)
            {
                len = (len << 8) | b[pos++];
            }
        }
        if (pos + len > b.Length)
        {
            throw new CryptographicException("DER: truncated value");
        }
        end = pos + len;
        return new Node { Tag = tag, Offset = pos, Length = len };
    }

    internal static List<Node> Children(byte[] b, Node parent)
    {
        var nodes = new List<Node>();
        int pos = parent.Offset;
        int stop = parent.Offset + parent.Length;
        while (pos < stop)
        {
            // Each child starts where the previous one ended; a child that runs past the parent
            // stops the loop with pos past stop and is refused below.
            nodes.Add(Read(b, pos, out pos));
        }
        if (pos != stop)
        {
            throw new CryptographicException("DER: child overruns parent");
        }
        return nodes;
    }

    internal static bool ValueEquals(byte[] b, Node n, byte[] expected)
    {
        if (n.Length != expected.Length)
        {
            return false;
        }
        for (int i = 0; i < expected.Length; i++)
        {
            if (b[n.Offset + i] != expected[i])
            {
                return false;
            }
        }
        return true;
    }

    internal static byte[] Tlv(byte tag, byte[] value)
    {
        using (var ms = new MemoryStream())
        {
            ms.WriteByte(tag);
            int len = value.Length;
            // Lengths up to 0xFFFF are written in minimal DER form; longer values are never
            // produced by these key structures.
            if (len < 0x80)
            {
                ms.WriteByte((byte)len);
            }
            else if (len < 0x100)
            {
                ms.WriteByte(0x81);
                ms.WriteByte((byte)len);
            }
            else
            {
                ms.WriteByte(0x82);
                ms.WriteByte((byte)(len >> 8));
                ms.WriteByte((byte)len);
            }
            ms.Write(value, 0, value.Length);
            return ms.ToArray();
        }
    }

    internal static byte[] Seq(params byte[][] items)
    {
        return Tlv(0x30, items.SelectMany(x => x).ToArray());
    }
}
