/*
 * Encrypts whatever is written to it into the chunked AES-GCM format that BackupDecryptingStream
 * reads. Written bytes collect in a plaintext buffer. Each time the buffer holds exactly chunkSize
 * bytes, WriteChunk seals it into a frame (4-byte length, ciphertext, 16-byte tag) and writes that
 * frame to the inner stream. Before the first frame, the stream writes a single header of magic
 * bytes and the random nonce prefix. Disposing completes the output by sealing any partial chunk
 * and then a zero-length terminator; without disposal the reader rejects the output as truncated.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Zenvavel.Framework.Infrastructure.Backups;

public sealed class BackupEncryptingStream : Stream
{
	private const int TagSize = 16;
	private const int NonceSize = 12;
	private const int AssociatedDataSize = 12;
	private const int HeaderSize = 12;

	// 8 random bytes are the fixed portion of every chunk nonce. They are public:
	// they are written in the header, and freshness comes from the chunk counter,
	// never from keeping this secret or from sharing it across streams.
	private readonly byte[] _noncePrefix = RandomNumberGenerator.GetBytes(8);

	private readonly Stream _inner;
	private readonly bool _leaveOpen;
	private readonly AesGcm _aes;
	private readonly int _chunkSize;

	private byte[]? _plain;
	private byte[]? _frame;
	/// <summary>
	/// Number of plaintext bytes buffered but not yet sealed; always below _chunkSize between
	/// calls.
	/// </summary>
	private int _plainCount;
	private uint _counter;
	private bool _headerWritten;
	private bool _completed;
	private bool _disposed;

	public BackupEncryptingStream(Stream inner, BackupCipherKey key, int chunkSize, bool leaveOpen = true)
	{
		ArgumentNullException.ThrowIfNull(inner);
		ArgumentNullException.ThrowIfNull(key);
		ArgumentOutOfRangeException.ThrowIfLessThan(chunkSize, 4096);

		_inner = inner;
		_leaveOpen = leaveOpen;
		_chunkSize = chunkSize;
		_aes = new AesGcm(key.ContentKey, TagSize);
		_plain = BackupBufferPool.Rent(chunkSize);
		try
		{
			// Unlike the reader, the writer builds the length prefix inside the frame, so the
			// frame needs 4 extra bytes.
			_frame = BackupBufferPool.Rent((4 + chunkSize) + TagSize);
		}
		catch
		{
			BackupBufferPool.Return(_plain);
			_plain = null;
			_aes.Dispose();
			throw;
		}
	}

	public override bool CanRead => false;
	public override bool CanSeek => false;
	public override bool CanWrite => !_disposed;
	public override long Length => throw new NotSupportedException();

	public override long Position
	{
		get => throw new NotSupportedException();
		set => throw new NotSupportedException();
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		ValidateBufferArguments(buffer, offset, count);
		Write(buffer.AsSpan(offset, count));
	}

	public override void Write(ReadOnlySpan<byte> buffer)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		var plain = _plain ?? throw new ObjectDisposedException(nameof(BackupEncryptingStream));

		// The synchronous path reaches only _inner.Write, so the ValueTask is already finished
		// when GetResult is called.
		EnsureHeader(useAsync: false, CancellationToken.None).GetAwaiter().GetResult();
		while (!buffer.IsEmpty)
		{
			var room = _chunkSize - _plainCount;
			var take = Math.Min(room, buffer.Length);
			buffer[..take].CopyTo(plain.AsSpan(_plainCount));
			_plainCount += take;
			buffer = buffer[take..];

			// A chunk is sealed only when the buffer is exactly full, and the remainder waits for
			// a later write or completion. For example, with chunkSize 4096, writing 10000 bytes
			// seals two chunks and keeps 1808 buffered.
			if (_plainCount == _chunkSize)
			{
				WriteChunk(finalCount: _plainCount, useAsync: false, CancellationToken.None).GetAwaiter().GetResult();
			}
		}
	}

	public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		var plain = _plain ?? throw new ObjectDisposedException(nameof(BackupEncryptingStream));

		await EnsureHeader(useAsync: true, cancellationToken).ConfigureAwait(false);
		while (!buffer.IsEmpty)
		{
			var room = _chunkSize - _plainCount;
			var take = Math.Min(room, buffer.Length);
			buffer[..take].CopyTo(plain.AsMemory(_plainCount));
			_plainCount += take;
			buffer = buffer[take..];

			if (_plainCount == _chunkSize)
			{
				await WriteChunk(finalCount: _plainCount, useAsync: true, cancellationToken).ConfigureAwait(false);
			}
		}
	}

	public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
	{
		ValidateBufferArguments(buffer, offset, count);
		return WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
	}

	/// <summary>
	/// Flush passes through to the inner stream only. Buffered plaintext is not sealed until the
	/// buffer fills or the stream is disposed.
	/// </summary>
	public override void Flush() => _inner.Flush();
	public override Task FlushAsync(CancellationToken cancellationToken) => _inner.FlushAsync(cancellationToken);

	public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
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
			try
			{
				// Disposal writes the trailing chunks, so exceptions from the inner stream can
				// surface here. The finally block still releases the key and the buffers.
				CompleteAsync(useAsync: false, CancellationToken.None).GetAwaiter().GetResult();
			}
			finally
			{
				_aes.Dispose();
				ReleaseBuffers();
				_disposed = true;

				if (!_leaveOpen)
				{
					_inner.Dispose();
				}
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

		try
		{
			await CompleteAsync(useAsync: true, CancellationToken.None).ConfigureAwait(false);
		}
		finally
		{
			_aes.Dispose();
			ReleaseBuffers();

			if (!_leaveOpen)
			{
				await _inner.DisposeAsync().ConfigureAwait(false);
			}

			_disposed = true;
		}

		GC.SuppressFinalize(this);
	}

	private void ReleaseBuffers()
	{
		BackupBufferPool.Return(_plain);
		BackupBufferPool.Return(_frame);
		_plain = null;
		_frame = null;
	}

	private async ValueTask CompleteAsync(bool useAsync, CancellationToken cancellationToken)
	{
		if (_completed)
		{
			return;
		}

		// The flag is set before any writing, so completion runs at most once per stream, even if
		// it throws.
		_completed = true;

		await EnsureHeader(useAsync, cancellationToken).ConfigureAwait(false);

		// If the total written is an exact multiple of chunkSize, for example 8192 with chunkSize
		// 4096, nothing is pending and only the terminator follows. An empty stream produces just
		// a header and a terminator.
		if (_plainCount > 0)
		{
			await WriteChunk(finalCount: _plainCount, useAsync, cancellationToken).ConfigureAwait(false);
		}

		// The terminator is itself a sealed zero-length chunk. Without it a reader
		// cannot tell a complete archive from one the attacker cut off.
		await WriteChunk(finalCount: 0, useAsync, cancellationToken).ConfigureAwait(false);
	}

	private async ValueTask EnsureHeader(bool useAsync, CancellationToken cancellationToken)
	{
		if (_headerWritten)
		{
			return;
		}

		_headerWritten = true;

		var header = new byte[HeaderSize];
		BackupCrypto.Magic.CopyTo(header);
		_noncePrefix.CopyTo(header.AsSpan(BackupCrypto.Magic.Length));

		await WriteInner(header, 0, header.Length, useAsync, cancellationToken).ConfigureAwait(false);
	}

	private async ValueTask WriteChunk(int finalCount, bool useAsync, CancellationToken cancellationToken)
	{
		var plain = _plain ?? throw new ObjectDisposedException(nameof(BackupEncryptingStream));
		var frame = _frame ?? throw new ObjectDisposedException(nameof(BackupEncryptingStream));

		if (_counter == uint.MaxValue)
		{
			// Re-using a nonce would be catastrophic. Unreachable in practice: the
			// counter is 32 bits and the chunk size is at least 4 KiB.
			throw new CryptographicException("The archive entry is too large to encrypt: its chunk counter would wrap.");
		}

		Span<byte> nonce = stackalloc byte[NonceSize];
		Span<byte> aad = stackalloc byte[AssociatedDataSize];
		BackupCrypto.BuildNonce(_noncePrefix, _counter, nonce);
		// The declared length goes into the associated data, which matches what the reader
		// rebuilds from the length prefix it reads.
		BackupCrypto.BuildAssociatedData(_counter, finalCount, aad);

		BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(0, 4), finalCount);

		// Sealing directly into the frame buffer means no transient ciphertext
		// buffer – only the plaintext chunk and the frame are ever used.
		_aes.Encrypt(
			nonce,
			plain.AsSpan(0, finalCount),
			ciphertext: frame.AsSpan(4, finalCount),
			tag: frame.AsSpan(4 + finalCount, TagSize),
			associatedData: aad);

		// The counter advances as soon as the chunk is sealed, before the frame is written out, so
		// a later chunk never reuses this nonce even if the write fails.
		_counter++;
		_plainCount = 0;

		// Frame size is prefix plus ciphertext plus tag. For example, a 1808-byte chunk gives 1828
		// bytes, and the terminator gives 20.
		var frameLength = 4 + finalCount + TagSize;
		await WriteInner(frame, 0, frameLength, useAsync, cancellationToken).ConfigureAwait(false);
	}

	private async ValueTask WriteInner(
		byte[] buffer,
		int offset,
		int count,
		bool useAsync,
		CancellationToken cancellationToken)
	{
		if (useAsync)
		{
			await _inner.WriteAsync(buffer.AsMemory(offset, count), cancellationToken).ConfigureAwait(false);
		}
		else
		{
			_inner.Write(buffer, offset, count);
		}
	}
}
