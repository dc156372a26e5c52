/*
 * Forwards one LibVLC media player's events to JavaScript callbacks registered from the browser.
 * The constructor subscribes eight handlers. Each handler logs, builds an anonymous object holding
 * controlId, a type name and sometimes one extra field, and hands it to EmitEventForPlayer, which
 * sends it to every usable listener. Registration and emission share one listener collection,
 * guarded by that collection's SyncRoot. Dispose disposes and clears the listeners, then detaches
 * the same eight handlers.
 */
using System;
using System.Collections.Generic;
using CefSharp;
using LibVLCSharp.Shared;
using Microsoft.Extensions.Logging;
using IXRIVIA.Helpers;

namespace IXRIVIA.CEF
{
    internal class VlcMediaPlayer : IDisposable
    {
        private readonly ILogger _logger = LogManager.Factory.CreateLogger<VlcMediaPlayer>();
        private readonly MediaPlayer _player;
        /// <summary>
        /// Sent as controlId in every emitted object and shown in every log line, so a listener can
        /// tell which control raised an event.
        /// </summary>
        private readonly int _vlcControlId;
        /// <summary>
        /// Read only to fetch LastLibVLCError when the player reports an error.
        /// </summary>
        private readonly LibVLC _vlc;

        /// <summary>
        /// Listeners are only removed all together, on Dispose. Registering the same callback twice
        /// means it receives each event twice.
        /// </summary>
        private readonly SynchronizedCollection<IJavascriptCallback> _eventListeners = new SynchronizedCollection<IJavascriptCallback>();

        public VlcMediaPlayer(int vlcControlId, MediaPlayer player, LibVLC vlc)
        {
            _player = player;
            _vlcControlId = vlcControlId;
            _vlc = vlc;
            _player.Buffering += MediaPlayer_Buffering;
            _player.EncounteredError += MediaPlayer_EncounteredError;
            _player.EndReached += MediaPlayer_EndReached;
            _player.LengthChanged += MediaPlayer_LengthChanged;
            _player.Opening += MediaPlayer_Opening;
            _player.Playing += MediaPlayer_Playing;
            _player.PositionChanged += MediaPlayer_PositionChanged;
            _player.Stopped += MediaPlayer_Stopped;
        }

        public void RegisterVlcControlListener(IJavascriptCallback callback)
        {
            _eventListeners.Add(callback);
        }

        private void EmitEventForPlayer(object @event)
        {
            // The collection's own lock, which Add takes, so a listener registered meanwhile waits.
            lock (_eventListeners.SyncRoot)
            {
                foreach (var callback in _eventListeners)
                {
                    // Unusable or null listeners are skipped but left in the collection until
                    // Dispose. ExecuteAsync is not awaited, so the raising thread does not wait
                    // for the JavaScript to run.
                    if (callback != null && !callback.IsDisposed && callback.CanExecute)
                        callback.ExecuteAsync(@event);
                }
            }
        }

        private void MediaPlayer_Stopped(object sender, EventArgs e)
        {
            _logger.LogInformation($"VlcControl[{_vlcControlId}]: 'Stopped' event fired");
            EmitEventForPlayer(new { controlId = _vlcControlId, type = "Stopped" });
        }

        private void MediaPlayer_PositionChanged(object sender, MediaPlayerPositionChangedEventArgs e)
        {
            _logger.LogDebug($"VlcControl[{_vlcControlId}]: 'PositionChanged' event fired; Position={e.Position}");
            // LibVLC reports position as a fraction of the media, so 0.25 means a quarter of the
            // way through.
            EmitEventForPlayer(new { controlId = _vlcControlId, type = "PositionChanged", position = e.Position });
        }

        private void MediaPlayer_Playing(object sender, EventArgs e)
        {
            _logger.LogInformation($"VlcControl[{_vlcControlId}]: 'Playing' event fired");
            EmitEventForPlayer(new { controlId = _vlcControlId, type = "Playing" });
        }

        private void MediaPlayer_Opening(object sender, EventArgs e)
        {
            _logger.LogInformation($"VlcControl[{_vlcControlId}]: 'Opening' event fired");
            EmitEventForPlayer(new { controlId = _vlcControlId, type = "Opening" });
        }

        private void MediaPlayer_LengthChanged(object sender, MediaPlayerLengthChangedEventArgs e)
        {
            _logger.LogInformation($"VlcControl[{_vlcControlId}]: 'LengthChanged' event fired; Length={e.Length}");
            // LibVLC reports length in milliseconds, so a 90-second clip arrives as 90000.
            EmitEventForPlayer(new { controlId = _vlcControlId, type = "LengthChanged", length = e.Length });
        }

        private void MediaPlayer_EndReached(object sender, EventArgs e)
        {
            _logger.LogInformation($"VlcControl[{_vlcControlId}]: 'EndReached' event fired");
            EmitEventForPlayer(new { controlId = _vlcControlId, type = "EndReached" });
        }

        private void MediaPlayer_EncounteredError(object sender, EventArgs e)
        {
            _logger.LogInformation($"VlcControl[{_vlcControlId}]: 'EncounteredError' event fired");
            // LastLibVLCError can be null when LibVLC recorded no message, and listeners then get
            // "unknown" rather than a null error field.
            EmitEventForPlayer(new { controlId = _vlcControlId, type = "EncounteredError", error = _vlc.LastLibVLCError ?? "unknown" });
        }

        private void MediaPlayer_Buffering(object sender, MediaPlayerBufferingEventArgs e)
        {
            _logger.LogDebug($"VlcControl[{_vlcControlId}]: 'Buffering' event fired");
            // The buffering percentage carried in e is not forwarded, so listeners only learn that
            // buffering happened.
            EmitEventForPlayer(new { controlId = _vlcControlId, type = "Buffering" });
        }

        #region IDisposable Support

        private bool disposedValue = false; // To detect redundant calls

        /// <summary>
        /// With disposing false, this only marks the object disposed. Disposing the listeners under
        /// SyncRoot makes an emission already in progress finish before the callbacks are released.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    lock (_eventListeners.SyncRoot)
                    {
                        foreach (var callback in _eventListeners)
                            callback.Dispose();
                        _eventListeners.Clear();
                    }
                    // Detaching stops further player events from reaching this instance; _player
                    // and _vlc themselves are not disposed here.
                    _player.Buffering -= MediaPlayer_Buffering;
                    _player.EncounteredError -= MediaPlayer_EncounteredError;
                    _player.EndReached -= MediaPlayer_EndReached;
                    _player.LengthChanged -= MediaPlayer_LengthChanged;
                    _player.Opening -= MediaPlayer_Opening;
                    _player.Playing -= MediaPlayer_Playing;
                    _player.PositionChanged -= MediaPlayer_PositionChanged;
                    _player.Stopped -= MediaPlayer_Stopped;
                }

                disposedValue = true;
            }
        }


        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
