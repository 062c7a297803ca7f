using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

public class LoadingTests
{
    // Six framed side panels of three portraits, where the loading screen draws them.
    internal static Bitmap LoadingScreen(int width, int height, bool framed)
    {
        var image = new Bitmap(width, height);
        using (Graphics graphics = Graphics.FromImage(image))
        using (var frame = new SolidBrush(Color.FromArgb(200, 170, 90)))
        {
            graphics.Clear(Color.FromArgb(12, 16, 24));
            for (int side = 0; side < 2; side++) foreach (double top in new[] { 0.19, 0.425, 0.66 })
            {
                double left = side == 0 ? 0.021 * height : width - 0.343 * height, right = side == 0 ? 0.343 * height : width - 0.021 * height;
                if (framed)
                    foreach (double edge in new[] { left, right })
                        graphics.FillRectangle(frame, (int)Math.Round(edge) - 1, (int)(top * height), 2, (int)(0.2 * height));
                double start = side == 0 ? 0.027 * height : width - 0.334 * height;
                for (int portrait = 0; portrait < 3; portrait++)
                    for (int row = 0; row < (int)(0.18 * height); row++)
                        using (var shade = new SolidBrush(Color.FromArgb(40 + row, 60 + row / 2, 90)))
                            graphics.FillRectangle(shade, (int)(start + (portrait * 0.106 + 0.006) * height), (int)((top + 0.008) * height) + row, (int)(0.09 * height), 1);
            }
        }
        return image;
    }

    [Fact]
    public void OnlyAScreenWithSixFramedPanelsOfPortraitsIsReady()
    {
        var evidence = new Dictionary<string, object>();
        using (Bitmap ready = LoadingScreen(1280, 720, true)) Assert.True(LoadingReadiness.IsReady(ready, evidence));
        Assert.Equal("ready", evidence["imageState"]);
        using (Bitmap unframed = LoadingScreen(1280, 720, false)) Assert.False(LoadingReadiness.IsReady(unframed, evidence));
        // The portraits are still counted as six panels without frames, yet the screen is not
        // ready.
        Assert.Equal(6, evidence["loadingPanelsReady"]);
        // The same layout at 600x338 is rejected as undersized.
        using (Bitmap small = LoadingScreen(600, 338, true)) Assert.False(LoadingReadiness.IsReady(small, evidence));
        Assert.Equal("undersized", evidence["imageState"]);
        using (var blank = new Bitmap(1280, 720)) Assert.False(OverlayForm.IsUsefulCapture(blank));
        // The cached frame is restored only while it is a whole loading screen; a corrupt cache reads as none.
        LoadingImageCache.CachePath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "loading-image-cache.bin");
        // An unframed screen written to the cache reads back as null; a framed one reads back byte
        // for byte.
        foreach (bool framed in new[] { false, true })
        {
            var png = new MemoryStream();
            using (Bitmap screen = LoadingScreen(1280, 720, framed)) screen.Save(png, ImageFormat.Png);
            LoadingImageCache.Write("euw", "1", png.ToArray());
            Assert.Equal(framed ? png.ToArray() : null, LoadingImageCache.Read("euw", "1"));
        }
        byte[] cache = File.ReadAllBytes(LoadingImageCache.CachePath);
        // A cache cut short by one byte reads as none.
        File.WriteAllBytes(LoadingImageCache.CachePath, cache.Take(cache.Length - 1).ToArray());
        Assert.Null(LoadingImageCache.Read("euw", "1"));
        // So does one with bytes 4 to 8 overwritten.
        cache[4] = 0xff; cache[5] = 0xff; cache[6] = 0xff; cache[7] = 0xff; cache[8] = 0xff;
        File.WriteAllBytes(LoadingImageCache.CachePath, cache);
        Assert.Null(LoadingImageCache.Read("euw", "1"));
    }

    [Fact]
    public void LoadingIsOverAtTheGameStartEventOrOnceTheClockRuns()
    {
        var loading = new Dictionary<string, object> { { "gameTime", 0.0 } };
        var none = new Dictionary<string, object> { { "Events", new object[0] } };
        var started = new Dictionary<string, object> { { "Events", new object[] { new Dictionary<string, object> { { "EventName", "GameStart" } } } } };
        // A clock at 0 with no events is still loading; either a GameStart event or a running
        // clock ends it.
        Assert.False(LoadingReadiness.HasStarted(loading, none));
        Assert.True(LoadingReadiness.HasStarted(loading, started));
        Assert.True(LoadingReadiness.HasStarted(new Dictionary<string, object> { { "gameTime", 4.5 } }, none));
        DateTime now = DateTime.UtcNow;
        // True only for a time given and within the last 60 s: 10 s ago passes, 120 s ago and null
        // fail.
        Assert.True(LoadingReadiness.DesktopStartedAfterGameplay(now.AddSeconds(-10), now, 60));
        Assert.False(LoadingReadiness.DesktopStartedAfterGameplay(now.AddSeconds(-120), now, 60));
        Assert.False(LoadingReadiness.DesktopStartedAfterGameplay(null, now, 60));
    }

    [Fact]
    public void ServiceRetriesFollowRetryAfterWithinFiveAttemptsAndTheDeadline()
    {
        // A fixed UTC time, so the HTTP date given to Defer below falls 30 s after it.
        DateTime now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        var retry = new OverlayServiceRetry();
        retry.Begin(now, 60);
        // An attempt in progress blocks another.
        Assert.False(retry.CanAttempt(now));
        // A pending answer waits its 7 s without counting as an attempt.
        retry.Pending("7", now);
        Assert.Equal(0, retry.Attempts);
        Assert.Equal(now.AddSeconds(7), retry.NextUtc);
        retry.Begin(now.AddSeconds(7));
        // An HTTP date sets the next attempt to that moment, 12:00:30, not 30 s after the answer.
        retry.Defer("Thu, 01 Jan 2026 12:00:30 GMT", now.AddSeconds(8));
        Assert.Equal(now.AddSeconds(30), retry.NextUtc);
        // No Retry-After value means no further attempt; Begin then throws.
        retry.Defer(null, now.AddSeconds(40));
        Assert.Equal(DateTime.MaxValue, retry.NextUtc);
        Assert.Throws<InvalidOperationException>(() => retry.Begin(now.AddSeconds(50)));
        var limited = new OverlayServiceRetry();
        // Five attempts, each deferred by 1 s, use up the limit: a sixth is refused even after the
        // wait.
        for (int attempt = 0; attempt < 5; attempt++) { Assert.True(limited.CanAttempt(now)); limited.Begin(now); limited.Defer("1", now); now = now.AddSeconds(1); }
        Assert.False(limited.CanAttempt(now.AddSeconds(5)));
    }

    [Fact]
    public void AWindowCaptureSessionRestartsAfterTwoSecondsUnusableAtMostTwice()
    {
        var recovery = new LoadingWindowRecovery();
        // Unusable since 0 ms: a restart is due at 2000 ms, not at 1999.
        Assert.False(recovery.Observe(0, false));
        Assert.False(recovery.Observe(1999, false));
        Assert.True(recovery.Observe(2000, false));
        // A usable frame resets the clock; unusable again from 4000 ms gives the second restart at
        // 6000.
        Assert.False(recovery.Observe(3000, true));
        Assert.False(recovery.Observe(4000, false));
        Assert.True(recovery.Observe(6000, false));
        // Two restarts used: no third, though 3000 ms have passed.
        Assert.False(recovery.Observe(9000, false));
    }

    [Fact]
    public void ALoadingScreenWhoseFocusWasDeniedIsUnavailableUnlessItWasEverInFront()
    {
        var visibility = new LoadingVisibility();
        var denied = new Dictionary<string, object> { { "confirmedLoading", true }, { "clientWidth", 1920 }, { "clientHeight", 1080 },
            { "foregroundRecoveryDetails", new Dictionary<string, object> { { "result", "focus-denied" } } } };
        visibility.Observe(denied, new IntPtr(7));
        Assert.True(visibility.UnavailableWithoutForeground);
        // foregroundAfter equal to the window handle, 7, shows the window was in front, which
        // clears the state.
        visibility.Observe(new Dictionary<string, object> { { "confirmedLoading", true }, { "foregroundAfter", 7L } }, new IntPtr(7));
        Assert.False(visibility.UnavailableWithoutForeground);
    }
}
