using CefSharp;
using IXRIVIA.DownloadManager.LocalCache;
using IXRIVIA.Helpers;
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace IXRIVIA.CEF
{
	using DownloadManager = global::IXRIVIA.DownloadManager.DownloadManager;
	/// <summary>
	/// Singleton: the private constructor below leaves Instance as the only way to get an object.
	/// </summary>
	internal class CEF
	{
		/// <summary>
		/// Lazy&lt;T&gt; with the default mode builds the instance once even if several threads
		/// get to Instance together.
		/// </summary>
		private static readonly Lazy<CEF> _instance = new Lazy<CEF>( () => new CEF() );

		public static CEF Instance => _instance.Value;

		private readonly ILogger _logger = LogManager.Factory.CreateLogger<CEF>();

		private CEF()
		{
		}

		public void ShowDevTools()
		{
			_logger.LogInformation( "ShowDevTools called" );
			// Invoke runs ShowDevTools on the thread that owns the form; the null-conditional
			// makes this a no-op when no main form is set.
			IxriviaJavaScriptFacade.MainForm?.Invoke( (Action)IxriviaJavaScriptFacade.MainForm.ShowDevTools );
		}

		public string GetVideoRealPath( string videoId )
		{
			// Try to get from cache (cached or downloaded item)
			_logger.LogDebug("GetVideoRealPath; videoId=" + videoId );
			try
			{
				var path = DownloadManager.Instance.LocalCache.GetItemRealPath( $"reachasset://{videoId}" );
				_logger.LogDebug($"video asset {videoId} resolves to local path {path}" );
				return path;
			}
			catch (Exception exception)
			{
				_logger.LogWarning($"could not resolve video asset {videoId}; [{exception.GetType().Name}]: {exception.Message}" );
				// Rethrows after logging, so the caller still receives the failure.
				throw exception;
			}
		}

		public void CacheUriAsync( string uri, IJavascriptCallback callback )
		{
			_logger.LogDebug("CacheUriAsync; uri=" + uri );
			// The async lambda is not awaited, so the method returns at once and the result
			// reaches JavaScript only through the callback; all exceptions are handled inside the
			// lambda.
			Task.Factory.StartNew(async () =>
				{
					try
					{
						_logger.LogDebug( "enqueuing download task; uri=" + uri );
						// A malformed uri makes new Uri throw here, which lands in the catch below
						// and is reported to the callback.
						var task = DownloadManager.Instance.EnqueueDownload(new Uri(uri));
						_logger.LogDebug($"download status is {task.Status} for uri {uri}; waiting for download completion" );
						var cacheItem = await task;

						_logger.LogDebug($"caching complete for uri {uri}; status={task.Status}" );

						// On success the first argument is null and the cache item is the second.
						await callback.ExecuteAsync( null, cacheItem );
					}
					catch( Exception exception )
					{
						_logger.LogError( $"cache operation failed to uri {uri}; [{exception.GetType().Name}]: {exception.Message}" );
						// The checks stop a failure from being reported to a callback that is
						// already disposed or cannot run; the error goes as the first argument
						// with the exception name and message.
						if( !callback.IsDisposed && callback.CanExecute )
							await callback.ExecuteAsync( new
							{
								ExceptionName = exception.GetType().Name,
								Message = exception.Message
							} );
					}
					finally
					{
						// Runs on every path, so each callback is used for at most one result.
						callback.Dispose();
					}
				} );
		}

		public void CacheVideoAsync( string videoId, IJavascriptCallback callback )
		{
			_logger.LogDebug($"CacheUriAsync; videoId={videoId}" );
			Task.Factory.StartNew(async () =>
				{
					_logger.LogDebug($"enqueuing download task; videoId={videoId}" );
					try
					{
						// Uses the id overload of EnqueueDownload rather than building a Uri.
						var task = DownloadManager.Instance.EnqueueDownload( videoId );
						_logger.LogDebug($"download status is {task.Status} for videoId {videoId}; waiting for download completion" );
						var cacheItem = await task;

						_logger.LogDebug($"caching complete for videoId {videoId}; status={task.Status}" );

						await callback.ExecuteAsync( null, cacheItem );
					}
					catch( Exception exception )
					{
						_logger.LogError( $"cache operation failed to videoId {videoId}; [{exception.GetType().Name}]: {exception.Message}" );
						if( !callback.IsDisposed && callback.CanExecute )
							await callback.ExecuteAsync( new
							{
								ExceptionName = exception.GetType().Name,
								Message = exception.Message
							} );
					}
					finally
					{
						callback.Dispose();
					}
				} );
		}

		public bool PrefetchVideo( string videoId )
		{
			_logger.LogDebug("PrefetchVideo; videoId=" + videoId );
			try
			{
				// Any exception here counts as a miss: the method returns true when cached, and
				// otherwise queues a download and returns false without waiting for it.
				var cacheItem = DownloadManager.Instance.GetCachedDownload( videoId );
				_logger.LogDebug($"video {videoId} found in cache (LastAccessed={cacheItem.LastAccessed}), will update last accessed" );
				cacheItem.SetLastAccessedToNowAsync();
				return true;
			}
			catch( Exception exception )
			{
				_logger.LogDebug($"video {videoId} not found in cache; enqueuing for download now" );
				DownloadManager.Instance.EnqueueDownload( videoId );
			}

			return false;
		}

		public void RegisterVideoPlayed( string videoId )
		{
			_logger.LogDebug( "RegisterVideoPlayed; videoId=" + videoId );
			// The updater sets LastAccessed to the current UTC time and hands the item back
			// through an already completed task.
			DownloadManager.Instance.LocalCache.UpdateCacheManifest($"reachasset://{videoId}", cacheItem =>
			{
				var now = DateTime.UtcNow;
				_logger.LogDebug( $"videoId {videoId} LastAccessed updated from {cacheItem.LastAccessed} to {now}" );
				cacheItem.LastAccessed = now;
				return Task.FromResult( cacheItem );
			} );
		}

		public string GetVideoByUrlRealPath( string videoUrl )
		{
			// Try to get from cache (cached or downloaded item)
			_logger.LogDebug("GetVideoByUrlRealPath; videoUrl=" + videoUrl );
			// Unlike GetVideoRealPath, the url itself is the key and exceptions reach the caller
			// unlogged.
			return DownloadManager.Instance.LocalCache.GetItemRealPath( videoUrl );
		}

		public bool PrefetchVideoByUrl( string videoUrl )
		{
			_logger.LogDebug($"PrefetchVideoByUrl; videoUrl={videoUrl}" );
			// Built outside the try, so a malformed url throws to the caller instead of queuing a
			// download.
			var videoUri = new Uri( videoUrl );
			try
			{
				var cacheItem = DownloadManager.Instance.GetCachedDownload( videoUri );
				_logger.LogDebug($"video {videoUrl} found in cache (LastAccess={cacheItem.LastAccessed}; will update last accessed" );
				cacheItem.SetLastAccessedToNowAsync();
				return true;
			}
			catch( Exception exception )
			{
				_logger.LogDebug($"video {videoUrl} not found in cache; enqueuing for download now" );
				DownloadManager.Instance.EnqueueDownload( videoUri );
			}

			return false;
		}

		public bool ClearCache()
		{
			_logger.LogInformation( "ClearCache called; setting clear_cef_cache_on_restart flag" );
			// Nothing is cleared now; the flag is only recorded.
			NamedValueCache.Instance.SetValue( "clear_cef_cache_on_restart", "true", true );
			return true;
		}

		public bool ClearAssets()
		{
			_logger.LogInformation( "ClearAssets called; purging DownloadManager cache" );
			// The purge runs in the background, so the returned true does not mean it succeeded; a
			// failure is only logged.
			DownloadManager.Instance.LocalCache.Purge().ContinueWith( t =>
					   {
						   if( t.IsFaulted )
						   {
							   _logger.LogError( $"failed to clear DownloadManager cache; [{t.Exception.GetType().Name}]: {t.Exception.Message}" );
						   }
						   else
						   {
							   _logger.LogInformation( $"DownloadManager cache successfully cleared" );
						   }
					   });
			return true;
		}

		public bool DeleteCachedAsset( string cacheId )
		{
			_logger.LogInformation( $"DeleteCachedAsset; cacheId=" + cacheId );
			// Same pattern as ClearAssets: true is returned before the deletion finishes.
			DownloadManager.Instance.LocalCache.DeleteItem( cacheId ).ContinueWith( t =>
					   {
						   if( t.IsFaulted )
						   {
							   _logger.LogError( $"failed to delete cache item {cacheId}; [{t.Exception.GetType().Name}]: {t.Exception.Message}" );
						   }
						   else
						   {
							   _logger.LogInformation( $"cache item {cacheId} successfully deleted" );
						   }
					   } );
			return true;
		}

		public bool IsVideoCached( string videoId )
		{
			_logger.LogDebug( $"IsVideoCached; videoId={videoId}" );
			try
			{
				// Existence is tested by whether the lookup throws; the item itself is not used.
				var cacheItem = DownloadManager.Instance.GetCachedDownload( videoId );
				_logger.LogDebug( $"video {videoId} found in cache" );
				return true;
			}
			catch( Exception exception )
			{
				_logger.LogDebug( $"video {videoId} not found in cache" );
			}
			return false;
		}

		public bool IsUriCached( string uri )
		{
			_logger.LogDebug( $"IsUriCached; uri={uri}" );
			try
			{
				// Built inside the try, so a malformed uri is reported as not cached.
				var cacheItem = DownloadManager.Instance.GetCachedDownload( new Uri( uri ) );
				_logger.LogDebug( $"uri {uri} found in cache" );
				return true;
			}
			catch( Exception exception )
			{
				_logger.LogDebug( $"uri {uri} not found in cache" );
			}
			return false;
		}

		public void ReloadStartingUrl()
		{
			_logger.LogDebug( "ReloadStartingUrl called" );
			// No null check or Invoke here, unlike ShowDevTools: the call runs on the calling
			// thread.
			IxriviaJavaScriptFacade.MainForm.ReloadStartingUrl();
		}
	}
}
