/*
 * Compares the contents of two files read side by side, through one caller-driven Read per call or
 * an async loop over the whole length. FileStreamSet owns both streams and disposes them together.
 * BufferSet pairs two pooled arrays with the byte counts last read into them. Streams are opened
 * read-only while still letting other processes write or delete the files.
 */
using System.Buffers;

namespace Histcopy.Files;

internal class FileStreamSet : IDisposable {
    private readonly FileStream _stream1;
    private readonly FileStream _stream2;

    public FileStreamSet(FileStream stream1, FileStream stream2) {
        this._stream1 = stream1;
        this._stream2 = stream2;
    }

    /// <summary>
    /// If opening the second file throws, the first stream is disposed before rethrowing, so no
    /// handle is left open.
    /// </summary>
    public static FileStreamSet Open(FileInfo file1, FileInfo file2) {
        FileStream? stream1 = null;
        FileStream? stream2 = null;
        try {
            stream1 = new(file1.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            stream2 = new(file2.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        } catch {
            stream1?.Dispose();
            stream2?.Dispose();
            throw;
        }
        return new(stream1, stream2);
    }

    /// <summary>
    /// Both opens run concurrently on the thread pool; on failure, any stream that did open is
    /// disposed before the exception propagates.
    /// </summary>
    public static async Task<FileStreamSet> OpenAsync(FileInfo file1, FileInfo file2) {
        var task1 = Task.Run(() => new FileStream(file1.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        var task2 = Task.Run(() => new FileStream(file2.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        try {
            await Task.WhenAll(task1, task2);
        } catch {
            if (task1.IsCompletedSuccessfully) {
                task1.Result.Dispose();
            }
            if (task2.IsCompletedSuccessfully) {
                task2.Result.Dispose();
            }
            throw;
        }
        return new(task1.Result, task2.Result);
    }

    public void Seek(long offset, SeekOrigin origin) {
        this._stream1.Seek(offset, origin);
        this._stream2.Seek(offset, origin);
    }

    /// <summary>
    /// The caller supplies the buffers and positions both streams, for example through Seek;
    /// differing read counts give spans of different length, which compare unequal.
    /// </summary>
    public bool Equals(int length, BufferSet bufferSet) {
        bufferSet.Length1 = this._stream1.Read(bufferSet.Bytes1, 0, length);
        bufferSet.Length2 = this._stream2.Read(bufferSet.Bytes2, 0, length);
        return bufferSet.Equals();
    }

    /// <summary>
    /// Double-buffered: while the next chunk is read into bufferSet, the previous chunk in
    /// lastBufferSet is compared, then the two swap roles.
    /// </summary>
    public async Task<bool> EqualsAsync(long leftLength, CancellationToken token) {
        Task? task = null;
        BufferSet? bufferSet = null;
        BufferSet? lastBufferSet = null;
        try {
            while (leftLength > 0 && !token.IsCancellationRequested) {
                bufferSet ??= new(BufferSet.Size);

                // With leftLength at 10 MiB the chunks are 4, 4 and 2 MiB.
                var length = (int)Math.Min(BufferSet.Size, leftLength);
                task = Task.WhenAll(
                    Task.Run(async () => bufferSet.Length1 = await this._stream1.ReadAsync(bufferSet.Bytes1.AsMemory(0, length))),
                    Task.Run(async () => bufferSet.Length2 = await this._stream2.ReadAsync(bufferSet.Bytes2.AsMemory(0, length)))
                );

                // Returning here leaves task set, so the finally block waits for the in-flight
                // reads before their buffers go back to the pool.
                if (lastBufferSet != null && !lastBufferSet.Equals()) {
                    return false;
                }

                await task;
                task = null;

                // Taking the larger count keeps the loop going when only one file has ended; zero
                // means both streams are exhausted.
                var readLength = Math.Max(bufferSet.Length1, bufferSet.Length2);
                if (readLength == 0) {
                    break;
                }

                leftLength -= readLength;

                (var temp, lastBufferSet) = (lastBufferSet, bufferSet);
                bufferSet = temp;
            }

            // The last chunk read is only compared after the loop ends.
            if (lastBufferSet != null && !lastBufferSet.Equals()) {
                return false;
            }
        } finally {
            // Awaiting here keeps pooled arrays from being returned while a read still writes into
            // them.
            if (task != null) {
                await task;
            }
            bufferSet?.Dispose();
            lastBufferSet?.Dispose();
        }
        return true;
    }

    public void Dispose() {
        this._stream1.Dispose();
        this._stream2.Dispose();
    }
}

internal class BufferSet : IDisposable {
    /// <summary>
    /// 4 MiB per buffer.
    /// </summary>
    public const int Size = 4 * 1024 * 1024; // バイト

    public readonly byte[] Bytes1;
    public readonly byte[] Bytes2;
    public int Length1;
    public int Length2;

    /// <summary>
    /// Rent can hand out larger arrays than requested, so Length1 and Length2 bound what is
    /// compared.
    /// </summary>
    public BufferSet(int size) {
        this.Bytes1 = ArrayPool<byte>.Shared.Rent(size);
        this.Bytes2 = ArrayPool<byte>.Shared.Rent(size);
    }

    public bool Equals() {
        return this.Bytes1.AsSpan(0, this.Length1).SequenceEqual(this.Bytes2.AsSpan(0, this.Length2));
    }

    /// <summary>
    /// The arrays go back to the shared pool and must not be used after this.
    /// </summary>
    public void Dispose() {
        ArrayPool<byte>.Shared.Return(this.Bytes1);
        ArrayPool<byte>.Shared.Return(this.Bytes2);
    }
}
