/*
 * Hosts video players that script running in a CEF browser can create and control on the main
 * WinForms form. A single shared instance starts LibVLC on a background task, then builds
 * VideoView controls that are numbered by a rising integer ID and stored, with a VlcMediaPlayer
 * wrapper for each, in two concurrent dictionaries keyed by that ID. Each public *Async method
 * runs its work on a thread-pool task and moves every WinForms and player call onto the UI thread
 * through MainForm.Invoke. It reports back through an optional JavaScript callback, passing null
 * then a result on success, or a single "Type: message" string on failure. MainForm must be
 * assigned and the LibVLC start task must be finished before any create, destroy or playback call;
 * otherwise the call throws or reports that error.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharp;
using LibVLCSharp.Shared;
using LibVLCSharp.WinForms;
using Microsoft.Extensions.Logging;
using IXRIVIA.Helpers;

namespace IXRIVIA.CEF
{
    /// <summary>
    /// Process-wide manager for VLC video views; all access goes through Instance because the
    /// constructor is private.
    /// </summary>
    internal class Vlc
    {
        /// <summary>
        /// Created eagerly with the type, so LibVLC loading starts as soon as the class is first
        /// touched.
        /// </summary>
        private static readonly Vlc _instance = new Vlc();
        
        public static Vlc Instance => _instance;

        /// <summary>
        /// Checked through IsCompleted rather than awaited, so calls made while LibVLC is still
        /// loading fail at once instead of waiting.
        /// </summary>
        private readonly Task _vlcInitializationTask;

        /// <summary>
        /// Maps each control ID to the VideoView added to MainForm; playback methods and
        /// DestroyVlcControl look controls up here.
        /// </summary>
        private readonly ConcurrentDictionary<int, Control> _controls = new ConcurrentDictionary<int, Control>();
        /// <summary>
        /// Maps each control ID to the wrapper built in CreateVlcControl;
        /// RegisterVlcControlListener and DestroyVlcControl are the only readers.
        /// </summary>
        private readonly ConcurrentDictionary<int, VlcMediaPlayer> _eventListeners = new ConcurrentDictionary<int, VlcMediaPlayer>();
        
        /// <summary>
        /// Only changed through Interlocked.Increment, so the first ID is 1 and IDs are not reused
        /// within the process, even after a control is destroyed.
        /// </summary>
        private int _controlIdCounter;

        /// <summary>
        /// Assigned once by InitializeVlc on the background task and shared by every MediaPlayer
        /// and Media that CreateVlcControl builds.
        /// </summary>
        private LibVLC _vlc;

        private readonly ILogger _logger = LogManager.Factory.CreateLogger<Vlc>();

        private Vlc()
        {
            // Runs InitializeVlc on the thread pool so that creating the singleton does not block
            // on loading the native libraries.
            _vlcInitializationTask = Task.Run(InitializeVlc);
        }
        
        private void InitializeVlc()
        {
            // Core.Initialize loads the native libvlc libraries and must run before the LibVLC
            // object is constructed.
            LibVLCSharp.Shared.Core.Initialize();
            _vlc = new LibVLC();
        }

        /// <summary>
        /// Assigned from outside this class; it is the parent of every video view and its UI thread
        /// runs all Invoke callbacks here.
        /// </summary>
        public Form MainForm { get; set; }
        
        /// <summary>
        /// Call this method if the setting or actions require the Form be fully initialized;
        /// it also checks that the VLC engine is initialized (these two things are independent of each other)
        /// </summary>
        /// <exception cref="NullReferenceException"></exception>
        /// <exception cref="Exception"></exception>
        private void AssertInitialized()
        {
            // The form is checked first, so when neither condition holds the caller is told about
            // the form.
            if (MainForm == null)
            {
                throw new NullReferenceException("Vlc.MainForm is null; is the main form initialized yet?");
            }

            if (!_vlcInitializationTask.IsCompleted)
            {
                throw new Exception("VLC initialization is not complete");
            }
        }

        /// <summary>
        /// Creates a compatible <see cref="VideoView"/> compatible with CEF and adds it to the <see cref="MainForm"/>'s
        /// controls. If this <see cref="Control"/> overlaps the CEF control, inputs will not be captured by this control.
        /// </summary>
        public void CreateVlcControlAsync(string url, int xLocation, int yLocation, int width, int height, string aspectRatio = null, string dshowDevice = null, object[] vlcOptions = null, bool autoPlay = true, IJavascriptCallback onComplete = null)
        {
            // LongRunning asks the scheduler for a dedicated thread, since CreateVlcControl blocks
            // while the UI thread builds the control.
            Task.Factory.StartNew(() =>
            {
                _logger.LogInformation($"{nameof(CreateVlcControlAsync)}; {nameof(url)}={url}, {nameof(xLocation)}={xLocation}, {nameof(yLocation)}={yLocation}, {nameof(width)}={width}, {nameof(height)}={height}, {nameof(aspectRatio)}={aspectRatio}, {nameof(dshowDevice)}={dshowDevice}, {nameof(autoPlay)}={autoPlay}");
                try
                {
                    var controlId = this.CreateVlcControl(url, xLocation, yLocation, width, height, aspectRatio, dshowDevice, vlcOptions, autoPlay);
                    
                    // The callback runs only when it is present, executable and not disposed; a
                    // null callback makes IsDisposed read as true, which skips the call.
                    if (onComplete?.CanExecute == true && !(onComplete?.IsDisposed ?? true))
                    {
                        // Success is reported as a null error followed by the new control ID.
                        onComplete.ExecuteAsync(null, controlId);
                    }
                }
                catch (Exception exc)
                {
                    _logger.LogError($"failed to create Vlc control; [{exc.GetType().Name}]: {exc.Message}");
                    if (onComplete?.CanExecute == true && !(onComplete?.IsDisposed ?? true))
                    {
                        // Failure is reported as one string argument, for example
                        // "UriFormatException: " followed by the exception message.
                        onComplete.ExecuteAsync($"{exc.GetType().Name}: {exc.Message}");
                    }
                }
                finally
                {
                    // The callback is disposed whatever the outcome, so each callback object can
                    // report only once.
                    onComplete?.Dispose();
                }
            }, TaskCreationOptions.LongRunning);
        }

        public void RegisterVlcControlListener(int vlcControlId, IJavascriptCallback callback)
        {
            // An unknown ID is ignored without any log entry or error, so registering before
            // creation or after destruction has no effect.
            if (_eventListeners.TryGetValue(vlcControlId, out var eventListener))
            {
                eventListener.RegisterVlcControlListener(callback);
            }
        }
        
        /// <summary>
        /// Creates a compatible <see cref="Control"/> compatible with CEF and adds it to the <see cref="MainForm"/>'s
        /// controls. If this <see cref="Control"/> overlaps the CEF control, inputs will not be captured by this control.
        /// </summary>
        public int CreateVlcControl(string url, int xLocation, int yLocation, int width, int height, string aspectRatio = null, string dshowDevice = null, object[] vlcOptions = null, bool autoPlay = true)
        {
            // The ID is taken before any check, so a call that later fails still uses up a number.
            var vlcControlId = Interlocked.Increment(ref _controlIdCounter);
            _logger.LogInformation($"{nameof(CreateVlcControl)}[{vlcControlId}]; {nameof(url)}={url}, {nameof(xLocation)}={xLocation}, {nameof(yLocation)}={yLocation}, {nameof(width)}={width}, {nameof(height)}={height}, {nameof(aspectRatio)}={aspectRatio}, {nameof(dshowDevice)}={dshowDevice}, {nameof(autoPlay)}={autoPlay}");

            // ToArray forces every option to be checked before any UI work; for ["--no-audio", 5]
            // this throws "argument vlcOptions[1] is of type Int32 but String was expected", and a
            // null element is reported as type NULL.
            var vlcOptionsAsStrings = vlcOptions?.Select((option, index) => option is string optionAsString ? optionAsString : throw new ArgumentException($"argument {nameof(vlcOptions)}[{index}] is of type {option?.GetType().Name ?? "NULL"} but String was expected")).ToArray();

            // These two checks repeat AssertInitialized but also write the failure to the log
            // before throwing.
            if (MainForm == null)
            {
                var message = "Vlc.MainForm is null; is the main form initialized yet?";
                _logger.LogError(message);
                throw new NullReferenceException(message);
            }

            if (!_vlcInitializationTask.IsCompleted)
            {
                var message = "VLC initialization is not complete";
                _logger.LogError(message);
                throw new Exception(message);
            }

            // Invoke blocks this thread until the UI thread has run the block, and any exception
            // thrown inside is rethrown here, so the returned ID refers to a control that is fully
            // set up.
            MainForm.Invoke(new Action(() =>
            {
                // Without an explicit ratio the pixel size is used as is: 1280 by 720 gives
                // "1280:720", which is not reduced to "16:9".
                if (string.IsNullOrEmpty(aspectRatio))
                {
                    aspectRatio = $"{width}:{height}";
                }

                _logger.LogDebug($"{nameof(CreateVlcControl)}[{vlcControlId}] aspectRatio is {aspectRatio}");
                var videoView = new VideoView();
                
                // The control is registered before it is configured, so its ID is already in
                // _controls if a later step throws; a duplicate cannot come from the Interlocked
                // counter.
                if (!_controls.TryAdd(vlcControlId, videoView))
                {
                    _logger.LogError($"{nameof(CreateVlcControl)}[{vlcControlId}] impossible error: VLC control ID {vlcControlId} already exists in collection");
                    throw new IndexOutOfRangeException($"VLC control ID {vlcControlId} already exists");
                }

                videoView.BeginInit();
                // Layout is suspended while properties are set and resumed in the finally block,
                // even when a step throws.
                MainForm.SuspendLayout();

                try
                {
                    _logger.LogDebug($"{nameof(CreateVlcControl)}[{vlcControlId}] configuring VideoView control");
                    videoView.BackColor = System.Drawing.Color.Black;
                    videoView.Location = new System.Drawing.Point(xLocation, yLocation);
                    // The player is attached only after the control is on the form.
                    videoView.MediaPlayer = null;
                    // The name "videoView" plus the ID is what HideVlcControlAsync and
                    // ShowVlcControlAsync search for, so renaming here breaks those lookups.
                    videoView.Name = $"{nameof(videoView)}{vlcControlId}";
                    videoView.Size = new System.Drawing.Size(width, height);
                    // Setting the maximum and minimum to the same size as Size stops layout from
                    // resizing the view.
                    videoView.MaximumSize = new System.Drawing.Size(width, height);
                    videoView.MinimumSize = new System.Drawing.Size(width, height);
                    videoView.TabIndex = 0;
                    // The cursor is read from an embedded resource stream in this assembly; a
                    // missing resource makes this step throw.
                    videoView.Cursor = new System.Windows.Forms.Cursor(Assembly.GetExecutingAssembly().GetManifestResourceStream("IXRIVIA.Resources.transparent.cur"));

                    _logger.LogDebug($"{nameof(CreateVlcControl)}[{vlcControlId}] adding VideoView control to main form");
                    MainForm.Controls.Add(videoView);

                    _logger.LogDebug($"{nameof(CreateVlcControl)}[{vlcControlId}] bringing VideoView control to front");
                    // Moves the view to the top of the form's z-order so it is drawn over the
                    // browser control.
                    videoView.BringToFront();

                    _logger.LogDebug($"{nameof(CreateVlcControl)}[{vlcControlId}] creating VLC MediaPlayer with aspect ratio {aspectRatio}");
                    // Each control gets its own MediaPlayer, all built on the one shared LibVLC
                    // instance.
                    var mediaPlayer = new MediaPlayer(_vlc)
                    {
                        AspectRatio = aspectRatio
                    };

                    // The result of TryAdd is not checked; the wrapper receives the ID, the player
                    // and the shared LibVLC.
                    _eventListeners.TryAdd(vlcControlId, new VlcMediaPlayer(vlcControlId, mediaPlayer, _vlc));

                    videoView.MediaPlayer = mediaPlayer;

                    _logger.LogDebug($"{nameof(CreateVlcControl)}[{vlcControlId}] creating VLC Media with url {url}");
                    // Uri needs an absolute address, so a null or relative url throws here, after
                    // the view has already been added to the form.
                    var media = new Media(_vlc, new Uri(url));

                    if (!string.IsNullOrEmpty(dshowDevice))
                    {
                        _logger.LogDebug($"{nameof(CreateVlcControl)}[{vlcControlId}] adding VLC Media option :dshow-vdev={dshowDevice}");
                        // A leading colon marks this as a per-media option; it is added before any
                        // caller-supplied options.
                        media.AddOption(":dshow-vdev=" + dshowDevice);
                    }
                    
                    foreach (var option in vlcOptionsAsStrings ?? Array.Empty<string>())
                    {
                        // Options are trimmed of surrounding whitespace but otherwise passed to
                        // VLC unchanged, in the order given.
                        var trimmedOption = option.Trim();
                        _logger.LogDebug($"{nameof(CreateVlcControl)}[{vlcControlId}] adding VLC Media option {trimmedOption}");
                        media.AddOption(trimmedOption);
                    }

                    // With autoPlay false the media is only loaded, and PlayVlcControlAsync can
                    // start it later.
                    if (autoPlay)
                    {
                        _logger.LogInformation($"{nameof(CreateVlcControl)}[{vlcControlId}] auto playing media (autoPlay=true)");
                        mediaPlayer.Play(media);
                    }
                    else
                    {
                        mediaPlayer.Media = media;
                    }
                    
                    // The local Media handle is released once it has been handed to the player.
                    media.Dispose();
                }
                finally
                {
                    // Ensure that the layout is always resumed.
                    MainForm.ResumeLayout(false);
                }
            }));

            // By this point Invoke has returned, so the control is on the form and registered in
            // both dictionaries.
            return vlcControlId;
        }

        /// <summary>
        /// Hides a compatible <see cref="Control"/> compatible with CEF that was created
        /// via <see cref="CreateVlcControl"/>
        /// </summary>
        public void HideVlcControlAsync(int vlcControlId, IJavascriptCallback onComplete = null)
        {
            // Uses a dedicated thread because Invoke blocks until the UI thread has hidden the
            // control.
            Task.Factory.StartNew(() =>
            {
                _logger.LogInformation($"{nameof(HideVlcControlAsync)}; {nameof(vlcControlId)}={vlcControlId}");
                try
                {
                    AssertInitialized();

                    // Looks the control up by name among the form's direct children only, not in
                    // _controls.
                    var controls = MainForm?.Controls.Find($"videoView{vlcControlId}", false);
                    var didHideControl = false;

                    // Exactly one match is required; no match or several matches log a warning and
                    // report false instead of an error.
                    if (controls != null && controls.Length == 1)
                    {
                        MainForm?.Invoke(new Action(() =>
                        {
                            controls[0].Hide();
                            // Invoke runs the block to completion before returning, so this flag
                            // is set before the callback reads it.
                            didHideControl = true;
                            _logger.LogDebug($"{nameof(HideVlcControlAsync)}[{vlcControlId}] successfully hid control");
                        }));
                    }
                    else
                    {
                        _logger.LogWarning($"{nameof(HideVlcControlAsync)}[{vlcControlId}] control not found");
                    }

                    if (onComplete?.CanExecute == true && !(onComplete?.IsDisposed ?? true))
                    {
                        // The callback receives a null error and whether the control was actually
                        // hidden.
                        onComplete.ExecuteAsync(null, didHideControl);
                    }
                }
                catch (Exception exc)
                {
                    _logger.LogError($"{nameof(HideVlcControlAsync)}[{vlcControlId}] failed to hide control; [{exc.GetType().Name}]: {exc.Message}");
                    if (onComplete?.CanExecute == true && !(onComplete?.IsDisposed ?? true))
                    {
                        onComplete.ExecuteAsync($"{exc.GetType().Name}: {exc.Message}");
                    }
                }
                finally
                {
                    // Disposed in every case, so the callback cannot be reused.
                    onComplete?.Dispose();
                }
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Shows a compatible <see cref="Control"/> compatible with CEF that was created
        /// via <see cref="CreateVlcControl"/>
        /// </summary>
        public void ShowVlcControlAsync(int vlcControlId, IJavascriptCallback onComplete = null)
        {
            Task.Factory.StartNew(() =>
            {
                _logger.LogInformation($"{nameof(ShowVlcControlAsync)}; {nameof(vlcControlId)}={vlcControlId}");

                try
                {
                    AssertInitialized();

                    // Same name-based lookup as HideVlcControlAsync; the name comes from
                    // CreateVlcControl.
                    var controls = MainForm?.Controls.Find($"videoView{vlcControlId}", false);
                    var didShowControl = false;

                    // A missing control reports false to the callback rather than an error.
                    if (controls != null && controls.Length == 1)
                    {
                        MainForm?.Invoke(new Action(() =>
                        {

                            controls[0].Show();
                            didShowControl = true;
                            _logger.LogDebug($"{nameof(ShowVlcControlAsync)}[{vlcControlId}] successfully showed control");
                        }));
                    }
                    else
                    {
                        _logger.LogWarning($"{nameof(ShowVlcControlAsync)}[{vlcControlId}] control not found");
                    }

                    if (onComplete?.CanExecute == true && !(onComplete?.IsDisposed ?? true))
                    {
                        // The callback receives a null error and whether the control was shown.
                        onComplete.ExecuteAsync(null, didShowControl);
                    }
                }
                catch (Exception exc)
                {
                    _logger.LogError($"{nameof(ShowVlcControlAsync)}[{vlcControlId}] failed to show control; [{exc.GetType().Name}]: {exc.Message}");
                    if (onComplete?.CanExecute == true && !(onComplete?.IsDisposed ?? true))
                    {
                        onComplete.ExecuteAsync($"{exc.GetType().Name}: {exc.Message}");
                    }
                }
                finally
                {
                    onComplete?.Dispose();
                }
            }, TaskCreationOptions.LongRunning);
        }

        public void DestroyVlcControlAsync(int vlcControlId, IJavascriptCallback onComplete = null)
        {
            // Runs on the default scheduler without LongRunning, unlike create, hide and show.
            Task.Factory.StartNew(() =>
            {
                _logger.LogInformation($"{nameof(DestroyVlcControlAsync)}; {nameof(vlcControlId)}={vlcControlId}");
                
                try
                {
                    // Any failure from DestroyVlcControl, including an unknown ID, goes to the
                    // catch block and is reported to the callback.
                    this.DestroyVlcControl(vlcControlId);
                    if (onComplete?.CanExecute == true && !(onComplete?.IsDisposed ?? true))
                    {
                        // Success is reported with no arguments at all.
                        onComplete.ExecuteAsync();
                    }
                }
                catch (Exception exc)
                {
                    _logger.LogError($"{nameof(DestroyVlcControl)}[{vlcControlId}] failed to destroy control; [{exc.GetType().Name}]: {exc.Message}");
                    if (onComplete?.CanExecute == true && !(onComplete?.IsDisposed ?? true))
                    {
                        onComplete.ExecuteAsync($"{exc.GetType().Name}: {exc.Message}");
                    }
                }
            });
        }

        /// <summary>
        /// Destroy a <see cref="Control"/> compatible with CEF that was created
        /// via <see cref="CreateVlcControl"/>
        /// </summary>
        public void DestroyVlcControl(int vlcControlId)
        {
            _logger.LogInformation($"{nameof(DestroyVlcControl)}; {nameof(vlcControlId)}={vlcControlId}");

            if (MainForm == null)
            {
                var message = "Vlc.MainForm is null; is the main form initialized yet?";
                _logger.LogError(message);
                throw new NullReferenceException(message);
            }

            if (!_vlcInitializationTask.IsCompleted)
            {
                var message = "VLC initialization is not complete";
                _logger.LogError(message);
                throw new Exception(message);
            }

            // Removing controls and stopping players both happen on the UI thread that owns the
            // form.
            MainForm.Invoke(new Action(() =>
            {
                // The listener wrapper is removed and disposed first, even when the control itself
                // is not found afterwards.
                if (_eventListeners.TryRemove(vlcControlId, out var eventListener))
                {
                    eventListener.Dispose();
                }
                
                // Removing from the dictionary first means a second destroy call for the same ID
                // fails with the not-found error.
                if (_controls.TryRemove(vlcControlId, out var control))
                {
                    _logger.LogDebug($"{nameof(DestroyVlcControl)}[{vlcControlId}] removing control from main form");
                    // The control is taken off the form before its player is stopped.
                    MainForm.Controls.Remove(control);

                    // Entries that are not VideoView skip the player cleanup.
                    if (control is not VideoView videoView)
                    {
                        return;
                    }
                    
                    _logger.LogDebug($"{nameof(DestroyVlcControl)}[{vlcControlId}] stopping VideoView media player");
                    // The player is stopped before it is disposed.
                    videoView?.MediaPlayer.Stop();
                    
                    _logger.LogDebug($"{nameof(DestroyVlcControl)}[{vlcControlId}] disposing VideoView media player");
                    videoView?.MediaPlayer.Dispose();
                }
                else
                {
                    _logger.LogWarning($"{nameof(DestroyVlcControl)}[{vlcControlId}] VLC control {vlcControlId} not found");
                    // This is thrown inside Invoke, so it reaches the caller of DestroyVlcControl.
                    throw new IndexOutOfRangeException($"could not find VLC control with id {vlcControlId}");
                }
            }));
        }

        /// <summary>
        /// Works like DestroyVlcControlAsync: an empty callback call on success, or one error
        /// string on failure.
        /// </summary>
        public void DestroyAllVlcControlsAsync(IJavascriptCallback onComplete = null)
        {
            Task.Factory.StartNew(() =>
            {
                this._logger.LogInformation($"{nameof(DestroyAllVlcControlsAsync)}");
                try
                {
                    // Only failures outside the per-control loop, such as logging, can reach the
                    // catch block, because DestroyAllVlcControls swallows errors for each control.
                    this.DestroyAllVlcControls();
                    if (onComplete?.CanExecute == true && !(onComplete?.IsDisposed ?? true))
                    {
                        onComplete.ExecuteAsync();
                    }
                }
                catch (Exception exc)
                {
                    _logger.LogError($"failed to destroy all controls; [{exc.GetType().Name}]: {exc.Message}");
                    if (onComplete?.CanExecute == true && !(onComplete?.IsDisposed ?? true))
                    {
                        onComplete.ExecuteAsync($"{exc.GetType().Name}: {exc.Message}");
                    }
                }
            });
        }

        /// <summary>
        /// Destroy all controls compatible with CEF that were created
        /// via <see cref="CreateVlcControl"/>
        /// </summary>
        public void DestroyAllVlcControls()
        {
            _logger.LogInformation($"{nameof(DestroyAllVlcControls)}");
            
            // Clone the dictionary's keys into an array so it can be iterated safely
            // while the individual items are modified.
            var controlIDs = _controls.Keys.ToArray();
            // Every ID is attempted in turn; one failing destroy does not stop the rest.
            foreach (var controlId in controlIDs)
            {
                try
                {
                    _logger.LogDebug($"destroying VLC control {controlId}");
                    DestroyVlcControl(controlId);
                }
                catch (Exception)
                {
                    // Ignore exceptions, in case this is being called from a tear-down method.
                }
            }

            // Clearing afterwards empties _controls even for IDs whose destroy threw before
            // removing them.
            _controls.Clear();
        }

        public void PauseVlcControlAsync(int vlcControlId, IJavascriptCallback onComplete = null)
        {
            Task.Factory.StartNew(() =>
            {
                this._logger.LogInformation($"{nameof(PauseVlcControlAsync)}; {nameof(vlcControlId)}={vlcControlId}");

                try
                {
                    this.AssertInitialized();
                    // The lookup and the pause both run on the UI thread, and an exception inside
                    // is rethrown here by Invoke.
                    this.MainForm.Invoke(new Action(() =>
                    {
                        if (_controls.TryGetValue(vlcControlId, out var control))
                        {
                            // Every entry added by CreateVlcControl is a VideoView, so this cast
                            // is expected to succeed.
                            var videoView = control as VideoView;
                            // Media that cannot be paused is reported to the callback as a
                            // NotSupportedException rather than being ignored.
                            if (videoView.MediaPlayer.CanPause)
                            {
                                this._logger.LogDebug($"{nameof(PauseVlcControlAsync)}[{vlcControlId}] pausing VideoView media player");
                                videoView.MediaPlayer.Pause();
                            }
                            else
                            {
                                throw new NotSupportedException("the media loaded into VLC does not support pausing");
                            }
                        }
                        else
                        {
                            throw new IndexOutOfRangeException($"could not find VLC control with id {vlcControlId}");
                        }
                    }));

                    // Reached only when Invoke returned without throwing, so success is reported
                    // only after the pause call.
                    if (onComplete?.CanExecute == true && !(onComplete?.IsDisposed ?? true))
                    {
                        onComplete.ExecuteAsync();
                    }
                }
                catch (Exception exc)
                {
                    _logger.LogError($"{nameof(PauseVlcControlAsync)}[{vlcControlId}] failed to pause control; [{exc.GetType().Name}]: {exc.Message}");
                    if (onComplete?.CanExecute == true && !(onComplete?.IsDisposed ?? true))
                    {
                        onComplete.ExecuteAsync($"{exc.GetType().Name}: {exc.Message}");
                    }
                }
            });
        }

        public void StopVlcControlAsync(int vlcControlId, IJavascriptCallback onComplete = null)
        {
            Task.Factory.StartNew(() =>
            {
                this._logger.LogInformation($"{nameof(StopVlcControlAsync)}; {nameof(vlcControlId)}={vlcControlId}");
                try
                {
                    this.AssertInitialized();
                    this.MainForm.Invoke(new Action(() =>
                    {
                        // Unlike pause, stop is issued without first checking the player's state.
                        if (_controls.TryGetValue(vlcControlId, out var control))
                        {
                            var videoView = control as VideoView;
                            this._logger.LogDebug($"{nameof(StopVlcControlAsync)}[{vlcControlId}] stopping VideoView media player");
                            // Stopping keeps the player attached to the view, so
                            // PlayVlcControlAsync or ResumeVlcControlAsync can start it again.
                            videoView.MediaPlayer.Stop();
                        }
                        else
                        {
                            this._logger.LogWarning($"{nameof(StopVlcControlAsync)}[{vlcControlId}] VLC control {vlcControlId} not found");
                            throw new IndexOutOfRangeException($"could not find VLC control with id {vlcControlId}");
                        }
                    }));

                    if (onComplete?.CanExecute == true && !(onComplete?.IsDisposed ?? true))
                    {
                        onComplete.ExecuteAsync();
                    }
                }
                catch (Exception exc)
                {
                    _logger.LogError($"{nameof(StopVlcControlAsync)}[{vlcControlId}] failed to stop control; [{exc.GetType().Name}]: {exc.Message}");
                    if (onComplete?.CanExecute == true && !(onComplete?.IsDisposed ?? true))
                    {
                        onComplete.ExecuteAsync($"{exc.GetType().Name}: {exc.Message}");
                    }
                }
            });
        }

        public void ResumeVlcControlAsync(int vlcControlId, IJavascriptCallback onComplete = null)
        {
            Task.Factory.StartNew(() =>
            {
                this._logger.LogInformation($"{nameof(ResumeVlcControlAsync)}; {nameof(vlcControlId)}={vlcControlId}");

                try
                {
                    this.AssertInitialized();

                    this.MainForm.Invoke(new Action(() =>
                    {
                        // Resume and play run the same steps; both call Play with no argument on
                        // the media already loaded.
                        if (_controls.TryGetValue(vlcControlId, out var control))
                        {
                            var videoView = control as VideoView;
                            this._logger.LogDebug($"{nameof(ResumeVlcControlAsync)}[{vlcControlId}] playing VideoView media player");
                            // Play with no argument continues the current media, whether it was
                            // paused, stopped or never started.
                            videoView.MediaPlayer.Play();
                        }
                        else
                        {
                            throw new IndexOutOfRangeException($"could not find VLC control with id {vlcControlId}");
                        }
                    }));

                    if (onComplete?.CanExecute == true && !(onComplete?.IsDisposed ?? true))
                    {
                        onComplete.ExecuteAsync();
                    }
                }
                catch (Exception exc)
                {
                    _logger.LogError($"{nameof(ResumeVlcControlAsync)}[{vlcControlId}] failed to resume control; [{exc.GetType().Name}]: {exc.Message}");
                    if (onComplete?.CanExecute == true && !(onComplete?.IsDisposed ?? true))
                    {
                        onComplete.ExecuteAsync($"{exc.GetType().Name}: {exc.Message}");
                    }
                }
            });
        }

        public void PlayVlcControlAsync(int vlcControlId, IJavascriptCallback onComplete = null)
        {
            Task.Factory.StartNew(() =>
            {
                this._logger.LogInformation($"{nameof(PlayVlcControlAsync)}; {nameof(vlcControlId)}={vlcControlId}");
                try
                {
                    this.AssertInitialized();
                    this.MainForm.Invoke(new Action(() =>
                    {
                        if (_controls.TryGetValue(vlcControlId, out var control))
                        {
                            var videoView = control as VideoView;
                            this._logger.LogDebug($"{nameof(PlayVlcControlAsync)}[{vlcControlId}] playing VideoView media player");
                            // Starts the media loaded at creation, which is how a control created
                            // with autoPlay false begins playing.
                            videoView.MediaPlayer.Play();
                        }
                        else
                        {
                            throw new IndexOutOfRangeException($"could not find VLC control with id {vlcControlId}");
                        }
                    }));

                    if (onComplete?.CanExecute == true && !(onComplete?.IsDisposed ?? true))
                    {
                        onComplete.ExecuteAsync();
                    }
                }
                catch (Exception exc)
                {
                    _logger.LogError($"{nameof(PlayVlcControlAsync)}[{vlcControlId}] failed to play control; [{exc.GetType().Name}]: {exc.Message}");
                    if (onComplete?.CanExecute == true && !(onComplete?.IsDisposed ?? true))
                    {
                        onComplete.ExecuteAsync($"{exc.GetType().Name}: {exc.Message}");
                    }
                }
            });
        }

        public void SetControlVolumeAsync(int vlcControlId, int volume, IJavascriptCallback onComplete = null)
        {
            Task.Factory.StartNew(() =>
            {
                // Log entries for this method use the prefix SetVolumeControlAsync, not the
                // method's own name.
                this._logger.LogInformation($"SetVolumeControlAsync; {nameof(vlcControlId)}={vlcControlId}, {nameof(volume)}={volume}");
                try
                {
                    this.AssertInitialized();
                    this.MainForm.Invoke(new Action(() =>
                    {
                        if (_controls.TryGetValue(vlcControlId, out var control))
                        {
                            var videoView = control as VideoView;
                            this._logger.LogDebug($"SetVolumeControlAsync[{vlcControlId}] setting volume to {volume}");
                            // The value is passed to the player unchanged; this method applies no
                            // range check.
                            videoView.MediaPlayer.Volume = volume;
                        }
                        else
                        {
                            // An unknown ID is logged as a warning and also reported to the
                            // callback as an error.
                            this._logger.LogWarning($"SetVolumeControlAsync[{vlcControlId}] VLC control {vlcControlId} not found");
                            throw new IndexOutOfRangeException($"could not find VLC control with id {vlcControlId}");

                        }
                    }));

                    if (onComplete?.CanExecute == true && !(onComplete?.IsDisposed ?? true))
                    {
                        onComplete.ExecuteAsync();
                    }
                }
                catch (Exception exc)
                {
                    _logger.LogError($"SetVolumeControlAsync[{vlcControlId}] failed to change player volume; [{exc.GetType().Name}]: {exc.Message}");
                    if (onComplete?.CanExecute == true && !(onComplete?.IsDisposed ?? true))
                    {
                        onComplete.ExecuteAsync($"{exc.GetType().Name}: {exc.Message}");
                    }
                }
            });
        }

        public bool DoesVlcControlExist(int vlcControlId)
        {
            // Checks only the dictionary, without initialization checks or a trip to the UI
            // thread; it says nothing about whether the control is visible or playing.
            return this._controls.ContainsKey(vlcControlId);
        }
    }
}
