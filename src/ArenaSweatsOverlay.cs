/*
 * Holds the overlay's player, card and snapshot data, plus two trackers that are fed one
 * observation at a time. TabLocationTracker learns where accepted tab scans land and, once that
 * spot is steady, uses it to settle a rejected scan, rewriting the scan in place.
 * ArenaEliminations reads roster snapshots of 18 players in six teams and records batches of teams
 * that died together inside a transition window. It undoes a batch when any of its members is
 * alive again, and Allows checks team places against the recorded batches.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

sealed class ArenaPlayer
{
    internal int Index;
    internal string RiotId;
    internal string SourceRiotId;
    internal string SummonerName;
    internal string LookupId;
    internal string GameName;
    internal string Champion;
    internal bool Anonymous;
    internal bool IdentityPending;
    internal string StreamPlayerHash;
    internal int Rating;
    internal int? GlobalRating;
    internal int? PlayerRank;
    internal string Division;
    internal int? ChampionRank;
    internal int? Wins;
    internal int? Games;
    internal int? TophalfPercent;
    internal string SideHistory = "";
    internal string[] Badges = new string[0];
}

sealed class OverlayCard
{
    internal bool Confirmed;
    internal string Title;
    internal string Detail;
    internal List<ArenaPlayer> Players;
}

sealed class OverlaySnapshot
{
    internal string Header;
    internal List<OverlayCard> Cards;
    internal List<OverlayCard> PartialCards = new List<OverlayCard>();
}

sealed class TabScanResult
{
    internal string Left;
    internal string Right;
    internal string RunnerLeft;
    internal string RunnerRight;
    internal int Score;
    internal int RunnerScore;
    internal int Confidence;
    internal int Rows;
    internal bool Accepted;
    internal Rectangle Bounds;
    internal Rectangle RunnerBounds;
    internal TabCandidate[] Candidates;
    internal bool UsedLocation;
    internal string Diagnostic;
}

sealed class TabCandidate
{
    internal string Left;
    internal string Right;
    internal int Score;
    internal Rectangle Bounds;
}

sealed class TabLocationTracker
{
    /// <summary>
    /// learningBounds is the last accepted location. trustedBounds is set only after four accepted
    /// scans in a row near each other, and is cleared when an accepted scan jumps elsewhere.
    /// </summary>
    Rectangle learningBounds;
    Rectangle trustedBounds;
    int clearScans;

    static bool Near(Rectangle first, Rectangle second)
    {
        // Compares doubled centres, so the centres may differ by half the wider width horizontally
        // and by the taller height vertically; an empty rectangle is never near anything.
        return !first.IsEmpty && !second.IsEmpty
            && Math.Abs(first.Left + first.Right - (second.Left + second.Right))
               <= Math.Max(first.Width, second.Width)
            && Math.Abs(first.Top + first.Bottom - (second.Top + second.Bottom))
               <= Math.Max(first.Height, second.Height) * 2;
    }

    // Prefer the candidate at the steady tab location, but do not learn from a
    // location decision: it may itself be the misleading pass that triggered
    // the tie-break.
    internal void Observe(TabScanResult scan)
    {
        if (scan.Accepted)
        {
            if (!Near(scan.Bounds, learningBounds))
            {
                clearScans = 0;
                trustedBounds = Rectangle.Empty;
            }
            learningBounds = scan.Bounds;
            clearScans++;
            if (clearScans >= 4)
                trustedBounds = scan.Bounds;
        }
        else
        {
            clearScans = 0;
            // A rejected scan breaks the streak. A candidate qualifies only with a score of 85 or
            // more, within 15 of the top score, and near the trusted location; for example, a top
            // score of 95 keeps 88 but not 84 or 78.
            var nearby = scan.Candidates.Where(candidate =>
                candidate.Score >= 85 &&
                scan.Score - candidate.Score <= 15 &&
                Near(candidate.Bounds, trustedBounds)).ToArray();
            // With zero or several matches the scan stays rejected; with exactly one, the best
            // other candidate becomes the runner-up and the match replaces the result.
            if (nearby.Length == 1)
            {
                var runner = scan.Candidates.Where(candidate => candidate != nearby[0])
                    .OrderByDescending(candidate => candidate.Score).First();
                scan.RunnerLeft = runner.Left;
                scan.RunnerRight = runner.Right;
                scan.RunnerScore = runner.Score;
                scan.RunnerBounds = runner.Bounds;
                scan.Left = nearby[0].Left;
                scan.Right = nearby[0].Right;
                scan.Score = nearby[0].Score;
                scan.Confidence = nearby[0].Score;
                scan.Bounds = nearby[0].Bounds;
                scan.Accepted = true;
                scan.UsedLocation = true;
            }
        }
        // This runs on both branches, so the diagnostic always shows whether the tie-break fired
        // and the location state it used.
        scan.Diagnostic += "; location_tiebreak=" + scan.UsedLocation
            + "; trusted_sample=" + trustedBounds
            + "; location_clear_scans=" + clearScans;
    }
}

sealed class ArenaEliminations
{
    internal readonly List<int[]> Batches = new List<int[]>();
    bool[] previousChaos;
    double[] previousTimers;
    double previousTime;
    double transitionUntil = -1;
    int[] pending;
    double pendingSince;

    internal bool Observe(object[] roster, int[][] teams, double gameTime)
    {
        // Each roster entry is a dictionary read by key; the index ranges below assume 18 entries
        // and six teams of player indexes.
        var dead = roster.Select(value =>
            Convert.ToBoolean(((Dictionary<string, object>)value)["isDead"])).ToArray();
        // True when every living player is on ORDER; only then can a transition window open or
        // stay open.
        var order = Enumerable.Range(0, 18).Where(index => !dead[index])
            .All(index => Convert.ToString(((Dictionary<string, object>)roster[index])["team"]) == "ORDER");
        var chaos = roster.Select(value =>
            Convert.ToString(((Dictionary<string, object>)value)["team"]) == "CHAOS").ToArray();
        var timers = roster.Select(value =>
        {
            var entry = (Dictionary<string, object>)value;
            return entry.ContainsKey("respawnTimer") ? Convert.ToDouble(entry["respawnTimer"]) : 0;
        }).ToArray();
        var chaosTransition = previousChaos != null &&
            Enumerable.Range(0, 18).Any(index => previousChaos[index] && !chaos[index]);
        // Counts dead players whose respawn timer fell more than 500 beyond the game time elapsed
        // since the last call; two or more such drops mark a death start.
        var deathStart = previousTimers != null && Enumerable.Range(0, 18).Count(index =>
            dead[index] &&
            (timers[index] - previousTimers[index]) + gameTime - previousTime < -500) >= 2;
        if (order)
        {
            // Either trigger opens a 15 second window for capturing a new batch.
            if (chaosTransition || deathStart) transitionUntil = gameTime + 15;
        }
        else transitionUntil = -1;
        previousChaos = chaos;
        previousTimers = timers;
        previousTime = gameTime;
        // If any team in a batch has a living member again, that batch and every later one are
        // dropped and the call reports a replay.
        var revivedBatch = Batches.FindIndex(batch =>
            batch.Any(team => teams[team].Any(index => !dead[index])));
        var replay = revivedBatch >= 0;
        if (replay) Batches.RemoveRange(revivedBatch, Batches.Count - revivedBatch);
        var eliminated = Batches.SelectMany(batch => batch).ToArray();
        var candidates = Enumerable.Range(0, 6).Where(team =>
            !eliminated.Contains(team) && teams[team].All(index => dead[index])).ToArray();
        // Valid needs at least one newly wiped team and at least one team never eliminated, with
        // every other remaining team fully alive.
        var valid = candidates.Length > 0 && candidates.Length + eliminated.Length < 6 &&
            Enumerable.Range(0, 6).Where(team => !eliminated.Contains(team) && !candidates.Contains(team))
                .All(team => teams[team].All(index => !dead[index]));
        if (order && gameTime <= transitionUntil)
        {
            if (valid && pending == null) { pending = candidates; pendingSince = gameTime; }
        }
        // A pending batch is discarded if the candidate set changes or stops being valid; if it
        // lasts 5 seconds of game time it is committed, even after the window has closed.
        if (pending != null && (!order || !valid ||
                !pending.SequenceEqual(candidates))) pending = null;
        if (pending != null && gameTime - pendingSince >= 5)
        {
            Batches.Add(pending);
            pending = null;
            replay = true;
        }
        return replay;
    }

    internal bool Allows(int[] places)
    {
        // Batches are in elimination order, so each batch takes the lowest remaining places: with
        // six teams, each team in a first batch of two must have place 5 or 6, and a following
        // single team must have place 4.
        var remaining = 6;
        foreach (var batch in Batches)
        {
            if (batch.Any(team => places[team] <= remaining - batch.Length || places[team] > remaining))
                return false;
            remaining -= batch.Length;
        }
        return true;
    }
}
