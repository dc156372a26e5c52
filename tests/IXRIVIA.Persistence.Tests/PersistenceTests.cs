using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IXRIVIA.Persistence.Common;
using IXRIVIA.Persistence.DiskQueue;
using IXRIVIA.Persistence.DiskStack;
using Xunit;

namespace IXRIVIA.Persistence.Tests
{
  public class PersistenceTests : IDisposable
  {
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "ixp-" + Guid.NewGuid().ToString("N"));

    public PersistenceTests()
    {
      Directory.CreateDirectory(_dir);
    }

    public void Dispose()
    {
      try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>Flips a byte in the body of the first record of a file with the given header size.</summary>
    private static void CorruptFirstRecord(string path, int headerSize)
    {
      var bytes = File.ReadAllBytes(path);
      bytes[headerSize + 10] ^= 0xFF;
      File.WriteAllBytes(path, bytes);
    }

    [Fact]
    public async Task Queue_PushShiftPeekCount_AcrossBlocks()
    {
      using (var queue = new DiskQueue<string>("q", _dir, 2))
      {
        foreach (var item in new[] { "a", "b", "c", "d", "e" })
        {
          await queue.Push(item);
        }
        Assert.Equal(5, await queue.Count());
        Assert.Equal(new[] { "a", "b" }, await queue.Peek(2));
        Assert.Equal(new[] { "a", "b", "c" }, await queue.Shift(3));
        Assert.Equal(new[] { "d", "e" }, await queue.Peek(5));
        Assert.Equal(2, await queue.Count());
        Assert.Equal(new[] { "d", "e" }, await queue.Shift(10));
        Assert.Empty(await queue.Shift());
        Assert.Equal(0, await queue.Count());
      }
    }

    [Fact]
    public async Task Queue_SurvivesReopen_ClearAndDestroyEmptyIt()
    {
      using (var queue = new DiskQueue<string>("q", _dir, 2))
      {
        foreach (var item in new[] { "a", "b", "c" })
        {
          await queue.Push(item);
        }
        await queue.Shift();
      }
      using (var queue = new DiskQueue<string>("q", _dir, 2))
      {
        Assert.Equal(2, await queue.Count());
        Assert.Equal(new[] { "b", "c" }, await queue.Shift(2));
        await queue.Push("d");
        await queue.Clear();
        Assert.Equal(0, await queue.Count());
        await queue.Push("e");
        await queue.Destroy(true);
        Assert.Empty(Directory.GetFiles(_dir, "q.block.*"));
      }
    }

    [Fact]
    public async Task Queue_WaitForItemAdded_EndsOnPushOrTimeout()
    {
      using (var queue = new DiskQueue<string>("q", _dir))
      {
        await Assert.ThrowsAsync<TimeoutException>(() => queue.WaitForItemAdded(TimeSpan.FromMilliseconds(100)));

        var wait = queue.WaitForItemAdded(TimeSpan.FromSeconds(10));
        Assert.False(wait.IsCompleted);
        await queue.Push("a");
        await wait;
        // Already holding an item, the wait ends at once.
        await queue.WaitForItemAdded(TimeSpan.FromSeconds(10));
      }
    }

    [Fact]
    public async Task Queue_CorruptRecord_GoesToHandlerOrThrows()
    {
      using (var queue = new DiskQueue<string>("q", _dir))
      {
        await queue.Push("a long enough record");
        await queue.Push("b");
      }
      CorruptFirstRecord(Path.Combine(_dir, "q.block.00000000"), 21);

      using (var queue = new DiskQueue<string>("q", _dir))
      {
        await Assert.ThrowsAsync<InvalidDataException>(() => queue.Count());
      }
      var seen = new List<QueueItemHeader>();
      using (var queue = new DiskQueue<string>("q", _dir) { CorruptRecordHandler = (header, data) => { seen.Add(header); return "corrupt"; } })
      {
        Assert.Equal(new[] { "corrupt", "b" }, await queue.Shift(2));
      }
      Assert.Single(seen);
    }

    [Fact]
    public async Task Stack_PushPopPeekForEach_AcrossChunks()
    {
      using (var stack = new DiskStack<string>("s", _dir, 3))
      {
        foreach (var item in new[] { "a", "b", "c", "d", "e" })
        {
          await stack.Push(item);
        }
        Assert.Equal(5, await stack.Count());
        Assert.Single(Directory.GetFiles(_dir, "s.chunk.1"));

        var all = new List<string>();
        await stack.ForEach((string item) => all.Add(item));
        Assert.Equal(new[] { "a", "b", "c", "d", "e" }, all);

        // Items come off the lowest chunk first: the full chunk, then the head rolled into one.
        Assert.Equal("a", await stack.Peek());
        Assert.Equal("a", await stack.Pop());
        Assert.Equal("b", await stack.Pop());
        Assert.Equal("c", await stack.Pop());
        Assert.Empty(Directory.GetFiles(_dir, "s.chunk.1"));
        Assert.Equal("d", await stack.Pop());
        Assert.Equal(1, await stack.Count());
        await stack.ClearAsync();
        Assert.Equal(0, await stack.Count());
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => stack.Pop());
      }
    }

    [Fact]
    public async Task Stack_SurvivesReopen()
    {
      using (var stack = new DiskStack<string>("s", _dir, 3))
      {
        foreach (var item in new[] { "a", "b", "c", "d" })
        {
          await stack.Push(item);
        }
        await stack.Pop();
      }
      using (var stack = new DiskStack<string>("s", _dir, 3))
      {
        Assert.Equal(3, await stack.Count());
        Assert.Equal(new[] { "b", "c", "d" }, new[] { await stack.Pop(), await stack.Pop(), await stack.Pop() });
      }
    }

    [Fact]
    public void StackChunk_MoveTo_KeepsTheRestInOrder_InMemoryAndFile()
    {
      foreach (var inReverse in new[] { false, true })
      {
        var path = Path.Combine(_dir, $"m{inReverse}.chunk.head");
        // inReverse moves the two oldest items, else the two newest; the top item comes first
        var rest = inReverse ? new[] { "d", "c" } : new[] { "b", "a" };
        using (var chunk = StackChunk<string>.Create(path))
        using (var other = new StackChunk<string>(Path.Combine(_dir, $"m{inReverse}.chunk.1")))
        {
          ulong serial = 0;
          foreach (var item in new[] { "a", "b", "c", "d" })
          {
            chunk.Push(item, serial++);
          }
          chunk.MoveTo(other, 2, inReverse);
          Assert.Equal(rest, chunk.GetStackItems().Select(item => item.Item));
        }
        using (var reread = new StackChunk<string>(path))
        {
          Assert.Equal(rest, reread.GetStackItems().Select(item => item.Item));
        }
      }
    }

    [Fact]
    public async Task Stack_InterruptedRoll_IsRedoneFromTheFullHead()
    {
      // the roll stopped after writing the whole temp, or within its first record
      foreach (var cut in new[] { false, true })
      {
        var name = $"r{cut}";
        using (var stack = new DiskStack<string>(name, _dir, 4))
        {
          foreach (var item in new[] { "a", "b", "c" })
          {
            await stack.Push(item);
          }
        }
        var tempPath = Path.Combine(_dir, name + ".temp.1");
        using (var temp = new StackChunk<string>(tempPath))
        {
          temp.Push("c", 2);
          temp.Push("b", 1);
          temp.Push("a", 0);
        }
        if (cut)
        {
          File.WriteAllBytes(tempPath, File.ReadAllBytes(tempPath).Take(40).ToArray());
        }
        using (var stack = new DiskStack<string>(name, _dir, 3))
        {
          Assert.Equal(3, await stack.Count());
          Assert.Equal(new[] { "a", "b", "c" }, new[] { await stack.Pop(), await stack.Pop(), await stack.Pop() });
        }
      }
    }

    [Fact]
    public async Task Stack_PeekOnFirstUse_WhileAPushRuns()
    {
      using (var stack = new DiskStack<string>("x", _dir, 1))
      {
        for (var i = 0; i < 100; i++)
        {
          await stack.Push("i" + i);
        }
      }
      // each reopened stack loads its files on first use, once
      for (var run = 0; run < 20; run++)
      {
        using (var stack = new DiskStack<string>("x", _dir, 1))
        {
          var push = stack.Push("n" + run);
          Assert.Equal("i0", await stack.Peek());
          await push;
          Assert.Equal(101 + run, await stack.Count());
        }
      }
    }

    [Fact]
    public async Task Stack_CorruptRecord_GoesToHandlerOrThrows()
    {
      using (var stack = new DiskStack<string>("s", _dir, 8))
      {
        await stack.Push("a long enough record");
        await stack.Push("b");
      }
      CorruptFirstRecord(Path.Combine(_dir, "s.chunk.head"), 28);

      using (var stack = new DiskStack<string>("s", _dir, 8))
      {
        await Assert.ThrowsAsync<InvalidDataException>(() => stack.Count());
      }
      var serials = new List<ulong>();
      using (var stack = new DiskStack<string>("s", _dir, 8) { CorruptRecordHandler = (header, data) => { serials.Add(header.serial); return "corrupt"; } })
      {
        var all = new List<string>();
        await stack.ForEach((string item) => all.Add(item));
        Assert.Equal(new[] { "corrupt", "b" }, all);
      }
      Assert.Equal(new ulong[] { 0 }, serials);
    }

    [Fact]
    public async Task Lock_KeepsASecondOwnerOut()
    {
      using (var queue = new DiskQueue<string>("q", _dir))
      {
        await queue.Push("a");
        using (var second = new DiskQueue<string>("q", _dir))
        {
          await Assert.ThrowsAsync<AccessViolationException>(() => second.Count());
        }
      }
      using (var queue = new DiskQueue<string>("q", _dir))
      {
        Assert.Equal(1, await queue.Count());
      }
    }
  }
}
