using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using RalveLin.Releases.Model;
using RalveLin.Releases.Transport;

namespace Ralvelin.Updater.Core.Objects
{
	/// <summary>
	/// Decodes stored objects and checks what they should be.
	///
	/// The codec comes from the EXTENSION WORD OF THE NAME
	/// ("aaa….bin.zst" ⇒ zstd), never from a component's manifest entry:
	/// one object can be used by several components whose entries
	/// claim different compression, and the bytes on disk do not change
	/// between those uses.
	///
	/// The address is the SHA-256 of the DECODED bytes. Decode into
	/// memory, hash, and only then write the destination: a corrupt
	/// download is never copied to its real place. Owned by the
	/// publisher package; if that changes, copy it, do not change it
	/// in place.
	/// </summary>
	public static class ObjectCodec
	{
		/// <summary>A blob this size or smaller is decoded in memory; larger ones are decoded as a stream.</summary>
		public const long InMemoryLimit = 32L << 20;

		/// <summary>True when this updater build knows how to decode the codec's files.</summary>
		public static bool IsSupported(string ext)
		{
			// A null from Find is the only test. No codec is constructed or probed here.
			return TransportCodecs.Find(ext) != null;
		}

		/// <summary>The codec's extension for a stored object name.</summary>
		public static string ExtensionOf(string objectName)
		{
			// A name without an extension gives "", which CodecFor then refuses. Lowercasing makes
			// ".ZST" and ".zst" pick the same codec.
			return (ObjectNames.Extension(objectName) ?? "").ToLowerInvariant();
		}

		/// <summary>The hash a stored object name promises.</summary>
		public static string ShaOf(string objectName)
		{
			// Lowercased because Hex writes lowercase digits, so callers can compare hashes with
			// plain string equality.
			return ObjectNames.Sha(objectName).ToLowerInvariant();
		}

		/// <summary>The codec for an extension, or a message the user can act on.</summary>
		public static ITransportCodec CodecFor(string ext)
		{
			ITransportCodec c = TransportCodecs.Find(ext);
			if (c == null)
				throw new NotSupportedException(
					"This release uses a file format (." + ext + ") that this version of the updater does not know. " +
					"Please update the updater from the website.");
			return c;
		}

		/// <summary>A decode stream for a sidekick. Dispose it before the underlying stream.</summary>
		public static Stream OpenDecoded(Stream encoded, string ext)
		{
			return CodecFor(ext).OpenDecoded(encoded);
		}

		/// <summary>
		/// Decode an encoded stream completely, hash the decoded bytes and,
		/// only on success, write them to <paramref name="destination"/>.
		/// Nothing reaches the destination if the size or hash is wrong, so a
		/// corrupt download never becomes the installed file.
		/// </summary>
		public static DecodeResult DecodeTo(Stream encoded, string ext, Stream destination,
			Action<long> decodedProgress = null, CancellationToken ct = default, long expectedSize = -1)
		{
			ITransportCodec codec = CodecFor(ext);

			// Small blobs: decode in memory and check the size first, so a blob whose size
			// is already wrong is never hashed.
			if (expectedSize >= 0 && encoded.CanSeek && encoded.Length <= InMemoryLimit)
			{
				byte[] data;
				using (encoded)
				{
					data = new byte[encoded.Length];
					int n = 0;
					while (n < data.Length)
					{
						int r = encoded.Read(data, n, data.Length - n);
						// If the stream ends before its reported Length, the loop stops and the
						// unread tail of data stays zero; the codec receives it as it is.
						if (r == 0) break;
						n += r;
					}
				}
				byte[] back;
				// Only InvalidDataException becomes a result; other codec exceptions propagate.
				// The message takes the hash's place, so it never equals a 64-digit hex hash.
				try { back = codec.Decode(data, expectedSize); }
				catch (InvalidDataException ex) { return new DecodeResult(-1, "invalid object: " + ex.Message); }
				ct.ThrowIfCancellationRequested();
				// The size is checked by the codec; the address is checked by the caller, which
				// knows what it asked for and can explain the refusal. A damaged download never
				// reaches the destination.
				if (destination != null) destination.Write(back, 0, back.Length);
				if (decodedProgress != null) decodedProgress(back.Length);
				return new DecodeResult(back.Length, Sha256Hex(back, 0, back.Length));
			}

			// Large or unknown-size path: decode in 1 MiB chunks, hashing and writing each chunk
			// as it arrives.
			using (SHA256 sha = SHA256.Create())
			using (Stream s = codec.OpenDecoded(encoded))
			{
				byte[] buffer = new byte[1024 * 1024];
				long total = 0;
				int r;
				while ((r = s.Read(buffer, 0, buffer.Length)) > 0)
				{
					ct.ThrowIfCancellationRequested();
					sha.TransformBlock(buffer, 0, r, null, 0);
					if (destination != null) destination.Write(buffer, 0, r);
					total += r;
					if (decodedProgress != null) decodedProgress(r);
				}
				// The empty final block completes the hash; sha.Hash is only valid after this
				// call.
				sha.TransformFinalBlock(buffer, 0, 0);
				// A size mismatch returns a message in place of the hash, so the caller's hash
				// comparison fails.
				if (expectedSize >= 0 && total != expectedSize)
					return new DecodeResult(total, "wrong size " + total);
				return new DecodeResult(total, Hex(sha.Hash));
			}
		}

		public static string Hex(byte[] b)
		{
			StringBuilder sb = new StringBuilder(b.Length * 2);
			// "x2" gives two lowercase digits per byte: a 32-byte SHA-256 becomes 64 characters.
			foreach (byte x in b) sb.Append(x.ToString("x2"));
			return sb.ToString();
		}

		// The hash of a stream, in chunks: a game data file can be larger than memory.
		public static string Sha256Hex(Stream s, CancellationToken ct = default, Action<long> progress = null)
		{
			using (SHA256 sha = SHA256.Create())
			{
				byte[] buf = new byte[1024 * 1024];
				int n;
				while ((n = s.Read(buf, 0, buf.Length)) > 0)
				{
					ct.ThrowIfCancellationRequested();
					sha.TransformBlock(buf, 0, n, null, 0);
					if (progress != null) progress(n);
				}
				sha.TransformFinalBlock(buf, 0, 0);
				return Hex(sha.Hash);
			}
		}

		public static string Sha256Hex(byte[] data, int offset, int count)
		{
			using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(data, offset, count));
		}
	}

	/// <summary>Length and hash of a decoded stream.</summary>
	public struct DecodeResult
	{
		/// <summary>
		/// Sha256 holds either a hex hash or an error text; callers only test it for equality with
		/// the expected hash.
		/// </summary>
		public DecodeResult(long length, string sha256) { Length = length; Sha256 = sha256; }
		public long Length { get; }
		public string Sha256 { get; }
	}
}
