/*
 * Decides when a loading screen can be captured and whether gameplay has begun, using process and
 * context timestamps, game stats, a live API status and pixel checks on a captured bitmap. IsReady
 * samples a 9 by 9 grid for diagnostics, then requires six framed side panels, three per side,
 * before it reports ready. EncodeConfirmed rechecks a loading callback before PNG encoding. Each
 * check records its findings in the shared evidence dictionary, and later writes overwrite
 * imageState.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

static class LoadingReadiness {
    internal static bool CanPrepareWindow(string windowsVersion, DateTime? processStarted,
        DateTime contextWritten, DateTime now) {
        // Version comparison ranks a missing build below any build, so "10.0" fails while
        // "10.0.22000" passes. The process start and the context write must both be no later than
        // now, with the process under 30 seconds old and the context under 3.
        return new Version(windowsVersion) >= new Version(10, 0, 22000)
            && processStarted.HasValue
            && processStarted.Value <= now
            && (now - processStarted.Value).TotalSeconds < 30 && contextWritten <= now
            && (now - contextWritten).TotalSeconds < 3;
    }

    internal static bool DesktopStartedAfterGameplay(DateTime? desktopStarted,
        DateTime now,
        double gameTime) {
        // Desktop age plus two seconds must be below the game clock. With gameTime 60 and a
        // desktop started 50 seconds ago, 52 < 60 gives true. Infinite game times are rejected.
        return desktopStarted.HasValue && gameTime > 2 && !double.IsInfinity(gameTime)
            && desktopStarted.Value <= now
            && (now - desktopStarted.Value).TotalSeconds + 2 < gameTime;
    }

    internal static bool HasStarted(Dictionary<string, object> stats,
        Dictionary<string, object> events) {
        // A game clock above one second counts as started even when no event list is given.
        if (stats != null && stats.ContainsKey("gameTime") &&
            Convert.ToDouble(stats["gameTime"]) > 1)
            return true;
        object value;
        if (events != null && events.TryGetValue("Events", out value))
            foreach (object item in (object[])value)
                if (Convert.ToString(((Dictionary<string, object>)item)["EventName"])
                    == "GameStart")
                    return true;
        return false;
    }

    internal static bool CanRecoverBeforeApi(bool observedLoadingWindow,
        DateTime firstSeen,
        Dictionary<string, object> evidence) {
        object status;
        var elapsed = (DateTime.UtcNow - firstSeen).TotalSeconds;
        // Elapsed time is taken from UtcNow, so firstSeen must be UTC; a firstSeen in the future
        // gives a negative elapsed time and false.
        return observedLoadingWindow && elapsed >= 0 && elapsed < 30
            && evidence.TryGetValue("liveApiStatus", out status)
            && Convert.ToInt32(status) == 404;
    }

    internal static byte[] EncodeConfirmed(Bitmap image, Dictionary<string, object> evidence,
        Func<bool> stillLoading) {
        evidence["stage"] = "post-copy-gameplay-check";
        // Starts false so that the early return leaves evidence showing no confirmation.
        evidence["loadingConfirmedBeforeEncoding"] = false;
        if (stillLoading != null && !stillLoading()) {
            evidence["imageState"] = "loading-no-longer-confirmed";
            return null;
        }
        // A null callback skips the recheck and still encodes, recording false.
        evidence["loadingConfirmedBeforeEncoding"] = stillLoading != null;
        var timer = Stopwatch.StartNew();
        using (var stream = new MemoryStream()) {
            image.Save(stream, ImageFormat.Png);
            evidence["pngEncodedMs"] = timer.ElapsedMilliseconds;
            return stream.ToArray();
        }
    }

    internal static bool IsReady(Bitmap image, Dictionary<string, object> evidence) {
        int minimum = 765, maximum = 0, dark = 0;
        // Samples the interior grid at tenths of width and height, 81 points in all; at 1920 wide,
        // column 1 lands at x 192. Brightness is R+G+B, from 0 to 765.
        for (int row = 1; row < 10; row++)
            for (int column = 1; column < 10; column++) {
                var color = image.GetPixel(image.Width * column / 10,
                    image.Height * row / 10);
                var brightness = color.R + color.G + color.B;
                minimum = Math.Min(minimum, brightness);
                maximum = Math.Max(maximum, brightness);
                if (brightness <= 18) dark++;
            }
        evidence["sampleMinBrightness"] = minimum;
        evidence["sampleMaxBrightness"] = maximum;
        evidence["darkSamples"] = dark;
        evidence["sampleCount"] = 81;
        // These states are diagnostic only; the size check and the border check below decide the
        // result.
        evidence["imageState"] = dark == 81 ? "dark-samples"
            : maximum - minimum <= 18 ? "uniform-samples" : "layout-not-ready";
        if (image.Width < 640 || image.Height < 360) {
            evidence["loadingPanelsReady"] = 0;
            evidence["imageState"] = "undersized";
            return false;
        }

        var panelsReady = 0;
        var portraitRanges = new List<int>();
        var tops = new double[] { 0.19, 0.425, 0.660 };
        // Each of the six panels gets three frames, and a frame counts as occupied when its 5 by 5
        // samples span more than 24 brightness units. Positions scale with height: at 1920x1080
        // the left side starts at 29.16, frame 1 column 0 gives x 156, and top 0.19 row 0 gives y
        // 221; the right side starts at 1559.28.
        for (var side = 0; side < 2; side++) foreach (var top in tops) {
            var occupied = 0;
            for (var frame = 0; frame < 3; frame++) {
                var panelMinimum = 765;
                var panelMaximum = 0;
                for (var row = 0; row < 5; row++)
                    for (var column = 0; column < 5; column++) {
                        var start = side == 0 ? 0.027 * image.Height
                            : image.Width - 0.334 * image.Height;
                        var x = (int)(start + ((frame * 0.106) + 0.012
                            + column * 0.015) * image.Height);
                        var y = (int)((top + 0.015 + row * 0.022)
                            * image.Height);
                        // Any sample outside the image ends the check with false before the panel
                        // evidence is written.
                        if (x < 0 || x >= image.Width || y < 0 || y >= image.Height)
                            return false;
                        var color = image.GetPixel(x, y);
                        var brightness = color.R + color.G + color.B;
                        panelMinimum = Math.Min(panelMinimum, brightness);
                        panelMaximum = Math.Max(panelMaximum, brightness);
                    }
                portraitRanges.Add(panelMaximum - panelMinimum);
                if (panelMaximum - panelMinimum > 24) occupied++;
            }
            if (occupied == 3) panelsReady++;
        }
        evidence["loadingPortraitRanges"] = portraitRanges.ToArray();
        evidence["loadingPanelsReady"] = panelsReady;
        evidence["loadingLayoutCheck"] = "six-framed-side-panels-v2";
        // Only this count decides readiness. A panel is framed when both its outer edge (inset
        // 0.021) and its inner edge (inset 0.343) show a border.
        var panelFrames = 0;
        for (var side = 0; side < 2; side++)
            foreach (var topRatio in tops)
                if (HasPanelBorder(image, side, 0.021, topRatio)
                    && HasPanelBorder(image, side, 0.343, topRatio))
                    panelFrames++;
        evidence["loadingPanelFramesReady"] = panelFrames;
        if (panelFrames == 6) evidence["imageState"] = "ready";
        return panelFrames == 6;
    }

    /// <summary>
    /// Scans columns within searchStep of the expected edge, measured from the left or mirrored
    /// from the right. It accepts the first column where at least 18 of 22 rows differ by more than
    /// 30 from a neighbour that lies offset pixels away. At height 1080 the left outer edge is 23,
    /// searchStep is 6 and offset is 2, so columns 17 to 29 are tried.
    /// </summary>
    static bool HasPanelBorder(Bitmap image, int side, double inset, double top) {
        var border = (int)Math.Round((side == 0 ? inset * image.Height
            : image.Width - inset * image.Height));
        var searchStep = Math.Max(2, (int)Math.Round(0.006 * image.Height));
        var offset = Math.Max(2, (int)Math.Round(0.002 * image.Height));
        for (var edge = border - searchStep; edge <= border + searchStep; edge++)
            if (edge - offset >= 0 && edge + offset < image.Width) {
                var matches = 0;
                for (var sample = 0; sample < 22; sample++) {
                    var y = (int)Math.Round((top + 0.015 + sample * 0.006)
                        * image.Height);
                    var center = image.GetPixel(edge, y);
                    var darker = image.GetPixel(edge - offset, y);
                    var lighter = image.GetPixel(edge + offset, y);
                    var central = center.R + center.G + center.B;
                    var contrast = Math.Max(
                        Math.Abs(central - darker.R - darker.G - darker.B),
                        Math.Abs(central - lighter.R - lighter.G - lighter.B));
                    if (contrast > 30) matches++;
                }
                if (matches >= 18) return true;
            }
        return false;
    }
}
