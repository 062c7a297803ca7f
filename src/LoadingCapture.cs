/*
 * Captures a game window's loading screen as PNG bytes and records diagnostic evidence about every
 * attempt. CapturePng sets the thread DPI context and calls Capture, which first tries a
 * display-duplication route (VisibleDisplay, AttemptRoute, Display), then a window-capture
 * session, and finally at most one foreground request followed by another display attempt.
 * Uncovered walks the windows treated as lying above the target to decide whether its client area
 * is visible, and collects bottom taskbar rectangles that are later painted black. Route-disabled
 * flags, last failures, a four-entry error list, the focus timestamp and the bounds-stability
 * clock live on the instance and persist across calls until Dispose. LoadingFocusClaim keeps one
 * empty marker file per region and game on disk, so a claim succeeds only while no marker for that
 * pair exists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Uses the file system as a cross-process, cross-run record of which region and game pairs have
/// already had a focus attempt.
/// </summary>
static class LoadingFocusClaim {
    internal static string DirectoryPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "VelneRel Desktop",
        "loading-focus-attempts");

    /// <summary>
    /// Returns true only when this call creates the marker for the pair; a second call with the
    /// same region and gameId returns false while the marker exists.
    /// </summary>
    internal static bool TryUse(string region, string gameId) {
        Directory.CreateDirectory(DirectoryPath);
        // The pair is hashed so any characters in region or gameId yield a fixed-length hex file
        // name, for example 64 upper-case hex digits once BitConverter's dashes are removed.
        string digest;
        using (SHA256 algorithm = SHA256.Create())
            digest = BitConverter.ToString(algorithm.ComputeHash(
                Encoding.UTF8.GetBytes(region + ":" + gameId))).Replace("-", "");
        string path = Path.Combine(DirectoryPath, digest + ".attempt");
        try {
            // FileMode.CreateNew makes creation atomic: it fails when the file already exists,
            // which is the signal that the claim was taken earlier.
            using (File.Open(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
        } catch (IOException) {
            // An IOException with the file present means it was already claimed; any other IO
            // failure, with no file left behind, propagates to the caller.
            if (File.Exists(path))
                return false;
            throw;
        }
        // Pruning runs only after a successful claim and deletes markers last written more than
        // seven days ago, so old pairs can be claimed again once a later claim has cleared them.
        foreach (string old in Directory.GetFiles(DirectoryPath, "*.attempt")) {
            if (File.GetLastWriteTimeUtc(old) < DateTime.UtcNow.AddDays(-7))
                File.Delete(old);
        }
        return true;
    }
}

/// <summary>
/// Acquires and encodes the visible loading screen. Display capture is tried before window capture;
/// at most one focus request is attempted per match when neither route yields an image.
/// </summary>
sealed class LoadingCapture : IDisposable {
    /// <summary>
    /// Sequential layout matches the native four-int rectangle passed to user32, dwmapi, gdi32 and
    /// the display capture library; Right and Bottom are exclusive edges in the overlap tests
    /// below.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Rect { internal int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)]
    struct Point { internal int X, Y; }
    /// <summary>
    /// Callback shape for EnumWindows; returning false stops the enumeration early.
    /// </summary>
    delegate bool WindowVisitor(IntPtr window, IntPtr parameter);
    /// <summary>
    /// Native display capture handle, created lazily by Display, reused across calls, and released
    /// only by Dispose.
    /// </summary>
    IntPtr display;
    /// <summary>
    /// windowUnavailable and displayUnavailable disable a route for the rest of this instance's
    /// life after a Permanent error; foregroundAttempted limits focus recovery to one try per
    /// instance; displayForeground tracks whether the window was foreground on the last check.
    /// </summary>
    bool windowUnavailable, displayUnavailable, foregroundAttempted, displayForeground;
    /// <summary>
    /// QueryPerformanceCounter value taken when the window most recently became foreground; frames
    /// older than this are rejected.
    /// </summary>
    long displayFocusTick;
    /// <summary>
    /// stableSince and stableBounds form a clock that restarts whenever the client bounds change or
    /// the window is hidden or minimized.
    /// </summary>
    DateTime stableSince;
    Rect stableBounds;
    /// <summary>
    /// Last error object per route, copied into evidence on every Capture call so a later report
    /// still shows why a route stopped.
    /// </summary>
    object windowFailure, displayFailure;
    Dictionary<string, object> recovery;
    /// <summary>
    /// Holds at most the four most recent route errors; RecordError drops the oldest first.
    /// </summary>
    readonly List<object> errors = new List<object>();
    readonly WindowsCapture.LoadingSession windowCapture = new WindowsCapture.LoadingSession();
    /// <summary>
    /// Set once window preparation succeeds, so PrepareWindow does nothing afterward and Capture
    /// may try the window route even while the window is undersized.
    /// </summary>
    bool preparedWindow;

    [DllImport("ArenaDisplayCapture.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr CreateDisplayCapture();

    [DllImport("ArenaDisplayCapture.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern void DestroyDisplayCapture(IntPtr handle);

    [DllImport("ArenaDisplayCapture.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern int CaptureDisplay(IntPtr handle, IntPtr window, Rect area,
        IntPtr pixels, int stride, out DisplayInfo info);

    /// <summary>
    /// Filled by CaptureDisplay; FrameTime is compared directly with a QueryPerformanceCounter
    /// value, so it is expected in the same units.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct DisplayInfo {
        internal int Stage, Width, Height, Rotation, Vendor, Device;
        internal Rect Monitor;
        internal ulong FrameTime;
    }

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool GetClientRect(IntPtr window, out Rect rect);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool GetWindowDisplayAffinity(IntPtr window, out uint affinity);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool ClientToScreen(IntPtr window, ref Point point);

    [DllImport("user32.dll")] static extern bool IsIconic(IntPtr window);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr window);
    [DllImport("kernel32.dll")]
    static extern bool QueryPerformanceCounter(out long value);
    [DllImport("user32.dll")] static extern bool ShowWindowAsync(IntPtr window, int command);
    [DllImport("user32.dll")] static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll", SetLastError = true)]
    static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);
    [DllImport("user32.dll")] static extern IntPtr GetWindowLongPtr(IntPtr window, int index);
    [DllImport("user32.dll")] static extern bool EnumWindows(WindowVisitor visit, IntPtr parameter);
    [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr window, out Rect rect);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);
    [DllImport("kernel32.dll")] static extern uint GetCurrentProcessId();
    [DllImport("dwmapi.dll")]
    static extern int DwmGetWindowAttribute(IntPtr window, int attribute, out int value, int size);
    /// <summary>
    /// Second binding of DwmGetWindowAttribute whose out parameter is a Rect, used to read frame
    /// bounds without marshalling through an int.
    /// </summary>
    [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")]
    static extern int GetFrameBounds(IntPtr window, int attribute, out Rect bounds, int size);
    [DllImport("user32.dll")] static extern bool GetLayeredWindowAttributes(IntPtr window,
        out uint color, out byte alpha, out uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetClassName(IntPtr window, StringBuilder name, int size);
    [DllImport("user32.dll")] static extern int GetWindowRgn(IntPtr window, IntPtr region);
    [DllImport("gdi32.dll")] static extern IntPtr CreateRectRgn(int left, int top, int right, int bottom);
    [DllImport("gdi32.dll")] static extern bool RectInRegion(IntPtr region, ref Rect rect);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr handle);

    /// <summary>
    /// Skips hidden or minimized windows and already-prepared sessions; a failure only disables the
    /// window route when Permanent classifies it, so transient errors allow a retry on the next
    /// call.
    /// </summary>
    internal void PrepareWindow(IntPtr window, Dictionary<string, object> evidence) {
        if (windowUnavailable || preparedWindow || !IsWindowVisible(window) || IsIconic(window)) return;
        try {
            windowCapture.Prepare(window, evidence);
            preparedWindow = true;
        } catch (Exception error) {
            windowUnavailable = Permanent(error);
            RecordError("window", error, evidence);
        }
    }

    /// <summary>
    /// Writes the foreground handle under "foregroundBefore" or "foregroundAfter" depending on
    /// phase. Losing the foreground clears displayForeground, so the next time the window is
    /// foreground a fresh timestamp is taken and earlier frames stop counting.
    /// </summary>
    bool HasDisplayFocus(IntPtr window, Dictionary<string, object> evidence, string phase) {
        IntPtr foreground = GetForegroundWindow();
        evidence["foreground" + phase] = foreground.ToInt64();
        if (foreground != window) {
            displayForeground = false;
            evidence["imageState"] = "not-foreground";
            return false;
        }
        if (!displayForeground) {
            if (!QueryPerformanceCounter(out displayFocusTick))
                throw new InvalidOperationException("Focus timestamp unavailable");
            displayForeground = true;
        }
        evidence["focusTimeTicks"] = displayFocusTick;
        return true;
    }

    /// <summary>
    /// True only when the extended style has bit 0x00080000, the layered attributes were read, flag
    /// bit 0x2 is set and alpha is 0; such a window is fully transparent and is skipped as a
    /// blocker.
    /// </summary>
    internal static bool TransparentOverlay(long style, bool alphaKnown, byte alpha, uint alphaFlags) {
        return (style & 0x00080000) != 0 && alphaKnown && (alphaFlags & 0x00000002) != 0 && alpha == 0;
    }

    /// <summary>
    /// Needs both bits of 0x00080020 in the style and rejects the case where the low two flag bits
    /// are exactly 0x2. Example: style 0x000800A0 with flags 0x1 is a candidate; the same style
    /// with flags 0x2 is not.
    /// </summary>
    internal static bool OverlayCandidate(long style, bool alphaKnown, uint alphaFlags) {
        return (style & 0x00080020) == 0x00080020 &&
            !(alphaKnown && (alphaFlags & 0x3) == 0x2);
    }

    /// <summary>
    /// GetClientRect reports a rectangle at 0,0, so Right and Bottom are the width and height.
    /// Example: origin 100,50 with a 1280x720 client gives 100,50,1380,770 in screen coordinates.
    /// Either call failing throws Win32Exception.
    /// </summary>
    static Rect Bounds(IntPtr window) {
        Rect client; Point origin = new Point();
        if (!GetClientRect(window, out client) || !ClientToScreen(window, ref origin))
            throw new Win32Exception();
        return new Rect { Left = origin.X, Top = origin.Y, Right = origin.X + client.Right,
            Bottom = origin.Y + client.Bottom };
    }

    /// <summary>
    /// Returns true only when the target is reached during enumeration and no window enumerated
    /// before it blocks the client area; taskbars and overlay candidates are let through.
    /// </summary>
    static bool Uncovered(IntPtr window, Dictionary<string, object> evidence = null,
        List<Rect> masks = null) {
        if (!IsWindowVisible(window) || IsIconic(window)) return false;
        Rect area = Bounds(window);
        // Client areas smaller than 640x360 are never treated as capturable.
        if (area.Right - area.Left < 640 || area.Bottom - area.Top < 360) return false;
        bool found = false, covered = false, overlayCandidate = false;
        uint ownProcess = GetCurrentProcessId();
        List<object> intersections = new List<object>();
        // Windows visited before the target are treated as lying above it; reaching the target
        // sets found and stops the walk, so windows below it are never examined.
        EnumWindows(delegate (IntPtr other, IntPtr unused) {
            if (other == window) { found = true; return false; }
            if (!IsWindowVisible(other) || IsIconic(other)) return true;
            uint otherProcess; GetWindowThreadProcessId(other, out otherProcess);
            // Windows of this process are ignored, so the program's own UI never counts as
            // covering the game.
            if (otherProcess == ownProcess) return true;
            int cloaked;
            // A successful query reporting a nonzero cloaked value means the window is not
            // actually drawn, so it is skipped.
            if (DwmGetWindowAttribute(other, 14, out cloaked, 4) == 0 && cloaked != 0)
                return true;
            Rect otherBounds;
            // Frame bounds are tried first, then the plain window rectangle; if both fail the
            // target is conservatively treated as covered.
            if (GetFrameBounds(other, 9, out otherBounds, Marshal.SizeOf(typeof(Rect))) != 0 &&
                !GetWindowRect(other, out otherBounds)) {
                covered = true;
                return false;
            }
            // Edges are exclusive: a window whose left edge equals the area's right edge does not
            // overlap.
            if (otherBounds.Left >= area.Right || otherBounds.Right <= area.Left ||
                otherBounds.Top >= area.Bottom || otherBounds.Bottom <= area.Top)
                return true;
            IntPtr region = CreateRectRgn(0, 0, 0, 0);
            try {
                Rect origin;
                if (region != IntPtr.Zero && GetWindowRect(other, out origin)) {
                    // The area is shifted into the other window's coordinates because window
                    // regions are relative to the window origin. A region type of 1 skips the
                    // window outright; a larger type skips it when the region does not reach the
                    // area. Without a region, the checks below run.
                    int regionType = GetWindowRgn(other, region);
                    Rect local = new Rect { Left = area.Left - origin.Left,
                        Top = area.Top - origin.Top,
                        Right = area.Right - origin.Left, Bottom = area.Bottom - origin.Top };
                    if (regionType == 1 || regionType > 1 && !RectInRegion(region, ref local)) return true;
                }
            } finally { if (region != IntPtr.Zero) DeleteObject(region); }
            long style = GetWindowLongPtr(other, -20).ToInt64();
            byte otherAlpha; uint otherColor, otherAlphaFlags;
            bool otherAlphaKnown = GetLayeredWindowAttributes(other, out otherColor, out otherAlpha,
                out otherAlphaFlags);
            if (TransparentOverlay(style, otherAlphaKnown, otherAlpha, otherAlphaFlags))
                return true;
            StringBuilder classBuilder = new StringBuilder(128);
            GetClassName(other, classBuilder, classBuilder.Capacity);
            // Process details are fetched only for windows that actually overlap, keeping the cost
            // of describing processes off the common path.
            Dictionary<string, object> processDetails = CaptureProcessBinding.Describe(otherProcess);
            object executable;
            string imageName = processDetails.TryGetValue("imageName", out executable)
                ? Convert.ToString(executable) : "";
            // Besides the generic style test, one specific window class and executable pair with
            // both style bits set is accepted whatever its layered flags are.
            bool capturedOverlayCandidate = OverlayCandidate(style, otherAlphaKnown,
                otherAlphaFlags) ||
                ((style & 0x00080020) == 0x00080020 &&
                 classBuilder.ToString() == "CEF-OSC-WIDGET" &&
                 String.Equals(imageName, "NVIDIA Overlay.exe", StringComparison.OrdinalIgnoreCase));
            // Taskbars only qualify when collected by Display, which passes a mask list; other
            // callers still let them through without masking.
            bool taskbar = BottomTaskbar(area, otherBounds, classBuilder.ToString(), imageName);
            if (taskbar && masks != null) masks.Add(otherBounds);
            // At most four overlapping windows are described in evidence, though every one is
            // still evaluated.
            if (intersections.Count < 4)
                intersections.Add(new { process = processDetails, windowClass = classBuilder.ToString(),
                    extendedStyle = style,
                    bounds = new { left = otherBounds.Left, top = otherBounds.Top,
                        right = otherBounds.Right, bottom = otherBounds.Bottom },
                    layeredKnown = otherAlphaKnown,
                    layeredAlpha = otherAlphaKnown ? (int?)otherAlpha : null,
                    layeredFlags = otherAlphaFlags,
                    disposition = taskbar ? "mask-bottom-taskbar" :
                        (capturedOverlayCandidate ? "validate-pixels" : "opaque-blocker") });
            if (taskbar) return true;
            if (capturedOverlayCandidate) { overlayCandidate = true; return true; }
            // Any other overlapping window blocks capture and ends the enumeration.
            covered = true; return false;
        }, IntPtr.Zero);
        if (evidence != null) {
            evidence["overlappingWindows"] = intersections.ToArray();
            // A missing target or any blocker gives "blocked"; overlay candidates alone give
            // "validate-overlay-candidate", and the return value is still true.
            evidence["visibilityDecision"] = !found || covered ? "blocked" :
                overlayCandidate ? "validate-overlay-candidate" : "uncovered";
        }
        return found && !covered;
    }

    /// <summary>
    /// Only the shell tray window classes owned by explorer.exe count. Example: a 1080-high area at
    /// top 0 needs the taskbar top at 972 or lower and its bottom at 1080 or beyond, so 1040 to
    /// 1080 qualifies.
    /// </summary>
    internal static bool BottomTaskbar(Rect area, Rect bounds, string windowClass,
        string executable) {
        return (windowClass == "Shell_TrayWnd" || windowClass == "Shell_SecondaryTrayWnd") &&
            String.Equals(executable, "explorer.exe", StringComparison.OrdinalIgnoreCase) &&
            bounds.Top >= area.Top + ((area.Bottom - area.Top) * 0.9) &&
            bounds.Bottom >= area.Bottom;
    }

    /// <summary>
    /// Masks are in screen coordinates and are shifted by the area origin, then clipped to the
    /// bitmap. Example: area 0,0 at 1920x1080 and taskbar 0,1040,1920,1080 paints 1920x40 black at
    /// row 1040.
    /// </summary>
    internal static void MaskCoveredEdges(Bitmap bitmap, Rect area, List<Rect> masks) {
        using (Graphics graphics = Graphics.FromImage(bitmap))
            foreach (Rect mask in masks) {
                Rectangle overlap = Rectangle.Intersect(new Rectangle(0, 0,
                    bitmap.Width, bitmap.Height), new Rectangle(mask.Left - area.Left,
                    mask.Top - area.Top, mask.Right - mask.Left, mask.Bottom - mask.Top));
                if (!overlap.IsEmpty) graphics.FillRectangle(Brushes.Black, overlap);
            }
    }

    /// <summary>
    /// These exception types describe a missing library, entry point, platform feature or
    /// permission, which would fail the same way on every retry; anything else is treated as
    /// transient.
    /// </summary>
    static bool Permanent(Exception error) {
        return error is MissingMemberException || error is TypeLoadException ||
            error is PlatformNotSupportedException || error is UnauthorizedAccessException ||
            error is DllNotFoundException || error is BadImageFormatException;
    }

    /// <summary>
    /// Top-level exception fields are overwritten on every error, while routeErrors keeps up to
    /// four entries across calls; only display errors mark acquisitionError.
    /// </summary>
    void RecordError(string route, Exception error, Dictionary<string, object> evidence) {
        evidence["exceptionType"] = error.GetType().Name;
        evidence["hresult"] = error.HResult;
        object routeError = new {
            route,
            exceptionType = error.GetType().Name,
            hresult = error.HResult,
            stage = evidence.ContainsKey("stage") ? evidence["stage"] : null,
            permanent = Permanent(error),
            stack = Program.DiagnosticStack(error)
        };
        if (errors.Count == 4) errors.RemoveAt(0);
        errors.Add(routeError);
        if (route == "window") windowFailure = routeError;
        else { displayFailure = routeError; evidence["acquisitionError"] = true; }
        evidence["routeErrors"] = errors.ToArray();
    }

    /// <summary>
    /// Sequence: foreground check, visibility with taskbar masks, crop, native capture, foreground
    /// recheck, frame age check, bounds and visibility recheck, masking, readiness, encoding.
    /// Returning null means no usable image this time; exceptions go to VisibleDisplay.
    /// </summary>
    byte[] Display(IntPtr window, Dictionary<string, object> evidence, Func<bool> stillLoading) {
        evidence["captureMethod"] = "dxgi-display";
        evidence["stage"] = "display-bounds";
        if (!HasDisplayFocus(window, evidence, "Before")) return null;
        List<Rect> edgeMasks = new List<Rect>();
        if (!Uncovered(window, evidence, edgeMasks)) {
            evidence["imageState"] = "covered";
            return null;
        }
        Rect area = Bounds(window);
        int width = area.Right - area.Left, height = area.Bottom - area.Top;
        evidence["displayCrop"] = new { left = area.Left, top = area.Top, width, height };
        evidence["monitorCount"] = GetSystemMetrics(80);
        evidence["stage"] = "display-initialize";
        // The native handle is created once and reused; a zero handle after creation is reported
        // as allocation failure.
        if (display == IntPtr.Zero) display = CreateDisplayCapture();
        if (display == IntPtr.Zero) throw new OutOfMemoryException("Display capture allocation failed");
        using (Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb)) {
            BitmapData
                    data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly,
                    PixelFormat.Format32bppArgb);
            DisplayInfo info;
            int result;
            // UnlockBits runs in finally so the bitmap is never left locked, even when the native
            // call throws.
            try {
                result = CaptureDisplay(display, window, area, data.Scan0, data.Stride, out info);
            } finally { bitmap.UnlockBits(data); }
            // Native diagnostics are written before the HRESULT is checked, so they survive when
            // ThrowExceptionForHR throws a negative result.
            evidence["displayFrameTime"] = info.FrameTime;
            evidence["displayStage"] = info.Stage;
            evidence["displayHresult"] = result;
            evidence["displayAdapter"] = new { vendor = info.Vendor, device = info.Device };
            evidence["displayBounds"] = new {
                left = info.Monitor.Left, top = info.Monitor.Top,
                width = info.Monitor.Right - info.Monitor.Left,
                height = info.Monitor.Bottom - info.Monitor.Top };
            evidence["displaySurface"] = new {
                width = info.Width, height = info.Height,
                rotation = info.Rotation, frameTime = info.FrameTime };
            evidence["stage"] = "display-frame";
            Marshal.ThrowExceptionForHR(result);
            if (!HasDisplayFocus(window, evidence, "After")) return null;
            // Rejects a frame produced before the window's current foreground stretch began, since
            // such a frame may show whatever was on screen before.
            if (info.FrameTime < (ulong)displayFocusTick) {
                evidence["imageState"] = "frame-before-focus";
                return null;
            }
            // A move, resize or new blocker during capture would make the crop wrong, so it is
            // thrown rather than returned as a null attempt.
            Rect stableArea = Bounds(window);
            if (!Uncovered(window, evidence, edgeMasks) || !stableArea.Equals(area))
                throw new InvalidOperationException("League moved or became covered during capture");
            MaskCoveredEdges(bitmap, area, edgeMasks);
            evidence["stage"] = "validate-loading-layout";
            if (!LoadingReadiness.IsReady(bitmap, evidence)) return null;
            return LoadingReadiness.EncodeConfirmed(bitmap, evidence, stillLoading);
        }
    }

    /// <summary>
    /// Each attempt writes into a fresh route dictionary. In finally, selected keys plus elapsed
    /// time are appended to evidence "routes" (oldest dropped at four), then every route entry is
    /// copied into evidence, overwriting earlier values. Exceptions are tagged and rethrown.
    /// </summary>
    byte[] AttemptRoute(string method, Dictionary<string, object> evidence,
        Func<Dictionary<string, object>, byte[]> capture) {
        Dictionary<string, object> route = new Dictionary<string, object> {
            { "captureMethod", method } };
        System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
        try { return capture(route); }
        catch (Exception error) {
            route["imageState"] = "capture-error";
            route["exceptionType"] = error.GetType().Name;
            route["hresult"] = error.HResult;
            throw;
        } finally {
            Dictionary<string, object> summary = new Dictionary<string, object> {
                { "elapsedMs", stopwatch.ElapsedMilliseconds } };
            foreach (string name in new[] {
                "captureMethod", "stage", "imageState", "exceptionType", "hresult",
                "sampleMinBrightness", "sampleMaxBrightness", "darkSamples", "sampleCount",
                "loadingPanelsReady", "loadingPanelFramesReady", "loadingPortraitRanges",
                "displayHresult", "displayFrameTime", "windowSession", "windowFrames",
                "windowSessionRestarted", "frameTimeTicks", "frameWidth", "frameHeight",
                "foregroundBefore", "foregroundAfter", "focusTimeTicks",
                "loadingConfirmedBeforeEncoding", "pngEncodedMs" })
                if (route.ContainsKey(name)) summary[name] = route[name];
            object value;
            if (!evidence.TryGetValue("routes", out value))
                evidence["routes"] = value = new List<object>();
            List<object> routes = (List<object>)value;
            if (routes.Count == 4) routes.RemoveAt(0);
            routes.Add(summary);
            foreach (var item in route) evidence[item.Key] = item.Value;
        }
    }

    /// <summary>
    /// The 0x887A0027 HRESULT is recorded as "no-new-frame" and neither logged as an error nor able
    /// to disable the route; any other exception is recorded and disables the route only when
    /// Permanent.
    /// </summary>
    byte[] VisibleDisplay(IntPtr window, Dictionary<string, object> evidence,
        Func<bool> stillLoading) {
        if (!displayUnavailable) {
            byte[] bytes = AttemptRoute("dxgi-display", evidence, route => {
                try { return Display(window, route, stillLoading); }
                catch (COMException error) when (error.HResult == unchecked((int)0x887A0027)) {
                    route["imageState"] = "no-new-frame";
                    return null;
                } catch (Exception error) {
                    displayUnavailable = Permanent(error);
                    route["imageState"] = "capture-error";
                    RecordError("display", error, route);
                    return null;
                }
            });
            if (bytes != null || LoadingEnded(evidence)) return bytes;
        }
        return null;
    }

    /// <summary>
    /// The thread's DPI awareness context is switched for the whole capture and restored in
    /// finally; a zero return from the switch means failure and is thrown with the last Win32
    /// error.
    /// </summary>
    internal byte[] CapturePng(IntPtr window, Dictionary<string, object> evidence,
        bool allowForeground, Func<bool> stillLoading = null, Func<bool> claimFocus = null) {
        IntPtr oldAwareness = SetThreadDpiAwarenessContext((IntPtr)(-4));
        if (oldAwareness == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
        try { return Capture(window, evidence, allowForeground, stillLoading, claimFocus); }
        finally { SetThreadDpiAwarenessContext(oldAwareness); }
    }

    /// <summary>
    /// True only when a route set imageState to "loading-no-longer-confirmed"; callers then stop
    /// trying further routes and return whatever that route produced.
    /// </summary>
    static bool LoadingEnded(Dictionary<string, object> evidence) {
        object state;
        return evidence.TryGetValue("imageState", out state) &&
            Convert.ToString(state) == "loading-no-longer-confirmed";
    }

    byte[] Capture(IntPtr window, Dictionary<string, object> evidence,
        bool allowForeground, Func<bool> stillLoading, Func<bool> claimFocus) {
        // Persistent route state is copied into evidence first, so a call that returns early still
        // reports it.
        evidence["capturePolicy"] = "focused-loading-once-v7";
        evidence["windowRouteDisabled"] = windowUnavailable;
        evidence["displayRouteDisabled"] = displayUnavailable;
        evidence["windowRouteFailure"] = windowFailure;
        evidence["displayRouteFailure"] = displayFailure;
        evidence["foregroundAttempted"] = foregroundAttempted;
        evidence["foregroundRecoveryDetails"] = recovery;
        uint affinity;
        bool affinityKnown = GetWindowDisplayAffinity(window, out affinity);
        evidence["windowDisplayAffinity"] = affinityKnown ? (object)affinity : null;
        evidence["windowDisplayAffinityError"] = affinityKnown ? 0 : Marshal.GetLastWin32Error();
        Rect bounds = Bounds(window);
        bool allocated = IsWindowVisible(window) && !IsIconic(window);
        bool sized = bounds.Right - bounds.Left >= 640 && bounds.Bottom - bounds.Top >= 360;
        // Example: bounds that change on every call keep stable false; after 500 ms unchanged and
        // visible it becomes true, and after 5 s focusReady holds even for an undersized window.
        if (!allocated || !bounds.Equals(stableBounds)) {
            stableSince = DateTime.UtcNow;
            stableBounds = bounds;
        }
        bool stable = allocated && (DateTime.UtcNow - stableSince).TotalMilliseconds >= 500;
        bool focusReady = sized || IsIconic(window) ||
            (allocated && (DateTime.UtcNow - stableSince).TotalSeconds >= 5);
        evidence["captureSizeReady"] = sized;
        evidence["stableWindow"] = stable;
        evidence["focusSizeReady"] = focusReady;
        if (!sized) evidence["stage"] = "window-not-ready";
        bool uncovered = sized && Uncovered(window, evidence);
        evidence["uncovered"] = uncovered;
        // The display route runs only while the window is foreground and uncovered; its exceptions
        // are recorded and the window route is tried next.
        if (HasDisplayFocus(window, evidence, "Before") && uncovered)
            try {
                byte[] visible = VisibleDisplay(window, evidence, stillLoading);
                if (visible != null || LoadingEnded(evidence)) return visible;
            } catch (Exception error) { RecordError("display", error, evidence); }
        // Window capture needs no foreground, but is skipped for minimized windows and for
        // undersized windows that were never prepared.
        if ((sized || preparedWindow) && !windowUnavailable && !IsIconic(window)) {
            byte[] bytes = AttemptRoute("wgc-borderless", evidence, route => {
                try { return windowCapture.CapturePng(window, route, stillLoading); }
                catch (Exception error) {
                    windowUnavailable = Permanent(error);
                    route["imageState"] = "capture-error";
                    RecordError("window", error, route);
                    return null;
                }
            });
            if (bytes != null || LoadingEnded(evidence)) return bytes;
        }
        // Focus recovery runs at most once per instance, only when the window is not already
        // foreground, has held steady bounds or is minimized, and a claimFocus callback was given.
        if (allowForeground && !foregroundAttempted &&
            GetForegroundWindow() != window &&
            (stable || IsIconic(window)) && focusReady && claimFocus != null) {
            // A missing stillLoading callback counts as loading ended, so no focus is requested
            // without confirmation.
            if (stillLoading == null || !stillLoading()) {
                evidence["foregroundRecovery"] = "loading-ended";
                return null;
            }
            // The attempt is marked before claimFocus runs, so a refused claim still uses up this
            // instance's single try.
            foregroundAttempted = true;
            evidence["foregroundAttempted"] = true;
            if (!claimFocus()) {
                evidence["foregroundRecovery"] = "already-attempted-this-match";
                return null;
            }
            var timer = System.Diagnostics.Stopwatch.StartNew();
            recovery = new Dictionary<string, object> { { "requestedUtc", DateTime.UtcNow.ToString("O") },
                { "reason", sized ? "capture-unavailable" : "undersized-loading-window" },
                { "initialWidth", bounds.Right - bounds.Left },
                { "initialHeight", bounds.Bottom - bounds.Top } };
            evidence["foregroundRecoveryDetails"] = recovery;
            // A minimized window is asked to be shown before the foreground request, since it
            // cannot be captured while minimized.
            if (IsIconic(window)) ShowWindowAsync(window, 4);
            recovery["requestAccepted"] = SetForegroundWindow(window);
            // Polls every 10 ms for up to about 150 ms, because a foreground change may not be
            // visible immediately.
            while (GetForegroundWindow() != window && timer.ElapsedMilliseconds < 150)
                System.Threading.Thread.Sleep(10);
            recovery["elapsedMs"] = timer.ElapsedMilliseconds;
            bool focused = GetForegroundWindow() == window;
            recovery["result"] = focused ? "focused" : "focus-denied";
            recovery["foregroundAfter"] = GetForegroundWindow().ToInt64();
            uint foregroundProcess;
            GetWindowThreadProcessId(GetForegroundWindow(), out foregroundProcess);
            recovery["foregroundProcessAfter"] = CaptureProcessBinding.Describe(foregroundProcess);
            Program.GameLog("capture-state", new { @event = "focus-attempt", details = recovery });
            if (!focused)
                return null;
            // Even with focus granted, a window below 640x360 is not captured; no further focus
            // attempt follows.
            Rect focusedBounds = Bounds(window);
            if (focusedBounds.Right - focusedBounds.Left < 640 ||
                focusedBounds.Bottom - focusedBounds.Top < 360) {
                evidence["stage"] = "window-not-ready";
                return null;
            }
            // The window route is not retried after focusing; Display itself rechecks foreground,
            // visibility and frame age.
            return VisibleDisplay(window, evidence, stillLoading);
        }
        return null;
    }

    /// <summary>
    /// Zeroing the handle after destroying it means a second Dispose does not destroy it again.
    /// </summary>
    public void Dispose() {
        windowCapture.Dispose();
        if (display != IntPtr.Zero) { DestroyDisplayCapture(display); display = IntPtr.Zero; }
    }
}
