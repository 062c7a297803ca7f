/*
 * Captures a window through Windows Graphics Capture with the yellow capture border turned off,
 * and records each step's stage, sizes and timings into a caller-supplied evidence dictionary.
 * Every capture path first runs CheckCaptureAccess, which checks that the needed APIs exist and
 * asks once per process for borderless access. CapturePng takes one frame from a short-lived
 * session and returns it as PNG bytes. LoadingSession keeps a session open across calls, polls its
 * newest frame and hands the pixels to the loading-layout checks. OverlayAvailability,
 * OverlayServiceRetry and OverlayLayout are small state holders for overlay timing, request
 * retries and saved overlay positions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using Windows.Foundation;
using Windows.Foundation.Metadata;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Graphics.Imaging;
using Windows.Security.Authorization.AppCapabilityAccess;
using Windows.Storage.Streams;

internal static class WindowsCapture {
  static readonly Guid GraphicsCaptureItemGuid = new Guid("79C3F95B-31F7-4EC2-A464-632EF5D30760");
  static readonly Guid DxgiDeviceGuid = new Guid("54EC77FA-1377-44E6-8C32-88FD5F44C84C");
  /// <summary>
  /// Created on first use and then shared by the one-shot capture and every LoadingSession, so all
  /// frame pools use the same device.
  /// </summary>
  static readonly Lazy<IDirect3DDevice> Device = new Lazy<IDirect3DDevice>(CreateDevice);
  /// <summary>
  /// Written as a side effect of evaluating BorderlessAllowed, so it only reflects the real result
  /// after that Value has been read.
  /// </summary>
  static string borderlessAccess = "not-requested";
  /// <summary>
  /// The access request runs at most once per process and its answer is cached, so a denial stays
  /// in force until restart.
  /// </summary>
  static readonly Lazy<bool> BorderlessAllowed = new Lazy<bool>(() => {
    if (!ApiInformation.IsPropertyPresent("Windows.Graphics.Capture.GraphicsCaptureSession", "IsBorderRequired") ||
      !ApiInformation.IsMethodPresent("Windows.Graphics.Capture.GraphicsCaptureAccess", "RequestAccessAsync")) {
      borderlessAccess = "unsupported";
      Program.Log("This Windows version does not support borderless capture");
      return false;
    }
    return RequestBorderlessAccess();
  });

  [ComImport]
  [Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  interface IGraphicsCaptureItemInterop {
    IntPtr CreateForWindow([In] IntPtr window, [In] ref Guid iid);
    IntPtr CreateForMonitor([In] IntPtr monitor, [In] ref Guid iid);
  }

  [DllImport("d3d11.dll")]
  static extern int D3D11CreateDevice(
    IntPtr adapter,
    int driverType,
    IntPtr software,
    uint flags,
    IntPtr featureLevels,
    uint featureLevelCount,
    uint sdkVersion,
    out IntPtr device,
    out uint featureLevel,
    out IntPtr immediateContext);

  [DllImport("d3d11.dll")]
  static extern int CreateDirect3D11DeviceFromDXGIDevice(
    IntPtr dxgiDevice,
    out IntPtr graphicsDevice);

  /// <summary>
  /// NoInlining keeps the GraphicsCaptureAccess call in its own compiled method, so the lambda's
  /// presence checks run before that type is needed.
  /// </summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  static bool RequestBorderlessAccess() {
    var access = GraphicsCaptureAccess.RequestAccessAsync(GraphicsCaptureAccessKind.Borderless).AsTask().GetAwaiter().GetResult();
    borderlessAccess = access.ToString();
    Program.Log("Windows borderless capture permission: " + access);
    return access == AppCapabilityAccessStatus.Allowed;
  }

  internal static bool CanCaptureWithoutBorder { get { return BorderlessAllowed.Value; } }

  /// <summary>
  /// A null evidence dictionary is replaced with a throwaway one, so the capture steps can always
  /// write to it.
  /// </summary>
  internal static byte[] CapturePng(IntPtr window, Dictionary<string, object> evidence = null) {
    if (evidence == null) { evidence = new Dictionary<string, object>(); }
    CheckCaptureAccess(evidence);
    return CaptureBorderlessPng(window, evidence);
  }

  /// <summary>
  /// Throws PlatformNotSupportedException when an API is missing and UnauthorizedAccessException
  /// when access is refused; evidence["stage"] shows how far it got.
  /// </summary>
  internal static void CheckCaptureAccess(Dictionary<string, object> evidence) {
    evidence["stage"] = "capture-capabilities";
    evidence["borderlessPropertyAvailable"] = ApiInformation.IsPropertyPresent("Windows.Graphics.Capture.GraphicsCaptureSession", "IsBorderRequired");
    evidence["borderlessAccessApiAvailable"] = ApiInformation.IsMethodPresent("Windows.Graphics.Capture.GraphicsCaptureAccess", "RequestAccessAsync");
    evidence["freeThreadedCaptureAvailable"] = ApiInformation.IsMethodPresent("Windows.Graphics.Capture.Direct3D11CaptureFramePool", "CreateFreeThreaded");
    evidence["borderlessRequested"] = true;
    if (!(bool)evidence["borderlessPropertyAvailable"] || !(bool)evidence["borderlessAccessApiAvailable"] || !(bool)evidence["freeThreadedCaptureAvailable"]) {
      evidence["borderlessAccess"] = "unsupported";
      throw new PlatformNotSupportedException("Windows does not provide the APIs required for borderless window capture");
    }
    evidence["stage"] = "borderless-access";
    // Reading Value here is what fills borderlessAccess, so the copy on the next line must come
    // after it.
    var borderlessAllowed = BorderlessAllowed.Value;
    evidence["borderlessAccess"] = borderlessAccess;
    if (!borderlessAllowed) {
      throw new UnauthorizedAccessException("Windows did not grant borderless capture access");
    }
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  static byte[] CaptureBorderlessPng(IntPtr window, Dictionary<string, object> evidence) {
    var clock = Stopwatch.StartNew();
    evidence["stage"] = "create-capture-item";
    // The frame pool below has a single buffer, and its free-threaded variant raises FrameArrived
    // on a worker thread rather than this one.
    evidence["captureSupported"] = GraphicsCaptureSession.IsSupported();
    var item = CreateItem(window);
    evidence["surfaceWidth"] = item.Size.Width;
    evidence["surfaceHeight"] = item.Size.Height;
    if (item.Size.Width <= 0 || item.Size.Height <= 0) {
      evidence["stage"] = "empty-surface";
      throw new InvalidOperationException("League window has no capturable surface");
    }
    Direct3D11CaptureFrame captured = null;
    evidence["stage"] = "create-capture-session";
    using (var ready = new AutoResetEvent(false))
    using (var pool = Direct3D11CaptureFramePool.CreateFreeThreaded(Device.Value, DirectXPixelFormat.B8G8R8A8UIntNormalized, 1, item.Size))
    using (var session = pool.CreateCaptureSession(item)) {
      evidence["stage"] = "disable-capture-border";
      session.IsBorderRequired = false;
      // Read back after the set, because the property can keep its required value, and that case
      // is treated as refused access.
      evidence["borderRequired"] = session.IsBorderRequired;
      if ((bool)evidence["borderRequired"]) { throw new UnauthorizedAccessException("Windows did not disable the capture border"); }
      // Runs on a capture thread; CompareExchange keeps only the first frame and disposes later
      // ones, so exactly one frame survives to be encoded.
      TypedEventHandler<Direct3D11CaptureFramePool, object> onFrame = (sender, args) => {
        var frame = sender.TryGetNextFrame();
        if (Interlocked.CompareExchange(ref captured, frame, null) != null) { frame.Dispose(); }
        ready.Set();
      };
      pool.FrameArrived += onFrame;
      evidence["stage"] = "start-capture";
      session.StartCapture();
      evidence["captureSetupMs"] = clock.ElapsedMilliseconds;
      evidence["stage"] = "wait-for-frame";
      // Waits up to 1.5 seconds for the first frame before giving up with a TimeoutException.
      if (!ready.WaitOne(1500)) {
        pool.FrameArrived -= onFrame;
        evidence["stage"] = "frame-timeout";
        throw new TimeoutException("Windows Graphics Capture did not return a League frame");
      }
      evidence["frameReadyMs"] = clock.ElapsedMilliseconds;
      pool.FrameArrived -= onFrame;
    }
    // The pool and session are already disposed here, but the frame object taken from them is
    // still used for the copy below.
    if (captured == null) {
      evidence["stage"] = "no-frame";
      throw new InvalidOperationException("Windows Graphics Capture returned no League frame");
    }
    evidence["frameWidth"] = captured.ContentSize.Width;
    evidence["frameHeight"] = captured.ContentSize.Height;
    evidence["stage"] = "copy-surface";
    using (captured)
    using (var bitmap = SoftwareBitmap.CreateCopyFromSurfaceAsync(captured.Surface, BitmapAlphaMode.Premultiplied).AsTask().GetAwaiter().GetResult())
    using (var stream = new InMemoryRandomAccessStream()) {
      evidence["surfaceCopiedMs"] = clock.ElapsedMilliseconds;
      evidence["stage"] = "encode-png";
      var encoder = BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream).AsTask().GetAwaiter().GetResult();
      encoder.SetSoftwareBitmap(bitmap);
      encoder.FlushAsync().AsTask().GetAwaiter().GetResult();
      evidence["pngEncodedMs"] = clock.ElapsedMilliseconds;
      evidence["stage"] = "read-png";
      // The encoder leaves the stream positioned at its end, so it is rewound before the bytes are
      // read out.
      stream.Seek(0);
      using (var input = stream.AsStreamForRead())
      using (var image = new MemoryStream()) {
        input.CopyTo(image);
        return image.ToArray();
      }
    }
  }

  /// <summary>
  /// Keeps one capture session alive for a target window and rebuilds it when the window changes,
  /// after a failure, or when recovery asks for a restart.
  /// </summary>
  internal sealed class LoadingSession : IDisposable {
    Direct3D11CaptureFramePool pool;
    GraphicsCaptureSession session;
    IntPtr window;
    SizeInt32 size;
    /// <summary>
    /// Incremented on each rebuild and never reset, so evidence["windowSession"] tells rebuilt
    /// sessions apart; frames counts usable frames within the current one.
    /// </summary>
    int generation;
    int frames;
    readonly LoadingWindowRecovery recovery = new LoadingWindowRecovery();
    readonly Stopwatch sessionClock = Stopwatch.StartNew();
    /// <summary>
    /// Builds the session ahead of time; on any failure the partial session is torn down so the
    /// next call starts clean.
    /// </summary>
    internal void Prepare(IntPtr target, Dictionary<string, object> evidence) { CheckCaptureAccess(evidence); try { EnsureSession(target, evidence); } catch { Dispose(); throw; } }
    internal byte[] CapturePng(IntPtr target, Dictionary<string, object> evidence, Func<bool> stillLoading = null) {
      CheckCaptureAccess(evidence);
      try {
        var image = CaptureFrame(target, evidence, stillLoading);
        object imageState;
        // When the evidence already reports loading as no longer confirmed, the recovery check is
        // skipped and the session is kept.
        var loadingEnded = evidence.TryGetValue("imageState", out imageState) &&
          Convert.ToString(imageState) == "loading-no-longer-confirmed";
        // A true result from recovery disposes the session, so the next call's EnsureSession
        // builds a new one for the same window.
        if (!loadingEnded && recovery.Observe(sessionClock.ElapsedMilliseconds, image != null)) {
          Dispose();
          evidence["windowSessionRestarted"] = true;
        }
        return image;
      } catch { Dispose(); throw; }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void EnsureSession(IntPtr target, Dictionary<string, object> evidence) {
      // A null pool means there is no session yet or it was disposed; a different handle also
      // forces a rebuild.
      if (pool == null || target != window) {
        Dispose();
        evidence["stage"] = "create-capture-item";
        var item = CreateItem(target);
        size = item.Size;
        if (size.Width <= 0 || size.Height <= 0) { throw new InvalidOperationException("League window has no capturable surface"); }
        evidence["stage"] = "create-capture-session";
        // Two buffers let one frame be held while the next is written, which the drain loop in
        // CaptureFrame relies on.
        pool = Direct3D11CaptureFramePool.CreateFreeThreaded(Device.Value, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, size);
        session = pool.CreateCaptureSession(item);
        evidence["stage"] = "disable-capture-border";
        session.IsBorderRequired = false;
        if (session.IsBorderRequired) { throw new UnauthorizedAccessException("Windows did not disable the capture border"); }
        window = target;
        // window, generation and frames are only updated after the border check passes, so a
        // refused session is never recorded as current.
        generation++;
        frames = 0;
        session.StartCapture();
      }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    byte[] CaptureFrame(IntPtr target, Dictionary<string, object> evidence, Func<bool> stillLoading) {
      EnsureSession(target, evidence);
      evidence["borderRequired"] = false;
      evidence["windowSession"] = generation;
      evidence["surfaceWidth"] = size.Width;
      evidence["surfaceHeight"] = size.Height;
      evidence["stage"] = "poll-frame";
      Direct3D11CaptureFrame frame = null;
      try {
        // Drains at most two queued frames and keeps the newest, disposing the older one; the
        // bound matches the pool's two buffers.
        for (var i = 0; i < 2; ++i) {
          var next = pool.TryGetNextFrame();
          if (next == null) { break; }
          if (frame != null) { frame.Dispose(); }
          frame = next;
        }
        // No frame since the last poll gives null with imageState "no-new-frame"; this is not
        // treated as an error.
        if (frame == null) { evidence["imageState"] = "no-new-frame"; return null; }
        evidence["windowFrames"] = ++frames;
        evidence["frameTimeTicks"] = frame.SystemRelativeTime.Ticks;
        evidence["frameWidth"] = frame.ContentSize.Width;
        evidence["frameHeight"] = frame.ContentSize.Height;
        // A frame whose content size differs from the pool size means the window was resized; it
        // is dropped and the pool is rebuilt at the new size.
        if (frame.ContentSize.Width != size.Width || frame.ContentSize.Height != size.Height) {
          var resized = frame.ContentSize;
          frame.Dispose();
          // Cleared so the finally block does not dispose the same frame a second time.
          frame = null;
          evidence["imageState"] = "resizing";
          // A zero or negative new size leaves the pool unchanged, and the next call hits this
          // branch again.
          if (resized.Width > 0 && resized.Height > 0) { pool.Recreate(Device.Value, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, resized); size = resized; }
          return null;
        }
        evidence["stage"] = "copy-surface";
        // The BGRA byte order of the surface matches Format32bppArgb's layout in memory, so bytes
        // are copied without swapping channels.
        using (var bitmap = SoftwareBitmap.CreateCopyFromSurfaceAsync(frame.Surface, BitmapAlphaMode.Ignore).AsTask().GetAwaiter().GetResult())
        using (var image = new Bitmap(size.Width, size.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb)) {
          if (bitmap.PixelWidth != size.Width || bitmap.PixelHeight != size.Height) { throw new InvalidDataException("Capture surface dimensions changed during copy"); }
          // checked makes a huge surface throw instead of wrapping; for example, 1920 by 1080
          // gives 8,294,400 bytes.
          var pixels = new byte[checked(size.Width * size.Height * 4)];
          bitmap.CopyToBuffer(pixels.AsBuffer());
          var data = image.LockBits(new Rectangle(0, 0, size.Width, size.Height), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
          // Copies row by row because the locked bitmap's Stride can be wider than Width times 4;
          // each source row starts at row times Width times 4.
          try { for (var row = 0; row < size.Height; ++row) { Marshal.Copy(pixels, row * size.Width * 4, IntPtr.Add(data.Scan0, row * data.Stride), size.Width * 4); } }
          finally { image.UnlockBits(data); }
          evidence["stage"] = "validate-loading-layout";
          // A frame that fails the layout check yields null; only a confirmed frame is encoded and
          // returned.
          if (!LoadingReadiness.IsReady(image, evidence)) { return null; }
          return LoadingReadiness.EncodeConfirmed(image, evidence, stillLoading);
        }
      } finally { frame?.Dispose(); }
    }
    public void Dispose() {
      // The finally block still drops the pool and clears the handle if disposing the session
      // throws, so the next EnsureSession always rebuilds.
      try { session?.Dispose(); } finally { session = null; pool?.Dispose(); pool = null; window = IntPtr.Zero; }
    }
  }

  /// <summary>
  /// Wraps a window handle in a GraphicsCaptureItem through the interop interface exposed by the
  /// WinRT activation factory.
  /// </summary>
  static GraphicsCaptureItem CreateItem(IntPtr window) {
    var factory = WindowsRuntimeMarshal.GetActivationFactory(typeof(GraphicsCaptureItem));
    var interop = (IGraphicsCaptureItemInterop)factory;
    var iid = GraphicsCaptureItemGuid;
    var item = interop.CreateForWindow(window, ref iid);
    // GetObjectForIUnknown gives the wrapper its own reference, so the raw reference returned by
    // CreateForWindow is released in finally.
    try { return (GraphicsCaptureItem)Marshal.GetObjectForIUnknown(item); }
    finally { Marshal.Release(item); }
  }

  /// <summary>
  /// Creates a D3D11 device and converts it, through its DXGI interface, into the WinRT
  /// IDirect3DDevice that frame pools require.
  /// </summary>
  static IDirect3DDevice CreateDevice() {
    IntPtr device, context;
    uint level;
    var hr = D3D11CreateDevice(IntPtr.Zero, 1, IntPtr.Zero, 0x20, IntPtr.Zero, 0, 7, out device, out level, out context);
    Marshal.ThrowExceptionForHR(hr);
    IntPtr dxgi = IntPtr.Zero, graphicsDevice = IntPtr.Zero;
    try {
      var iid = DxgiDeviceGuid;
      Marshal.ThrowExceptionForHR(Marshal.QueryInterface(device, ref iid, out dxgi));
      Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgi, out graphicsDevice));
      return (IDirect3DDevice)Marshal.GetObjectForIUnknown(graphicsDevice);
    } finally {
      if (graphicsDevice != IntPtr.Zero) { Marshal.Release(graphicsDevice); }
      if (dxgi != IntPtr.Zero) { Marshal.Release(dxgi); }
      if (context != IntPtr.Zero) { Marshal.Release(context); }
      if (device != IntPtr.Zero) { Marshal.Release(device); }
    }
  }
}

internal sealed class OverlayAvailability {
  bool delivered;
  bool reported;
  DateTime missingSince;

  /// <summary>
  /// Returns true once, after an overlay has been requested but not ready for 3 continuous seconds,
  /// for example missing from t to t+3s.
  /// </summary>
  internal bool Observe(DateTime now, bool requested, bool ready, bool initialWaitAllowed) {
    if (!requested) { missingSince = DateTime.MinValue; return false; }
    if (ready) { delivered = true; missingSince = DateTime.MinValue; return false; }
    // Before the first successful delivery the wait is open-ended while initialWaitAllowed holds,
    // and the timer stays cleared.
    if (initialWaitAllowed && !delivered) { missingSince = DateTime.MinValue; return false; }
    if (missingSince == DateTime.MinValue) { missingSince = now; }
    // reported is never cleared, so later outages of any length return false.
    if (reported || now - missingSince < TimeSpan.FromSeconds(3)) { return false; }
    reported = true;
    return true;
  }
}

/// <summary>
/// Tracks one overlay request: at most 5 counted attempts, a deadline fixed by the first Begin, and
/// the earliest time for the next attempt.
/// </summary>
internal sealed class OverlayServiceRetry {
  internal int Attempts;
  internal DateTime NextUtc = DateTime.MinValue;
  internal DateTime DeadlineUtc = DateTime.MaxValue;
  internal System.Threading.Tasks.Task<string> Request;
  internal bool Rejected;

  /// <summary>
  /// Caps each request at 5 s for heartbeats or 90 s otherwise, and never past the deadline; for
  /// example, 2.3 s left gives 2300, and a passed deadline gives 1.
  /// </summary>
  internal int RequestTimeoutMilliseconds(DateTime now, bool heartbeat) {
    var remaining = Math.Max(1, (int)Math.Ceiling((DeadlineUtc - now).TotalMilliseconds));
    return Math.Min(heartbeat ? 5000 : 90000, remaining);
  }

  /// <summary>
  /// While a request task exists, only its completion allows a new attempt; otherwise the rejection
  /// flag, attempt count, wait time and deadline all gate it.
  /// </summary>
  internal bool CanAttempt(DateTime now) { return Request != null ? Request.IsCompleted : !Rejected && Attempts < 5 && now >= NextUtc && now < DeadlineUtc; }
  internal void Begin(DateTime now, int budgetSeconds = 180) {
    if (!CanAttempt(now)) { throw new InvalidOperationException("Overlay request exceeded its retry budget"); }
    // The deadline is set only on the first Begin, so retries share one budget, 180 seconds by
    // default.
    if (DeadlineUtc == DateTime.MaxValue) { DeadlineUtc = now.AddSeconds(budgetSeconds); }
    ++Attempts;
    // Blocks further attempts until Pending or Defer sets a real wait time.
    NextUtc = DateTime.MaxValue;
  }

  /// <summary>
  /// A pending answer gives the attempt back before waiting, so it does not count toward the limit
  /// of 5.
  /// </summary>
  internal void Pending(string retryAfter, DateTime now) {
    if (Attempts > 0) { --Attempts; }
    Defer(retryAfter, now);
  }

  internal void Defer(string retryAfter, DateTime now) {
    // Accepts a wait in whole seconds or an RFC 1123 date, as in an HTTP Retry-After header; empty
    // means 30 seconds.
    if (string.IsNullOrEmpty(retryAfter)) {
      NextUtc = now.AddSeconds(30);
    } else {
      int seconds;
      // NumberStyles.None rejects signs and spaces, so a value like "-5" goes on to date parsing,
      // where ParseExact throws.
      if (int.TryParse(retryAfter, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out seconds)) {
        NextUtc = now.AddSeconds(Math.Max(1, seconds));
      } else {
        NextUtc = DateTime.ParseExact(retryAfter, "r", System.Globalization.CultureInfo.InvariantCulture,
          System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal);
      }
    }
    // A date already in the past still waits one second.
    if (NextUtc <= now) { NextUtc = now.AddSeconds(1); }
    // MaxValue means no more attempts; for example, a 120-second wait with 100 seconds left before
    // the deadline ends retrying.
    if (Attempts >= 5 || NextUtc >= DeadlineUtc) { NextUtc = DateTime.MaxValue; }
  }
}

/// <summary>
/// Stores up to 7 overlay positions as fractions of the free room in the viewport, so they survive
/// a change of resolution.
/// </summary>
internal sealed class OverlayLayout {
  readonly string path;
  bool persisted;
  /// <summary>
  /// A null entry means that slot uses its default position.
  /// </summary>
  double[][] positions = new double[7][];

  internal OverlayLayout(string path) {
    this.path = path; persisted = File.Exists(path);
    if (!persisted) { return; }
    positions = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<double[][]>(File.ReadAllText(path, System.Text.Encoding.UTF8));
    // Each non-null entry must be two finite numbers between 0 and 1; anything else throws rather
    // than being clamped.
    if (positions == null || positions.Length != 7 || positions.Any(point => point != null && (point.Length != 2 || point.Any(value => double.IsNaN(value) || double.IsInfinity(value) || value < 0d || value > 1d)))) {
      throw new InvalidDataException("Invalid in-game overlay positions: " + path);
    }
  }
  /// <summary>
  /// Detects that a file loaded or written earlier has since been deleted, then forgets all
  /// positions so the defaults apply again.
  /// </summary>
  internal bool ObserveReset() { if (!persisted || File.Exists(path)) { return false; } positions = new double[7][]; persisted = false; return true; }
  /// <summary>
  /// Scales the fraction by the room left for the box; for example, a viewport width of 1920, a box
  /// width of 320 and 0.5 give X 800, then the result is clamped to the viewport.
  /// </summary>
  internal Rectangle Place(int slot, Rectangle defaults, Size viewport) {
    return new Rectangle(
      Math.Max(0, Math.Min(viewport.Width - defaults.Width, positions[slot] == null ? defaults.X : (int)Math.Round(positions[slot][0] * Math.Max(0, viewport.Width - defaults.Width)))),
      Math.Max(0, Math.Min(viewport.Height - defaults.Height, positions[slot] == null ? defaults.Y : (int)Math.Round(positions[slot][1] * Math.Max(0, viewport.Height - defaults.Height)))),
      defaults.Width, defaults.Height);
  }
  internal void Save(int slot, Rectangle bounds, Size viewport) {
    // A save that finds the file deleted only resets and writes nothing, so the deletion wins over
    // the move in progress.
    if (ObserveReset()) { return; }
    // Inverse of Place, with the divisor at least 1; X 800 in the example above gives 0.5.
    positions[slot] = new[] {
      Math.Max(0d, Math.Min(1d, (double)bounds.X / Math.Max(1, viewport.Width - bounds.Width))),
      Math.Max(0d, Math.Min(1d, (double)bounds.Y / Math.Max(1, viewport.Height - bounds.Height)))
    };
    // Written to a side file without a BOM first, then swapped in, so a failed write leaves the
    // existing file intact.
    File.WriteAllText(path + ".tmp", new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(positions), new System.Text.UTF8Encoding(false));
    if (File.Exists(path)) { File.Replace(path + ".tmp", path, null); } else { File.Move(path + ".tmp", path); }
    persisted = true;
  }
}
