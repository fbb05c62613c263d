/*
 * Reads back the chunked AES-GCM format that BackupEncryptingStream writes and exposes the
 * plaintext as a forward-only read stream. The first read consumes a 12-byte header of magic bytes
 * followed by an 8-byte nonce prefix. After that, each FillAsync call reads one frame (a 4-byte
 * little-endian length, that many ciphertext bytes and a 16-byte tag), authenticates it and
 * refills the plaintext buffer, which Read and ReadAsync then drain. A per-chunk counter feeds
 * both the nonce and the associated data. Only a sealed zero-length chunk ends the stream; input
 * that runs out earlier throws.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Zenvavel.Framework.Infrastructure.Backups;

public sealed class BackupDecryptingStream : Stream
{
	private const int TagSize = 16;
	private const int NonceSize = 12;
	private const int AssociatedDataSize = 12;
	private const int HeaderSize = 12;

	/// <summary>
	/// Filled from the header on first read; until then it holds zeros and is never used.
	/// </summary>
	private readonly byte[] _noncePrefix = new byte[8];

	private readonly Stream _inner;
	private readonly bool _leaveOpen;
	private readonly AesGcm _aes;
	private readonly int _chunkSize;

	/// <summary>
	/// _plain holds the current decrypted chunk; bytes from _plainOffset up to _plainCount are
	/// still unread.
	/// </summary>
	private byte[]? _plain;
	private byte[]? _frame;
	private int _plainOffset;
	private int _plainCount;
	/// <summary>
	/// Index of the next expected chunk. It must advance in step with the writer's counter, or the
	/// nonce and associated data will not match.
	/// </summary>
	private uint _counter;
	private bool _headerRead;
	private bool _finished;
	private bool _disposed;

	public BackupDecryptingStream(Stream inner, BackupCipherKey key, int chunkSize, bool leaveOpen = true)
	{
		ArgumentNullException.ThrowIfNull(inner);
		ArgumentNullException.ThrowIfNull(key);
		// The declared length of every chunk is later checked against this same size, so both ends
		// must use one chunkSize.
		ArgumentOutOfRangeException.ThrowIfLessThan(chunkSize, 4096);

		_inner = inner;
		_leaveOpen = leaveOpen;
		_chunkSize = chunkSize;
		_aes = new AesGcm(key.ContentKey, TagSize);
		_plain = BackupBufferPool.Rent(chunkSize);
		try
		{
			// The length prefix is read into its own 4-byte array, so the frame only needs room
			// for the ciphertext and the tag.
			_frame = BackupBufferPool.Rent(chunkSize + TagSize);
		}
		catch
		{
			BackupBufferPool.Return(_plain);
			_plain = null;
			_aes.Dispose();
			throw;
		}
	}

	public override bool CanRead => !_disposed;
	public override bool CanSeek => false;
	public override bool CanWrite => false;
	public override long Length => throw new NotSupportedException();

	public override long Position
	{
		get => throw new NotSupportedException();
		set => throw new NotSupportedException();
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		ValidateBufferArguments(buffer, offset, count);
		return Read(buffer.AsSpan(offset, count));
	}

	public override int Read(Span<byte> buffer)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		var plain = _plain ?? throw new ObjectDisposedException(nameof(BackupDecryptingStream));

		if (buffer.IsEmpty)
		{
			return 0;
		}

		// With useAsync false, FillAsync reaches the inner stream only through synchronous Read,
		// so the ValueTask is already finished and GetResult does not block on a pending
		// operation.
		if (!FillAsync(useAsync: false, CancellationToken.None).GetAwaiter().GetResult())
		{
			return 0;
		}

		// The copy is capped by both sizes. For example, with 4096 decrypted bytes and a 1000-byte
		// buffer, four reads return 1000 each and the fifth returns 96; the next read triggers
		// another FillAsync.
		var count = Math.Min(buffer.Length, _plainCount - _plainOffset);
		plain.AsSpan(_plainOffset, count).CopyTo(buffer);
		_plainOffset += count;
		return count;
	}

	public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		var plain = _plain ?? throw new ObjectDisposedException(nameof(BackupDecryptingStream));

		if (buffer.IsEmpty)
		{
			return 0;
		}

		if (!await FillAsync(useAsync: true, cancellationToken).ConfigureAwait(false))
		{
			return 0;
		}

		var count = Math.Min(buffer.Length, _plainCount - _plainOffset);
		plain.AsMemory(_plainOffset, count).CopyTo(buffer);
		_plainOffset += count;
		return count;
	}

	public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
	{
		ValidateBufferArguments(buffer, offset, count);
		return ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
	}

	public override void Flush()
	{
	}

	public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
	public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
	public override void SetLength(long value) => throw new NotSupportedException();

	protected override void Dispose(bool disposing)
	{
		if (_disposed)
		{
			return;
		}

		if (disposing)
		{
			_aes.Dispose();
			ReleaseBuffers();

			// With the default leaveOpen of true, the inner stream stays open for the caller to
			// dispose.
			if (!_leaveOpen)
			{
				_inner.Dispose();
			}
		}

		_disposed = true;
		base.Dispose(disposing);
	}

	public override async ValueTask DisposeAsync()
	{
		if (_disposed)
		{
			return;
		}

		_aes.Dispose();
		ReleaseBuffers();

		if (!_leaveOpen)
		{
			await _inner.DisposeAsync().ConfigureAwait(false);
		}

		_disposed = true;
		GC.SuppressFinalize(this);
	}

	private void ReleaseBuffers()
	{
		BackupBufferPool.Return(_plain);
		BackupBufferPool.Return(_frame);
		_plain = null;
		_frame = null;
	}

	// Pulls and authenticates the next chunk once the current plaintext is used up.
	// Returns false only at a verified end of entry.
	private async ValueTask<bool> FillAsync(bool useAsync, CancellationToken cancellationToken)
	{
		if (_plainOffset < _plainCount)
		{
			return true;
		}

		if (_finished)
		{
			return false;
		}

		var plain = _plain ?? throw new ObjectDisposedException(nameof(BackupDecryptingStream));
		var frame = _frame ?? throw new ObjectDisposedException(nameof(BackupDecryptingStream));

		await EnsureHeaderAsync(useAsync, cancellationToken).ConfigureAwait(false);

		var lengthPrefix = new byte[4];
		await ReadExactAsync(lengthPrefix, 0, lengthPrefix.Length, useAsync, cancellationToken).ConfigureAwait(false);
		var declaredLength = BinaryPrimitives.ReadInt32LittleEndian(lengthPrefix);

		// Rejecting lengths above _chunkSize keeps declaredLength + TagSize within the rented
		// frame. For example, with chunkSize 4096, a declared 5000 throws before any payload is
		// read.
		if (declaredLength < 0 || declaredLength > _chunkSize)
		{
			throw new CryptographicException("The encrypted archive entry declares an invalid chunk length.");
		}

		await ReadExactAsync(frame, 0, declaredLength + TagSize, useAsync, cancellationToken).ConfigureAwait(false);

		Span<byte> nonce = stackalloc byte[NonceSize];
		Span<byte> aad = stackalloc byte[AssociatedDataSize];
		// Both the chunk index and the declared length go into these inputs, so a frame is only
		// accepted at the position and length under which it was sealed.
		BackupCrypto.BuildNonce(_noncePrefix, _counter, nonce);
		BackupCrypto.BuildAssociatedData(_counter, declaredLength, aad);

		try
		{
			_aes.Decrypt(
				nonce,
				ciphertext: frame.AsSpan(0, declaredLength),
				tag: frame.AsSpan(declaredLength, TagSize),
				plaintext: plain.AsSpan(0, declaredLength),
				associatedData: aad);
		}
		catch (CryptographicException inner)
		{
			// Deliberately not AuthenticationTagMismatchException: the wrong-passphrase
			// and tampered-ciphertext cases must stay indistinguishable to the caller.
			throw new CryptographicException(
				"The encrypted archive entry failed authentication; the passphrase is wrong or the archive was modified.",
				inner);
		}

		// The counter advances only after a successful check, so a failed frame leaves no partial
		// state behind for the next call.
		_counter++;
		_plainOffset = 0;
		_plainCount = declaredLength;

		if (declaredLength == 0)
		{
			// The authenticated terminator. Reaching here means the whole entry was read.
			_finished = true;
			return false;
		}

		return true;
	}

	private async ValueTask EnsureHeaderAsync(bool useAsync, CancellationToken cancellationToken)
	{
		if (_headerRead)
		{
			return;
		}

		// Header reading runs once per stream, before the first length prefix.
		_headerRead = true;

		var header = new byte[HeaderSize];
		await ReadExactAsync(header, 0, header.Length, useAsync, cancellationToken).ConfigureAwait(false);

		if (!header.AsSpan(0, BackupCrypto.Magic.Length).SequenceEqual(BackupCrypto.Magic))
		{
			throw new CryptographicException("The archive entry is not in the expected encrypted format.");
		}

		// The 8 bytes after the magic become the nonce prefix for every later chunk.
		header.AsSpan(BackupCrypto.Magic.Length, 8).CopyTo(_noncePrefix);
	}

	// Stream.Read is allowed to return fewer bytes than asked, so a short read is the
	// norm rather than an error. Running out of bytes mid-frame, though, means the
	// archive is truncated and must not be mistaken for a clean end of entry.
	private async ValueTask ReadExactAsync(
		byte[] buffer,
		int offset,
		int count,
		bool useAsync,
		CancellationToken cancellationToken)
	{
		var read = 0;
		// Loops until count bytes arrive, adding each partial read to the running offset.
		while (read < count)
		{
			var chunk = useAsync
				? await _inner.ReadAsync(buffer.AsMemory(offset + read, count - read), cancellationToken).ConfigureAwait(false)
				: _inner.Read(buffer, offset + read, count - read);

			if (chunk == 0)
			{
				throw new CryptographicException("The encrypted archive entry ended before its final chunk.");
			}

			read += chunk;
		}
	}
}
