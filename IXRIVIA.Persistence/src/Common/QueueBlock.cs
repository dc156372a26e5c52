/*
 * Holds one segment of a persistent queue in a single file, mirrored by an in-memory list of live
 * records, so item reads never touch the disk after loading. Create starts an empty file; Load
 * replays an existing one, skipping records flagged deleted and checking every other record's
 * hash. Push appends a header plus serialized bytes and flushes; ReadAt with delete rewrites just
 * the header's flag byte. Count and CountWithDeletions let a caller tell the live records from
 * every record ever written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using Grassfed.MurmurHash3;

namespace IXRIVIA.Persistence.Common
{
    /// <summary>
    /// One block file of a disk queue, "&lt;name&gt;.block.&lt;8-digit id&gt;": records appended one after
    /// another, each a QueueItemHeader followed by the item serialized with BinaryFormatter.
    /// Shifting an item off sets its header's deleted flag in place; the block is deleted whole once
    /// every record in it is gone.
    /// </summary>
    public class QueueBlock<T> : IDisposable
    {
        /// <summary>
        /// With Pack = 1 this is 21 bytes: a 1-byte flag, a 4-byte size and a 16-byte hash.
        /// </summary>
        private static readonly int HEADER_SIZE = Marshal.SizeOf<QueueItemHeader>();
        private readonly MurmurHash3 _hasher = new MurmurHash3();
        private readonly BinaryFormatter _formatter = new BinaryFormatter();
        /// <summary>
        /// Live records in file order, so index 0 is always the oldest item still in the block.
        /// </summary>
        private readonly List<Record> _live = new List<Record>();
        private readonly Func<QueueItemHeader, byte[], T> _corruptRecordHandler;
        private FileStream _fs;
        /// <summary>
        /// Grows on every record read or pushed and is never decremented, so deleted records stay
        /// counted.
        /// </summary>
        private int _recordCount;

        private class Record
        {
            public long Offset;
            public T Item;
        }

        private QueueBlock(string path, FileStream fs, Func<QueueItemHeader, byte[], T> corruptRecordHandler)
        {
            BlockFilePath = path;
            // For "q.block.00000042" the extension is ".00000042", so the id is 42; a non-numeric
            // extension makes long.Parse throw.
            BlockId = long.Parse(Path.GetExtension(path).Substring(1));
            _fs = fs;
            _corruptRecordHandler = corruptRecordHandler;
        }

        public string BlockFilePath { get; }

        public long BlockId { get; }

        public static QueueBlock<T> Create(string path, int blockSize, Func<QueueItemHeader, byte[], T> corruptRecordHandler)
        {
            // FileMode.Create truncates any existing file at this path, and the sharing flags let
            // other handles read or delete the file while it is open.
            return new QueueBlock<T>(path, new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read | FileShare.Delete), corruptRecordHandler);
        }

        /// <summary>
        /// Reads every record; a record whose bytes do not match its hash goes to the corrupt-record
        /// handler, whose result takes its place, or throws InvalidDataException without one.
        /// </summary>
        public static QueueBlock<T> Load(string path, int blockSize, Func<QueueItemHeader, byte[], T> corruptRecordHandler)
        {
            var block = new QueueBlock<T>(path, new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read | FileShare.Delete), corruptRecordHandler);
            // If replay fails, the stream is closed before the exception is rethrown, so the file
            // is not left open.
            try
            {
                block.ReadRecords();
            }
            catch
            {
                block.Dispose();
                throw;
            }
            return block;
        }

        private void ReadRecords()
        {
            var headerBuffer = new byte[HEADER_SIZE];
            _fs.Seek(0, SeekOrigin.Begin);
            // The loop stops when fewer than HEADER_SIZE bytes remain, so a trailing partial
            // header ends the replay without an error.
            while (_fs.Read(headerBuffer, 0, HEADER_SIZE) == HEADER_SIZE)
            {
                var offset = _fs.Position - HEADER_SIZE;
                var header = StructTools.ByteArrayToStructure<QueueItemHeader>(headerBuffer);
                // Rejects sizes that would read past the file; for a 100-byte file read to
                // position 21, a size of 80 exceeds the 79 remaining bytes and throws.
                if (header.size < 0 || header.size > _fs.Length - _fs.Position)
                {
                    throw new InvalidDataException($"record at offset {offset} runs past the end of {BlockFilePath}");
                }

                var data = new byte[header.size];
                _fs.Read(data, 0, header.size);
                // Counted before the deleted check, so flagged records still count toward
                // CountWithDeletions.
                ++_recordCount;
                // Deleted records are skipped without a hash check or deserialization, so
                // corruption in them goes unnoticed.
                if (header.deleted != 0)
                {
                    continue;
                }

                T item;
                if (!_hasher.ComputeHash(data).SequenceEqual(header.hash))
                {
                    if (_corruptRecordHandler == null)
                    {
                        throw new InvalidDataException($"object hashes do not match for record at offset {offset} in {BlockFilePath}");
                    }
                    item = _corruptRecordHandler(header, data);
                }
                else
                {
                    using (var ms = new MemoryStream(data))
                    {
                        item = (T)_formatter.Deserialize(ms);
                    }
                }

                _live.Add(new Record { Offset = offset, Item = item });
            }
            // Leaves the stream at the end so that later writes append.
            _fs.Seek(0, SeekOrigin.End);
        }

        /// <summary>
        /// Items not yet shifted off.
        /// </summary>
        public long Count()
        {
            return _live.Count;
        }

        /// <summary>
        /// Every record written to the block, shifted off or not.
        /// </summary>
        public int CountWithDeletions()
        {
            return _recordCount;
        }

        public void Push(T item)
        {
            byte[] bytes;
            using (var ms = new MemoryStream())
            {
                _formatter.Serialize(ms, item);
                bytes = ms.ToArray();
            }

            var header = new QueueItemHeader
            {
                deleted = 0,
                size = bytes.Length,
                hash = _hasher.ComputeHash(bytes)
            };

            // The record's start offset is kept so that ReadAt can find its deleted flag later.
            var offset = _fs.Seek(0, SeekOrigin.End);
            var data = StructTools.StructureToByteArray(header).Concat(bytes).ToArray();
            _fs.Write(data, 0, data.Length);
            _fs.Flush();

            ++_recordCount;
            _live.Add(new Record { Offset = offset, Item = item });
        }

        /// <summary>
        /// Returns the index-th item not yet shifted off; with delete set, marks it shifted off on
        /// disk.
        /// </summary>
        public T ReadAt(int index, bool delete)
        {
            if (index < 0 || index >= _live.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            var record = _live[index];
            if (delete)
            {
                // The offset of the deleted field is its position inside the header, so this lands
                // on the flag byte of this record.
                _fs.Seek(record.Offset + (long)Marshal.OffsetOf<QueueItemHeader>(nameof(QueueItemHeader.deleted)), SeekOrigin.Begin);
                _fs.WriteByte(1);
                _fs.Flush();
                // Returns to the end so that the next Push still appends.
                _fs.Seek(0, SeekOrigin.End);
                // Later indexes shift down by one, so calling ReadAt(0, true) repeatedly shifts
                // items off in FIFO order.
                _live.RemoveAt(index);
            }
            return record.Item;
        }

        public void DeleteBlock()
        {
            Dispose();
            File.Delete(BlockFilePath);
        }

        public void Dispose()
        {
            // Clearing _fs makes a second Dispose, such as the one inside DeleteBlock, do nothing.
            if (_fs != null)
            {
                _fs.Flush();
                _fs.Close();
                _fs = null;
            }
        }
    }
}
