/*
 * Presents an item already in the cache as a finished download task. Status is always Success,
 * Errors is null, and Task is already completed with the item, so awaiting it returns at once.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using IXRIVIA.DownloadManager.LocalCache;

namespace IXRIVIA.DownloadManager
{
	public class AlreadyCachedDownloadTask : IDownloadTask
	{
		public AlreadyCachedDownloadTask(string id, CacheItem item)
		{
			Item = item;
			Id = id;
			Task = System.Threading.Tasks.Task.FromResult(item);
		}

		public string Id { get; private set; }

		public DownloadTaskStatus Status
		{
			get { return DownloadTaskStatus.Success; }
		}
		public IEnumerable<Exception> Errors
		{
			get { return null; }
		}
		public Task<CacheItem> Task {get; private set;}

		public CacheItem Item { get; private set; }

		public System.Runtime.CompilerServices.TaskAwaiter<CacheItem> GetAwaiter()
		{
			return Task.GetAwaiter();
		}
	}

}
