using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Ralvelin.Updater.Core.IO;
using Ralvelin.Updater.Core.Logging;
using Ralvelin.Updater.Core.Model;
using Ralvelin.Updater.Core.Net;

namespace Ralvelin.Updater.Core.Objects
{
	/// <summary>
	/// The local object cache:
	///
	///   &lt;cache&gt;\objects\&lt;aa&gt;\&lt;name&gt;       final: encoded AND hash-verified
	///   &lt;cache&gt;\objects\&lt;aa&gt;\&lt;name&gt;.part  encoded bytes, resumable
	///
	/// HttpFetcher downloads the encoded file into the .part path, so it
	/// resumes across runs. ObjectCodec decodes the .part and checks the hash;
	/// only a verified result may appear under the final name, and that
	/// happens with a move on the same volume — no copy window in
	/// which the file exists but is not verified.
	///
	/// A corrupt download deletes the .part file and gets one fresh try;
	/// after that the operation fails with CorruptObjectException.
	/// </summary>
	public sealed class ObjectStore
	{
		private readonly UpdaterPaths _paths;
		private readonly IFileSystem _fs;
		private readonly HttpFetcher _fetch;
		private readonly IUpdaterLog _log;

		public ObjectStore(UpdaterPaths paths, IFileSystem fs, HttpFetcher fetch, IUpdaterLog log)
		{
			_paths = paths; _fs = fs; _fetch = fetch; _log = log;
		}

		/// <summary>The verified object's path (the final name; not necessarily existing).</summary>
		public string PathOf(string objectName) { return _paths.CachedObjectPath(objectName); }

		/// <summary>
		/// Only the final name counts; a .part file never makes this true.
		/// </summary>
		public bool Has(string objectName) { return _fs.FileExists(PathOf(objectName)); }

		/// <summary>Bytes already downloaded for this object (0 if no .part file).</summary>
		public long PartialBytes(string objectName)
		{
			string part = PathOf(objectName) + ".part";
			// The resume offset comes from the .part length alone; its content is not checked
			// until decode.
			return _fs.FileExists(part) ? _fs.GetFileLength(part) : 0;
		}

		/// <summary>
		/// Make the verified object present at its final name. Progress is
		/// reported as encoded bytes received (resume included); when a bad
		/// download is discarded and re-fetched, the received counter restarts
		/// from zero, and the caller is responsible for knowing that.
		/// </summary>
		public async Task EnsureAsync(Uri uri, string objectName, long objectSize,
			Action<long> progress, CancellationToken ct, long decodedSize = -1)
		{
			string final = PathOf(objectName);
			// The final name is only ever produced by a verified move, so its existence is taken
			// as verification.
			if (_fs.FileExists(final)) return; // already verified; nothing to do

			string ext = ObjectCodec.ExtensionOf(objectName);
			// The result is discarded on purpose: an unknown extension throws
			// NotSupportedException before any byte is fetched.
			ObjectCodec.CodecFor(ext); // refuse a codec we cannot decode before downloading
			string expected = ObjectCodec.ShaOf(objectName);

			_fs.CreateDirectory(Path.GetDirectoryName(final));
			string part = final + ".part";

			int round = 1;
			while (true)
			{
				// Continues whatever the .part already holds, including bytes from an earlier run.
				await _fetch.DownloadResumableAsync(uri, part, objectSize, progress, ct).ConfigureAwait(false);

				DecodeResult hashed;
				try
				{
					using (Stream enc = _fs.OpenRead(part))
						hashed = ObjectCodec.DecodeTo(enc, ext, null, null, ct, decodedSize);
				}
				catch (Exception ex) when (!(ex is OperationCanceledException)
					&& !(ex is IOException && IsDiskError(ex)))
				{
					// A damaged or truncated download is retried like a bad decode: one fresh
					// try from the beginning, then a precise refusal. Disk errors are not
					// decode errors; they propagate so the caller reports them truthfully.
					hashed = new DecodeResult(-1, "undecodable: " + ex.Message);
				}
				// A mismatch is either a different hash or an error text; both land in the discard
				// branch below.
				if (hashed.Sha256 == expected)
				{
					// Another run may have placed the verified file meanwhile; then the duplicate
					// .part is simply removed.
					if (_fs.FileExists(final))
						_fs.DeleteFile(part);
					else
						_fs.MoveFile(part, final);
					return;
				}

				// Not the promised bytes: never let the wrong thing become the file.
				_fs.DeleteFile(part);
				// A negative amount tells the progress receiver to subtract what it counted for
				// this object.
				if (progress != null) progress(-objectSize); // the received counter starts over

				// Round 1 failing leads to one re-download; round 2 failing throws. No object is
				// downloaded more than twice.
				if (round >= 2)
					throw new CorruptObjectException(
						"The file " + objectName.Substring(0, 12) + "… arrived damaged twice (expected SHA-256 " +
						expected.Substring(0, 12) + "…, got " + Short(hashed.Sha256) + "). Nothing was installed. " +
						"Try again later; if it keeps happening, send your log to support.");

				if (_log != null)
					_log.Write(LogLevel.Warn, "Object " + objectName.Substring(0, 12) + "… failed its SHA-256 check (" +
						Short(hashed.Sha256) + "); downloading it again.");
				round++;
			}
		}

		/// <summary>
		/// Store a small object into the cache, verified, without a resumable download.
		/// Used for the chunk lists.
		/// </summary>
		public async Task EnsureSmallAsync(Uri uri, string objectName, CancellationToken ct)
		{
			string final = PathOf(objectName);
			if (_fs.FileExists(final)) return;

			int round = 1;
			while (true)
			{
				// The whole body is held in memory, capped at 64L << 20 = 67,108,864 bytes.
				byte[] enc = await _fetch.GetBytesAsync(uri, ct, false, 64L << 20).ConfigureAwait(false);

				DecodeResult r;
				// No expected size is passed, so this always takes the streaming path.
				try { r = ObjectCodec.DecodeTo(new MemoryStream(enc), ObjectCodec.ExtensionOf(objectName), null, null, ct); }
				catch (Exception ex) when (!(ex is OperationCanceledException)) { r = new DecodeResult(-1, "undecodable: " + ex.Message); }

				// The encoded bytes are stored, not the decoded ones, matching what DecodeVerified
				// later reads.
				if (r.Sha256 == ObjectCodec.ShaOf(objectName))
				{
					// Written whole: a small file, the whole download already succeeded.
					_fs.CreateDirectory(Path.GetDirectoryName(final));
					using (Stream o = _fs.OpenWrite(final + ".part", append: false)) o.Write(enc, 0, enc.Length);
					if (!_fs.FileExists(final)) _fs.MoveFile(final + ".part", final);
					else _fs.DeleteFile(final + ".part");
					return;
				}
				if (round >= 2)
					throw new CorruptObjectException(
						"The chunk list " + objectName.Substring(0, 12) + "… arrived damaged twice. Nothing was installed.");
				if (_log != null) _log.Write(LogLevel.Warn, "Chunk list " + objectName.Substring(0, 12) + "… failed its check; downloading it again.");
				round++;
			}
		}

		/// <summary>
		/// Strings over 20 characters, such as a 64-digit hash, become their first 12 plus "…";
		/// shorter error texts stay whole; null becomes "?".
		/// </summary>
		private static string Short(string s) { return s == null ? "?" : (s.Length > 20 ? s.Substring(0, 12) + "…" : s); }

		private static bool IsDiskError(Exception ex) { return ex.HResult == unchecked((int)0x80070070) || ex.HResult == unchecked((int)0x80070027); }

		/// <summary>
		/// Decode a verified-present object and give its decoded bytes to
		/// <paramref name="destination"/>, hashing as it goes. The decoded bytes
		/// are checked against the name again here: the bytes on disk must still be
		/// the bytes that were verified. On a mismatch the cached file is removed,
		/// so the next run downloads it again.
		/// </summary>
		public void DecodeVerified(string objectName, Stream destination, Action<long> progress, CancellationToken ct, long decodedSize = -1)
		{
			string final = PathOf(objectName);
			DecodeResult r;
			using (Stream s = _fs.OpenRead(final))
				r = ObjectCodec.DecodeTo(s, ObjectCodec.ExtensionOf(objectName), destination, progress, ct, decodedSize);
			if (r.Sha256 != ObjectCodec.ShaOf(objectName))
			{
				// A failed delete is ignored; the corruption exception is still thrown.
				try { _fs.DeleteFile(final); } catch (IOException) { }
				throw new CorruptObjectException(
					"A downloaded file was damaged on disk after download (" + objectName.Substring(0, 12) + "…). " +
					"It was removed; run the update again.");
			}
		}

		/// <summary>Decode a verified object into memory (for small files the updater patches itself).</summary>
		public byte[] ReadDecoded(string objectName, CancellationToken ct)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				// decodedSize stays -1 here, so the object is decoded on the streaming path
				// without a size check.
				DecodeVerified(objectName, ms, null, ct);
				return ms.ToArray();
			}
		}

		/// <summary>Delete the cached object; file errors are ignored.</summary>
		public void Delete(string objectName)
		{
			try { _fs.DeleteFile(PathOf(objectName)); }
			catch (IOException) { }
			catch (UnauthorizedAccessException) { }
		}
	}

	public sealed class CorruptObjectException : Exception
	{
		public CorruptObjectException(string message) : base(message) { }
	}
}
