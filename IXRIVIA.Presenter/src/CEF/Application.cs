using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CefSharp;
using CefSharp.JavascriptBinding;
using IXRIVIA.CEF.Schemes;
using IXRIVIA.Core;
using IXRIVIA.DigitalSignage.Configuration;
using IXRIVIA.Helpers;
using IXRIVIA.Native;
using CefSharp.WinForms;
using Microsoft.Extensions.Logging;
using Encoder = System.Drawing.Imaging.Encoder;
using Newtonsoft.Json;

namespace IXRIVIA.CEF
{
   internal class Application
   {
      /// <summary>
      /// Created on first read of Instance, and the private constructor keeps this the only
      /// instance, so every caller shares one logger and one set of child windows.
      /// </summary>
      private static readonly Lazy<Application> _instance = new Lazy<Application>(() => new Application());
      /// <summary>
      /// Read once from the entry assembly and then cached for every later GetVersion call.
      /// </summary>
      private static readonly Lazy<string> _version = new Lazy<string>(() =>
         Assembly.GetEntryAssembly().GetName().Version.ToString());
      /// <summary>
      /// Static map from handle to child browser. Each read and write locks on the dictionary
      /// itself, because callers may run off the UI thread while additions and removals happen
      /// inside MainForm.Invoke.
      /// </summary>
      private static readonly Dictionary<int, ChromiumWebBrowser> chromeWindows = new Dictionary<int, ChromiumWebBrowser>();
      private static int _browserHandleCounter = 0;
      private readonly ILogger _logger = LogManager.Factory.CreateLogger<Application>();

      private Application () {}

      /// <summary>
      /// Interlocked keeps handles unique under concurrent calls. They start at 1 and are never
      /// reused, so a destroyed handle stays unknown to later calls.
      /// </summary>
      private static int GetNextBrowserHandle()
      {
         return Interlocked.Increment(ref _browserHandleCounter);
      }

      public static Application Instance => _instance.Value;

      public event EventHandler<PingEventArgs> OnPingReceived;

      /// <summary>
      /// Task.Run returns at once, so the caller does not wait for shutdown. If MainForm is null,
      /// nothing happens.
      /// </summary>
      public void Exit()
      {
         _logger.LogInformation("Application.Exit called; shutting down signage with shutdown source `Signage`");
         Task.Run(() => IxriviaJavaScriptFacade.MainForm?.Shutdown("Signage"));
      }

      public string GetVersion()
      {
         return _version.Value;
      }

      /// <summary>
      /// deferTimeout defaults to 30000 and may be null; both values get to the subscribers
      /// unchanged.
      /// </summary>
      public void Ping(string frameLocation, int? deferTimeout = 30000)
      {
         _logger.LogDebug("received liveness ping (frameLocation = " + frameLocation + ") and (deferTimeout = " + deferTimeout +")");
         // With no subscribers the ping is dropped without notice.
         OnPingReceived?.Invoke(this, new PingEventArgs
         {
            Location = frameLocation,
            deferTimeout = deferTimeout
         });
      }

      /// <summary>
      /// Encodes the bitmap as JPEG at quality 85 and wraps it in JSON with width, height, base64
      /// and size. For a 1920x1080 bitmap that is
      /// {"width":1920,"height":1080,"base64":"...","size":N}, and N also comes back through the
      /// out parameter for logging.
      /// </summary>
      private static string SerializeBitmap(Bitmap bmp, out long size)
      {
         using (MemoryStream stream = new MemoryStream())
         {
            var encoders = ImageCodecInfo.GetImageEncoders();
            ImageCodecInfo codec = null;
            // The loop does not break, so if several encoders report the JPEG format, the last one
            // found is used.
            foreach (var ici in encoders)
            {
               if (ici.FormatID == ImageFormat.Jpeg.Guid)
               {
                  codec = ici;
               }
            }

            if (codec == null)
            {
               throw new Exception("jpg encoder not available");
            }

            EncoderParameters ep = new EncoderParameters(1);
            ep.Param[0] = new EncoderParameter(Encoder.Quality, 85L);
            bmp.Save(stream, codec, ep);
            // The stream started empty, so the position after Save equals the number of encoded
            // bytes.
            long streamLength = stream.Position;
            byte[] streamBytes = new byte[streamLength];
            size = streamLength;

            // Rewinding is needed; copying from the end would copy nothing and leave streamBytes
            // all zero.
            stream.Seek(0, SeekOrigin.Begin);
            // The target stream wraps the array sized from the position, so the encoded bytes fill
            // it exactly.
            stream.CopyTo(new MemoryStream(streamBytes), (int)streamLength);

            return JsonConvert.SerializeObject(
               new
               {
                  width = bmp.Width,
                  height = bmp.Height,
                  base64 = Convert.ToBase64String(streamBytes),
                  size = streamLength
               }
            );
         }
      }

      /// <summary>
      /// Captures the main form's rectangle as JPEG JSON, using its Left and Top as screen
      /// coordinates.
      /// </summary>
      public string CaptureScreen()
      {
         _logger.LogDebug("screenshot requested");

         // Timing is only used for the log line below.
         DateTime start = DateTime.Now;

         int fx = IxriviaJavaScriptFacade.MainForm.Left;
         int fy = IxriviaJavaScriptFacade.MainForm.Top;
         int fw = IxriviaJavaScriptFacade.MainForm.Width;
         int fh = IxriviaJavaScriptFacade.MainForm.Height;

         using Bitmap bm = new Bitmap(fw, fh, PixelFormat.Format32bppArgb);
         using Graphics g = Graphics.FromImage(bm);
         // CopyFromScreen takes whatever pixels are on screen, so anything overlapping the form
         // appears in the image.
         g.CopyFromScreen(fx, fy, 0, 0, new Size(fw, fh), CopyPixelOperation.SourceCopy);

         string json = SerializeBitmap(bm, out var size);

         double msecs = (DateTime.Now - start).TotalMilliseconds;

         _logger.LogInformation("screenshot with dimensions " + bm.Width + "x" +
                                bm.Height + " consisting of " + size +
                                " byte(s) acquired in " + msecs + " msec(s)");
         return json;
      }

      /// <summary>
      /// left and top are offsets inside the process main window, not absolute screen positions.
      /// With the window at (100,50), left=10 and top=20 copy from screen point (110,70). width and
      /// height are not checked here, so values the Bitmap constructor rejects surface as its
      /// exception.
      /// </summary>
      public string CaptureScreenSegment(int left, int top, int width, int height)
      {
         _logger.LogDebug("CaptureScreenSegment requested; left=" + left + ", top=" + top + ", width=" + width + ", height=" + height);

         DateTime start = DateTime.Now;

         var currentProcess = Process.GetCurrentProcess();

         // GetWindowRect is in screen coordinates
         Win32Native.Rect rc = new Win32Native.Rect();
         Win32Native.GetWindowRect(currentProcess.MainWindowHandle, ref rc);
         using Bitmap bm = new Bitmap(width, height, PixelFormat.Format32bppArgb);
         using Graphics g = Graphics.FromImage(bm);
         g.CopyFromScreen(rc.left + left, rc.top + top, 0, 0, new Size(width, height), CopyPixelOperation.SourceCopy);

         string json = SerializeBitmap(bm, out var size);

         double msecs = (DateTime.Now - start).TotalMilliseconds;

         _logger.LogInformation("screenshot segment with dimensions " + bm.Width + "x" +
                                bm.Height + " consisting of " + size +
                                " byte(s) acquired in " + msecs + " msec(s)");
         return json;
      }

      /// <summary>
      /// The greenlist check runs on the joined path before any read. A rejected path is never
      /// opened, and the caller gets UnauthorizedAccessException.
      /// </summary>
      public string GetRootStorageFile(string fileName)
      {
         _logger.LogInformation("GetRootStorage file for " + fileName);
         string fullpath = PathResolver.RootStoragePath + "\\" + fileName;

         if (!FilesystemAccess.IsFilesystemAccessAllowed(fullpath))
         {
            string errmsg = "access denied (not greenlisted) for local path " + fullpath;
            _logger.LogError(errmsg);
            throw new UnauthorizedAccessException(errmsg);
         }

         string base64;
         int size;
         // Read failures such as a missing file are logged with their type and message, then
         // passed on to the caller.
         try
         {
            byte[] bytes = File.ReadAllBytes(fullpath);
            size = bytes.Length;
            base64 = Convert.ToBase64String(bytes);
         }
         catch (Exception e)
         {
            _logger.LogError("failed to acquire root storage file " + fileName + "; [" + e.GetType().Name + "]: " + e.Message);
            throw e;
         }
         
         _logger.LogDebug("returning root storage file " + fileName + " with " + size + " byte(s)");
         // The JSON holds only the base64 content; the byte count is logged but not returned.
         return JsonConvert.SerializeObject(new
         {
            base64 = base64
         });
      }

      /// <summary>
      /// Lists only the files directly in the root storage folder, since GetFiles here does not
      /// recurse. The result has the form {"faFiles":[{"name":…,"extension":…,"path":…}]}.
      /// </summary>
      public string GetListOfRootStorageFiles()
      {
         _logger.LogInformation("GetListOfRootStorageFiles called");
         var fileNames = new List<object>();
         var rootStorageDirInfo = new DirectoryInfo(PathResolver.RootStoragePath);

         foreach (FileInfo fileInfo in rootStorageDirInfo.GetFiles())
         {
            fileNames.Add(new
            {
               name = fileInfo.Name,
               extension = fileInfo.Extension,
               path = fileInfo.FullName
            });
         }

         return JsonConvert.SerializeObject(new { faFiles = fileNames });
      }

      //////////////////////
      // RUNTIME SETTINGS //
      //////////////////////

      public int GetLoggingCode(string b)
      {
         // Returns 0 whatever b holds.
         return 0;
      }

      /////////////////////////
      // GENERAL INTERACTION //
      /////////////////////////

      public void ReloadStartingUrl()
      {
         // Only logs the configured StartupUrl; the reload itself is done by MainForm.
         _logger.LogInformation("ReloadStartingUrl (" + RuntimeConfiguration.Instance.StartupUrl + ")");
         IxriviaJavaScriptFacade.MainForm.ReloadStartingUrl();
      }

      ///////////////////////////////////
      // ADDITIONAL SUBORDINATE FRAMES //
      ///////////////////////////////////

      public int CreateChromeWindow(string url, int xLocation, int yLocation, int width, int height)
      {
         // The handle is taken first so it can appear in every log line of this call, including
         // the clamping warnings.
         int handle = GetNextBrowserHandle();
         _logger.LogInformation("CreateChromeWindow[handle=" + handle + "]; url=" + url + ", xLocation=" + xLocation + ", yLocation=" + yLocation + ", width=" + width + ", height=" + height);

         // Position and size are clamped, not rejected: x=-5 becomes 0 and width=4 becomes 10.
         // There is no upper bound against the form size.
         if (xLocation < 0)
         {
            _logger.LogWarning("requested chrome window xLocation " + xLocation + " is < 0; coercing xLocation to 0");
            xLocation = 0;
         }

         if (yLocation < 0)
         {
            _logger.LogWarning("requested chrome window yLocation " + yLocation + " is < 0; coercing yLocation to 0");
            yLocation = 0;
         }

         if (width < 10)
         {
            _logger.LogWarning("requested chrome window width " + width + " is < 10; coercing width to 10");
            width = 10;
         }

         if (height < 10)
         {
            _logger.LogWarning("requested chrome window height " + height + " is < 10; coercing height to 10");
            height = 10;
         }

         // Invoke runs the block on the UI thread, which WinForms controls need, and blocks until
         // it finishes. So by the time the handle is returned, the browser exists and is
         // registered.
         IxriviaJavaScriptFacade.MainForm.Invoke(new Action(() =>
         {
            _logger.LogDebug("instantiating new ChromiumWebBrowser for browser handle " + handle + " (url=" + url + ")");
            var browserInstance = new ChromiumWebBrowser(url)
            {
               Dock = System.Windows.Forms.DockStyle.None,
               Width = width,
               Height = height,
               Top = yLocation,
               Left = xLocation,
               MenuHandler = new CustomMenuHandler(),
               BrowserSettings = new BrowserSettings
               {
                  DefaultFontSize = 16,
                  DefaultFixedFontSize = 16
               },
               Parent = IxriviaJavaScriptFacade.MainForm,
               RequestHandler = new CustomRequestHandler()
            };

            _logger.LogDebug("adding browser " + handle + " to MainForm controls");
            IxriviaJavaScriptFacade.MainForm.Controls.Add(browserInstance);
            _logger.LogDebug("bringing browser " + handle + " to front");
            // Placing the new browser on top of the z-order keeps it visible over the form's other
            // controls.
            browserInstance.BringToFront();

            // The handle is registered only after the control is added, so lookups never see a
            // browser that is not yet on the form.
            lock (chromeWindows)
            {
               chromeWindows.Add(handle, browserInstance);
            }
         }));

         return handle;
      }

      /// <summary>
      /// Returns false for an unknown handle without touching the UI, and true once the browser has
      /// been removed and disposed.
      /// </summary>
      public bool DestroyChromeWindow(int handle)
      {
         _logger.LogInformation("DestroyChromeWindow; handle=" + handle);

         ChromiumWebBrowser browserInstance;
         lock (chromeWindows)
         {
            if (!chromeWindows.ContainsKey(handle))
            {
               _logger.LogWarning("browser handle " + handle + " does not exist");
               return false;
            }

            browserInstance = chromeWindows[handle];
         }

         // Removing the control, disposing it and dropping the handle all happen under one lock.
         // ExecuteJSOnChromeWindow takes the same lock to get the frame, so it cannot pick up a
         // browser in the middle of disposal.
         IxriviaJavaScriptFacade.MainForm.Invoke(new Action(() =>
         {
            lock (chromeWindows)
            {
               _logger.LogDebug("removing browser control " + handle + " from MainForm controls");
               IxriviaJavaScriptFacade.MainForm.Controls.Remove(browserInstance);
               _logger.LogDebug("disposing of browser control " + handle);
               browserInstance.Dispose();

               _logger.LogDebug("removing browser control " + handle + " from internal tracking");
               chromeWindows.Remove(handle);
            }
         }));

         return true;
      }

      /// <summary>
      /// Runs script in the child browser's main frame and returns the result as a string, or ""
      /// for an unknown handle. With wrapEval, jsToExecute must be an expression, and its value
      /// comes back JSON-encoded.
      /// </summary>
      public string ExecuteJSOnChromeWindow(int handle, string jsToExecute, bool wrapEval = true)
      {
         _logger.LogInformation("ExecuteJSOnChromeWindow; handle=" + handle + ", jsToExecute=" + jsToExecute + ", wrapEval=" + wrapEval);
         lock (chromeWindows)
         {
            if (!chromeWindows.ContainsKey(handle))
            {
               _logger.LogError("cannot execute JS because browser handle " + handle + " does not exist");
               return "";
            }
         }

         if (wrapEval)
         {
            // For example, "document.title" becomes an immediately invoked function returning
            // JSON.stringify(document.title), which yields a quoted string such as "\"Home\"".
            jsToExecute = @"(function () { return JSON.stringify(" + jsToExecute + "); })();";
         }

         Task<JavascriptResponse> output;
         lock (chromeWindows)
         {
            output = chromeWindows[handle]
               .GetMainFrame()
               .EvaluateScriptAsync(jsToExecute);
         }

         // Waits up to 2700 milliseconds for the evaluation.
         output.Wait(2700);
         return (string)output.Result.Result;
      }
      /// <summary>
      /// Takes a snapshot and clears the map under the lock, so every handle becomes unknown at
      /// once. The slower UI-thread disposal then runs outside the lock.
      /// </summary>
      public void DestroyAllChromeWindows()
      {
         _logger.LogInformation("DestroyAllChromeWindows");
         List<KeyValuePair<int, ChromiumWebBrowser>> browsers;
         lock (chromeWindows)
         {
            browsers = chromeWindows.ToList();
            chromeWindows.Clear();
         }

         foreach (KeyValuePair<int, ChromiumWebBrowser> kv in browsers)
         {
            int handle = kv.Key;
            ChromiumWebBrowser window = kv.Value;

            // Each window is disposed in its own try, so a failure on one is logged and the rest
            // are still removed.
            try
            {
               IxriviaJavaScriptFacade.MainForm.Invoke(new Action(() =>
               {
                  _logger.LogInformation("destroying browser window " + handle);
                  IxriviaJavaScriptFacade.MainForm.Controls.Remove(window);
                  window.Dispose();
               }));
            }
            catch (Exception e)
            {
               _logger.LogError("failed to destory browser window " + handle + "; [" + e.GetType().Name + "]: " +
                                e.Message);
            }
         }
      }

      /// <summary>
      /// Carries one ping to subscribers. The setters are internal, so only code in this assembly
      /// fills them in.
      /// </summary>
      public class PingEventArgs : EventArgs
      {
         public string Location { get; internal set; }

         public int? deferTimeout { get; internal set; }
      }
   }
}
