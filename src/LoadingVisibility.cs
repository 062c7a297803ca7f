/*
 * Accumulates, across repeated observations of one window, whether it was ever in the foreground
 * and whether a focus request was denied on a full-size client area. Only evidence marked
 * confirmedLoading counts, and once set, neither flag is cleared.
 */
using System;
using System.Collections.Generic;

sealed class LoadingVisibility {
    bool foregroundSeen;
    bool focusDenied;
    /// <summary>
    /// True only when focus was denied and no counted observation ever showed the window in front.
    /// </summary>
    internal bool UnavailableWithoutForeground { get { return focusDenied && !foregroundSeen; } }
    internal void Observe(Dictionary<string, object> evidence, IntPtr window) {
        object value;
        if (!evidence.TryGetValue("confirmedLoading", out value) || !Convert.ToBoolean(value)) return;
        if (evidence.TryGetValue("foreground", out value) && Convert.ToBoolean(value)) foregroundSeen = true;
        foreach (var key in new[] { "foregroundBefore", "foregroundAfter" })
            if (evidence.TryGetValue(key, out value) && Convert.ToInt64(value) == window.ToInt64()) foregroundSeen = true;
        if (!evidence.TryGetValue("foregroundRecoveryDetails", out value)) return;
        var details = value as Dictionary<string, object>;
        if (details == null || !details.TryGetValue("result", out value)) return;
        if (Convert.ToString(value) == "focused") foregroundSeen = true;
        // A denial counts only with a client area of at least 640 by 360, the same minimum that
        // IsReady uses.
        if (Convert.ToString(value) == "focus-denied" && evidence.TryGetValue("clientWidth", out value)
            && Convert.ToInt32(value) >= 640
            && evidence.TryGetValue("clientHeight", out value) && Convert.ToInt32(value) >= 360) focusDenied = true;
    }
}
