/*
 * Stores one chunk of a disk-backed stack as a file of appended records, each a marshaled
 * StackChunkItemHeader of HEADER_SIZE bytes followed by a BinaryFormatter payload. The file is
 * read lazily into an in-memory Stack, so the last record written is the top. Push appends a
 * record and Pop cuts the last one off with SetLength. Each payload's hash is checked against its
 * header on load, and CorruptRecordHandler supplies a replacement item when they differ. MoveTo
 * transfers records to another chunk from either the top or the bottom and rewrites this file to
 * match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;
using Grassfed.MurmurHash3;
using IXRIVIA.Persistence.Common;

namespace IXRIVIA.Persistence.DiskStack
{
    /// <summary>
    /// Mutating methods write the file first and then update the in-memory stack, keeping the two
    /// in step.
    /// </summary>
    public class StackChunk<T> : IDisposable
    {
        /// <summary>
        /// Length in bytes of a record header as laid out by the marshaler; every record on disk
        /// begins with this many bytes.
        /// </summary>
        private static readonly int HEADER_SIZE = Marshal.SizeOf<StackChunkItemHeader>();
        private MurmurHash3 _hasher = new MurmurHash3();
        private BinaryFormatter _formatter = new BinaryFormatter();
        private string _path;
        /// <summary>
        /// Opened lazily by EnsureFileOpen and closed by Unload or Dispose; null means the file is
        /// closed.
        /// </summary>
        private System.IO.FileStream _fs;
        /// <summary>
        /// Null until the file has been read; the top of the stack is the last record in the file.
        /// </summary>
        private Stack<StackItem> _items;

        /// <summary>
        /// Called when a stored hash doesn't match its payload, and its result becomes the item.
        /// Without a handler, loading throws InvalidDataException instead.
        /// </summary>
        public Func<StackChunkItemHeader, byte[], T> CorruptRecordHandler { get; set; }

        /// <summary>
        /// Opens nothing itself: a passed stream is used as is, otherwise the file is opened on
        /// first use.
        /// </summary>
        public StackChunk(string chunkAbsolutePath, System.IO.FileStream fs = null)
        {
            _path = chunkAbsolutePath;
            _fs = fs;
        }

        public IReadOnlyList<StackItem> GetStackItems()
        {
            EnsureLoaded();

            return StackItems;
        }

        public async Task<IReadOnlyList<StackItem>> GetStackItemsAsync()
        {
            await EnsureLoadedAsync();

            return StackItems;
        }

        /// <summary>
        /// Stack&lt;T&gt;.ToArray lists items in pop order, so index 0 is the top. This reads
        /// _items directly and so needs a prior load, such as through GetStackItems.
        /// </summary>
        public IReadOnlyList<StackItem> StackItems => _items.ToArray();

        public bool IsLoaded => _items != null;

        /// <summary>
        /// Drops the cached items and closes the file, so the next access reopens and rereads it.
        /// Needs an open stream.
        /// </summary>
        public void Unload()
        {
            _fs.Flush();
            _fs.Close();
            _fs = null;
            _items = null;
        }

        public async Task UnloadAsync()
        {
            await _fs.FlushAsync();
            _fs.Close();
            _fs = null;
            _items = null;
        }

        /// <summary>
        /// FileShare.Delete lets the file be deleted while it is open, and seeking to the end makes
        /// later writes append.
        /// </summary>
        private void EnsureFileOpen()
        {
            if (_fs == null)
            {
                _fs = System.IO.File.Open(_path, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Delete);
                _fs.Seek(0, System.IO.SeekOrigin.End);
            }
        }

        /// <summary>
        /// The stream is closed before the delete so that this chunk no longer holds the file open.
        /// </summary>
        public void DeletePhysicalChunk()
        {
            Dispose();
            System.IO.File.Delete(_path);
        }

        public T Peek()
        {
            EnsureLoaded();

            if (_items.Count < 1)
            {
                throw new ArgumentOutOfRangeException("sequence contains no elements");
            }

            return _items.Peek().Item;
        }

        public async Task<T> PeekAsync()
        {
            await EnsureLoadedAsync();

            if (_items.Count < 1)
            {
                throw new ArgumentOutOfRangeException("sequence contains no elements");
            }

            return _items.Peek().Item;
        }

        public T Pop()
        {
            EnsureLoaded();

            if (_items.Count < 1)
            {
                throw new ArgumentOutOfRangeException("sequence contains no elements");
            }

            // The top item is the last record in the file, so removing it trims its payload plus
            // header from the end; e.g. a 100-byte payload removes 100 + HEADER_SIZE bytes. The
            // seek keeps the write position at the new end for the next Push.
            var trimLength = _items.Peek().Header.size + HEADER_SIZE;
            _fs.SetLength(_fs.Length - trimLength);
            _fs.Flush();
            _fs.Seek(0, System.IO.SeekOrigin.End);

            return _items.Pop().Item;
        }

        public async Task<T> PopAsync()
        {
            await EnsureLoadedAsync();

            if (_items.Count < 1)
            {
                throw new ArgumentOutOfRangeException("sequence contains no elements");
            }

            var trimLength = _items.Peek().Header.size + HEADER_SIZE;
            _fs.SetLength(_fs.Length - trimLength);
            await _fs.FlushAsync();
            _fs.Seek(0, System.IO.SeekOrigin.End);

            return _items.Pop().Item;
        }

        /// <summary>
        /// Moves count records to otherChunk, keeping their serials. Enumerating the stack yields
        /// the top first, so without inReverse the newest count items move and keep their order.
        /// With inReverse the oldest count items move, and the oldest of them ends up on top of
        /// otherChunk.
        /// </summary>
        public void MoveTo(StackChunk<T> otherChunk, int count, bool inReverse)
        {
            EnsureLoaded();
            var removedItems = inReverse ? _items.Reverse().Take(count) : _items.Take(count);

            // removedItems is a deferred query that is evaluated again by the Sum below. Pushing
            // it in reverse puts its first element on top of otherChunk.
            foreach (var item in removedItems.Reverse())
            {
                if (item.Item != null)
                    otherChunk.Push(item.Item, item.Header.serial);
            }

            var removeLength = removedItems.Sum(item => (item.Header.size + HEADER_SIZE));
            // new Stack pushes items in enumeration order, so both branches list the kept items
            // oldest first and leave the newest on top.
            _items = new Stack<StackItem>(inReverse ? _items.Reverse().Skip(count) : _items.Skip(count).Reverse());
            if (inReverse)
            {
                // The oldest items lead the file: the records after them move up to the start.
                var rest = new byte[_fs.Length - removeLength];
                // Example: in a 300-byte file with 100 bytes removed, bytes 100 to 299 are copied
                // to offset 0, and SetLength then cuts the file to 200 bytes.
                _fs.Seek(removeLength, System.IO.SeekOrigin.Begin);
                _fs.Read(rest, 0, rest.Length);
                _fs.Seek(0, System.IO.SeekOrigin.Begin);
                _fs.Write(rest, 0, rest.Length);
            }
            // Without inReverse the removed records are the last bytes of the file, so truncation
            // alone removes them.
            _fs.SetLength(_fs.Length - removeLength);
            _fs.Flush();
            _fs.Seek(0, System.IO.SeekOrigin.End);
        }

        /// <summary>
        /// Async form of MoveTo with the same ordering and file rewrite; it pushes every removed
        /// item, null ones included.
        /// </summary>
        public async Task MoveToAsync(StackChunk<T> otherChunk, int count, bool inReverse)
        {
            await EnsureLoadedAsync();
            var removedItems = inReverse ? _items.Reverse().Take(count) : _items.Take(count);

            foreach (var item in removedItems.Reverse())
            {
                await otherChunk.PushAsync(item.Item, item.Header.serial);
            }

            var removeLength = removedItems.Sum(item => (item.Header.size + HEADER_SIZE));
            _items = new Stack<StackItem>(inReverse ? _items.Reverse().Skip(count) : _items.Skip(count).Reverse());
            if (inReverse)
            {
                // The oldest items lead the file: the records after them move up to the start.
                var rest = new byte[_fs.Length - removeLength];
                _fs.Seek(removeLength, System.IO.SeekOrigin.Begin);
                await _fs.ReadAsync(rest, 0, rest.Length);
                _fs.Seek(0, System.IO.SeekOrigin.Begin);
                await _fs.WriteAsync(rest, 0, rest.Length);
            }
            _fs.SetLength(_fs.Length - removeLength);
            await _fs.FlushAsync();
            _fs.Seek(0, System.IO.SeekOrigin.End);
        }

        /// <summary>
        /// Reads records from front to back until fewer than HEADER_SIZE bytes remain, pushing each
        /// one so that the last record becomes the top. The loop leaves the stream at the end of
        /// the file, where Push then writes. A payload shorter than header.size throws.
        /// </summary>
        private void EnsureLoaded()
        {
            if (_items == null)
            {
                EnsureFileOpen();

                _fs.Seek(0, System.IO.SeekOrigin.Begin);

                var stack = new Stack<StackItem>(32);
                var headerBuffer = new byte[HEADER_SIZE];
                while (_fs.Read(headerBuffer, 0, HEADER_SIZE) == HEADER_SIZE)
                {
                    var header = ByteArrayToHeader(headerBuffer);
                    var dataBytes = new byte[header.size];
                    var totalRead = _fs.Read(dataBytes, 0, header.size);
                    if (totalRead != header.size)
                    {
                        throw new System.IO.InvalidDataException("failed to read header bytes from source file " + _path);
                    }

                    // On a mismatch the record goes to CorruptRecordHandler or the load throws;
                    // matching bytes are deserialized with BinaryFormatter.
                    var computedHash = _hasher.ComputeHash(dataBytes);
                    T item = default(T);
                    if (!AreByteArraysEqual(header.hash, computedHash))
                    {
                        if (CorruptRecordHandler != null)
                        {
                            item = CorruptRecordHandler(header, dataBytes);
                        }
                        else
                        {
                            throw new System.IO.InvalidDataException($"object hashes do not match for item with serial={header.serial}");
                        }
                    }
                    else
                    {
                        using (var ms = new System.IO.MemoryStream(dataBytes))
                        {
                            item = (T)_formatter.Deserialize(ms);
                        }
                    }

                    stack.Push(new StackItem()
                    {
                        Header = header,
                        Item = item
                    });
                }

                _items = stack;
            }
        }

        /// <summary>
        /// Same reading loop as EnsureLoaded, using asynchronous reads.
        /// </summary>
        private async Task EnsureLoadedAsync()
        {
            if (_items == null)
            {
                EnsureFileOpen();

                _fs.Seek(0, System.IO.SeekOrigin.Begin);

                var stack = new Stack<StackItem>(32);
                var headerBuffer = new byte[HEADER_SIZE];
                while (await _fs.ReadAsync(headerBuffer, 0, HEADER_SIZE) == HEADER_SIZE)
                {
                    var header = ByteArrayToHeader(headerBuffer);
                    var dataBytes = new byte[header.size];
                    var totalRead = await _fs.ReadAsync(dataBytes, 0, header.size);
                    if (totalRead != header.size)
                    {
                        Console.WriteLine("bytes read != header.size!");
                    }

                    var computedHash = _hasher.ComputeHash(dataBytes);
                    T item = default(T);
                    if (!AreByteArraysEqual(header.hash, computedHash))
                    {
                        if (CorruptRecordHandler != null)
                        {
                            item = CorruptRecordHandler(header, dataBytes);
                        }
                        else
                        {
                            throw new System.IO.InvalidDataException($"object hashes do not match for item with serial={header.serial}");
                        }
                    }
                    else
                    {
                        using (var ms = new System.IO.MemoryStream(dataBytes))
                        {
                            item = (T)_formatter.Deserialize(ms);
                        }
                    }

                    stack.Push(new StackItem()
                    {
                        Header = header,
                        Item = item
                    });
                }

                _items = stack;
            }
        }

        /// <summary>
        /// Loads first so that the in-memory stack matches the file before the new record is added.
        /// The header bytes and payload are written and flushed before the item is pushed in
        /// memory, so a write that throws leaves _items unchanged.
        /// </summary>
        public void Push(T item, ulong serial)
        {
            EnsureLoaded();

            using (var bodyStream = new System.IO.MemoryStream())
            {
                _formatter.Serialize(bodyStream, item);
                var bytes = bodyStream.ToArray();
                if (bytes.Length > int.MaxValue)
                {
                    throw new OverflowException();
                }

                // serial is stored as given. size and hash describe the serialized payload, so
                // loading can find where the record ends and verify its bytes.
                var header = new StackChunkItemHeader()
                {
                    serial = serial,
                    size = bytes.Length,
                    hash = _hasher.ComputeHash(bytes)
                };

                var data = StructTools.StructureToByteArray(header).Concat(bytes).ToArray();

                _fs.Write(data, 0, data.Length);
                _fs.Flush();

                _items.Push(new StackItem()
                {
                    Header = header,
                    Item = item
                });
            }
        }

        public async Task PushAsync(T item, ulong serial)
        {
            await EnsureLoadedAsync();

            using (var ms = new System.IO.MemoryStream())
            {
                _formatter.Serialize(ms, item);
                var bytes = ms.ToArray();

                var header = new StackChunkItemHeader()
                {
                    serial = serial,
                    size = bytes.Length,
                    hash = _hasher.ComputeHash(bytes)
                };

                var data = StructTools.StructureToByteArray(header).Concat(bytes).ToArray();
                await _fs.WriteAsync(data, 0, data.Length);
                await _fs.FlushAsync();

                _items.Push(new StackItem()
                {
                    Header = header,
                    Item = item
                });
            }
        }

        /// <summary>
        /// File.Create creates or empties the file and hands the open stream to the chunk, whose
        /// items then load as empty on first use.
        /// </summary>
        public static StackChunk<T> Create(string absolutePath)
        {
            return new StackChunk<T>(absolutePath, System.IO.File.Create(absolutePath));
        }

        public long Count()
        {
            EnsureLoaded();

            return _items.Count;
        }

        /// <summary>
        /// Empties the file without loading it; _items stays null if it was never loaded, otherwise
        /// it is cleared.
        /// </summary>
        public void Truncate()
        {
            EnsureFileOpen();

            _fs.SetLength(0);
            _fs.Flush();
            _items?.Clear();
        }

        public async Task TruncateAsync()
        {
            EnsureFileOpen();

            _fs.SetLength(0);
            await _fs.FlushAsync();
            _items?.Clear();
        }

        public async Task<long> CountAsync()
        {
            await EnsureLoadedAsync();

            return _items.Count;
        }

        /// <summary>
        /// True only when both arrays have the same length and every byte matches; the comparison
        /// stops at the first difference.
        /// </summary>
        private static bool AreByteArraysEqual(byte[] first, byte[] second)
        {
            if (first.Length == second.Length)
            {
                int i = 0;
                while (i < first.Length && first[i] == second[i])
                {
                    i++;
                }
                if (i == first.Length)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Pins the buffer so the marshaler can read a header from its address; the buffer must
        /// hold HEADER_SIZE bytes.
        /// </summary>
        private static StackChunkItemHeader ByteArrayToHeader(byte[] bytes)
        {
            StackChunkItemHeader header;
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                header = (StackChunkItemHeader)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(StackChunkItemHeader));
            }
            finally
            {
                handle.Free();
            }
            return header;
        }

        /// <summary>
        /// Hex string without separators, e.g. {0x0A, 0xFF} gives "0AFF".
        /// </summary>
        private static string ByteArrayToString(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        /// <summary>
        /// Closes the stream but keeps the cached _items; once _fs is null, another call does
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            if (_fs != null)
            {
                _fs.Flush();
                _fs.Close();

                _fs = null;
            }
        }

        /// <summary>
        /// Pairs a record's header, with its size and serial, with the item that was deserialized
        /// or supplied by the handler.
        /// </summary>
        public class StackItem
        {
            public StackChunkItemHeader Header { get; set; }
            public T Item { get; set; }
        }
    }
}
