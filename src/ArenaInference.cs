/*
 * Infers how an 18-player Arena lobby splits into six trios from live game data and loading-screen
 * team images. Reset builds one ArenaPlayer per roster row and an alias table for event names.
 * Observe appends each stable ORDER/CHAOS split to every player's side history and records kills
 * as killer, victim and assister indexes, while SetVisiblePlayers turns scoreboard reads into
 * per-player team hints. Snapshot combines these: it keeps trios that share a side history, hold
 * no killer–victim pair and match an image team's champions, searches for six disjoint trios, and
 * ranks those covers by teammate assists. Reset must run first, because every other method indexes
 * players by roster position.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

internal sealed class ArenaInference
{
    /// <summary>
    /// ToArray copies the list, so callers cannot add or remove players, but the ArenaPlayer
    /// objects themselves are shared.
    /// </summary>
    internal ArenaPlayer[] Players { get { return players.ToArray(); } }
    private readonly List<ArenaPlayer> players = new List<ArenaPlayer>();
    /// <summary>
    /// Maps each event name to its player; a name claimed by two different players maps to null,
    /// which Observe treats as unmapped. Lookups are case-sensitive.
    /// </summary>
    private readonly Dictionary<string, ArenaPlayer> byAlias = new Dictionary<string, ArenaPlayer>(StringComparer.Ordinal);
    /// <summary>
    /// EventIDs already handled, so kill events seen again in later calls are not counted twice.
    /// </summary>
    private readonly HashSet<int> processedKills = new HashSet<int>();
    /// <summary>
    /// Each kill is stored as killer index, victim index (-1 when the victim is unknown or
    /// ambiguous) and the distinct assister indexes, excluding the killer.
    /// </summary>
    private readonly List<Tuple<int, int, int[]>> kills = new List<Tuple<int, int, int[]>>();
    /// <summary>
    /// lastSides is the last recorded split; pendingSides is the split being timed since
    /// pendingSidesSince.
    /// </summary>
    private string lastSides, pendingSides;
    private double pendingSidesSince;
    /// <summary>
    /// Both counters only feed the snapshot header.
    /// </summary>
    private int assignments, linkedKills;
    private bool changed;
    private Dictionary<string, string[]> lastImageTeams;
    private OverlaySnapshot cached;
    /// <summary>
    /// Once true, Observe ignores input and Snapshot returns its cached result whatever it is
    /// given.
    /// </summary>
    internal bool TeamsResolved;
    /// <summary>
    /// Player index to team name from scoreboard reads; an empty string marks a discarded hint, so
    /// every reader filters on Length &gt; 0.
    /// </summary>
    private readonly Dictionary<int, string> visiblePlayerTeams = new Dictionary<int, string>();
    /// <summary>
    /// These are compared by reference, so equal content passed in new objects is processed again.
    /// </summary>
    private object[] previousVisiblePlayers;
    private Dictionary<string, string[]> previousVisibleTeams;
    internal void SetVisiblePlayers(object[] visible, Dictionary<string, string[]> imageTeams)
    {
        // Same references as last time means nothing new, and the changed flag is left alone.
        if (visible == previousVisiblePlayers && imageTeams == previousVisibleTeams) return;
        previousVisiblePlayers = visible; previousVisibleTeams = imageTeams;
        visiblePlayerTeams.Clear(); changed = true;
        // With no image teams, every hint is dropped but the snapshot is still marked stale.
        if (imageTeams == null) return;
        var diagnostics = new List<object>();
        // Each visible entry must be a string-to-object dictionary; anything else throws
        // InvalidCastException.
        foreach (Dictionary<string, object> item in visible)
        {
            string name = OptionalString(item, "game_name"), champion = OptionalString(item, "champion");
            // Anonymous players are skipped because their GameName is only a fallback. Champions
            // are compared through ChampionSignature on both sides.
            ArenaPlayer[] matches = players.Where(player => !player.Anonymous && player.GameName == name && OverlayForm.ChampionSignature(new[] { player.Champion }) == OverlayForm.ChampionSignature(new[] { champion })).ToArray();
            // Zero or several matching players give no hint, for example two players with the same
            // name and champion.
            if (matches.Length != 1) continue; int index = matches[0].Index; string team = OptionalString(item, "team_name");
            string[] imageTeam; if (!imageTeams.TryGetValue(team, out imageTeam) || !imageTeam.Any(value => OverlayForm.ChampionSignature(new[] { value }) == OverlayForm.ChampionSignature(new[] { champion })))
                diagnostics.Add(new { Index = index, Champion = champion, Team = team, Reason = "champion-not-on-team" });
            else if (visiblePlayerTeams.ContainsKey(index)) { diagnostics.Add(new { Index = index, Champion = champion, Team = team, Reason = "duplicate-player-hint" }); visiblePlayerTeams[index] = ""; }
            else visiblePlayerTeams[index] = team;
        }
        // A same-champion mirror can read the same gameName on two scoreboard
        // rows; they must never boost either label as player-name evidence.
        foreach (var group in visiblePlayerTeams.Where(hint => hint.Value.Length > 0).GroupBy(hint => new { team = hint.Value, champion = OverlayForm.ChampionSignature(new[] { players[hint.Key].Champion }) }).ToArray())
        {
            // The lookup cannot fail, because every non-empty hint passed the TryGetValue check
            // above.
            string[] imageTeam = imageTeams[group.Key.team];
            int championCount = imageTeam.Count(champion => OverlayForm.ChampionSignature(new[] { champion }) == group.Key.champion);
            // If more hints claim a team/champion pair than the image has, for example two Yasuo
            // hints on a team showing one Yasuo (2 > 1), all of them are blanked.
            if (group.Count() <= championCount) continue;
            foreach (var duplicate in group) { visiblePlayerTeams[duplicate.Key] = ""; diagnostics.Add(new { Index = duplicate.Key, Champion = players[duplicate.Key].Champion, Team = duplicate.Value, Reason = "team-champion-capacity" }); }
        }
        // Logs how many hints survived and why the others were dropped.
        Program.GameLog("image-player-hints", new { Visible = visiblePlayerTeams.Count(hint => hint.Value.Length > 0), Diagnostics = diagnostics }); changed = true;
    }

    internal void Reset(object[] roster)
    {
        // Clears all evidence from the previous roster so nothing carries over to a new lobby.
        players.Clear(); visiblePlayerTeams.Clear(); previousVisiblePlayers = null; previousVisibleTeams = null; byAlias.Clear(); processedKills.Clear(); kills.Clear();
        assignments = 0; linkedKills = 0; TeamsResolved = false; lastSides = null; pendingSides = null; lastImageTeams = null; cached = null; changed = true;
        for (int i = 0; i < roster.Length; i++)
        {
            Dictionary<string, object> value = (Dictionary<string, object>)roster[i];
            string riotId = OptionalString(value, "riotId");
            int hashIndex = riotId.LastIndexOf('#');
            string champion = CanonicalChampion(value);
            // A riotId is anonymous when it has no '#', starts with '#', or is only '#' and
            // whitespace. For "Name#TAG", hashIndex is 4, so GameName becomes "Name".
            bool anonymousIdentity = hashIndex <= 0 || string.IsNullOrWhiteSpace(riotId.Replace("#", ""));
            string initialName = anonymousIdentity ? OptionalString(value, "summonerName") :
                riotId.Substring(0, hashIndex);
            // Falls back to the champion so every player has a non-blank GameName.
            if (string.IsNullOrWhiteSpace(initialName) || initialName.Replace("#", "").Trim().Length == 0) initialName = champion;
            ArenaPlayer player = new ArenaPlayer
            {
                Index = i,
                RiotId = anonymousIdentity ? "Anonymous" : riotId,
                SourceRiotId = riotId,
                SummonerName = OptionalString(value, "summonerName"),
                LookupId = anonymousIdentity ? "anonymous-" + i + "#arena" : riotId,
                GameName = initialName,
                Champion = champion,
                Anonymous = anonymousIdentity
            };
            players.Add(player);
            // Anonymous players are still reachable by GameName, which may be their summoner name
            // or champion.
            AddEventAlias(player.GameName, player);
            if (!anonymousIdentity)
            {
                // Named players also map by full riotId, riotIdGameName and summonerName, since
                // kill events may use any of these.
                AddEventAlias(riotId, player);
                AddEventAlias(OptionalString(value, "riotIdGameName"), player);
                AddEventAlias(OptionalString(value, "summonerName"), player);
            }
        }
        // Names of anonymous players are left out of the log.
        if (players.Count > 0) Program.GameLog("inference-roster", players.Select(player => new { player.Index, player.RiotId, Name = player.Anonymous ? null : player.GameName, player.Champion, player.Anonymous }).ToArray());
    }

    private void AddEventAlias(string alias, ArenaPlayer player)
    {
        if (string.IsNullOrWhiteSpace(alias)) return;
        // The first player to claim an alias keeps it, and the same player claiming it again
        // changes nothing. A second player turns it to null, and it stays null for all later
        // claims.
        ArenaPlayer existing; byAlias[alias] = byAlias.TryGetValue(alias, out existing) && existing != player ? null : player;
    }

    internal bool MatchesRoster(object[] roster)
    {
        if (roster.Length != players.Count) return false;
        // A different riotId at any position, or a reordered roster, returns false, which tells
        // the caller the stored players no longer fit.
        for (int i = 0; i < roster.Length; i++) if (OptionalString((Dictionary<string, object>)roster[i], "riotId") != players[i].SourceRiotId) return false;
        return true;
    }

    /// <summary>
    /// The roster must be in the order given to Reset and hold at least as many rows as players,
    /// since rows and players are paired by index.
    /// </summary>
    internal void Observe(object[] roster, object[] events, double gameTime = 0)
    {
        // Once the teams are resolved, live data is no longer processed.
        if (TeamsResolved) return;
        StringBuilder sides = new StringBuilder();
        for (int i = 0; i < roster.Length; i++)
        {
            Dictionary<string, object> r = (Dictionary<string, object>)roster[i];
            // Only switches a player to Neeko; a stored Neeko is never switched back.
            if (CanonicalChampion(r) == "Neeko" && players[i].Champion != "Neeko") { players[i].Champion = "Neeko"; changed = true; }
            string team = RequiredString(r, "team");
            // Any other value throws before kill events are read, so the whole call is lost.
            if (team != "ORDER" && team != "CHAOS")
                throw new InvalidDataException("Unexpected live team value: " + team);
            sides.Append(team == "ORDER" ? 'O' : 'C');
        }
        // One character per roster row, e.g. "OOC..." for ORDER, ORDER, CHAOS.
        string s = sides.ToString();
        // A side split is recorded only after it has stayed unchanged for one
        // second of game time, so transient reads are ignored.
        if (s != pendingSides)
        {
            pendingSides = s;
            pendingSidesSince = gameTime;
        }
        // Example: a split first seen at 30.0 s is not recorded at 30.6 s but is at 31.0 s. It
        // also needs both sides present and must differ from the last recorded split, so a split
        // that returns after another one is appended again.
        if (gameTime - pendingSidesSince >= 1 && s.IndexOf('O') >= 0 && s.IndexOf('C') >= 0 && s != lastSides)
        {
            // Teammates always stand on the same side, so their histories stay identical; Snapshot
            // relies on this.
            for (int i = 0; i < players.Count; i++) players[i].SideHistory += s[i];
            lastSides = s;
            assignments++;
            changed = true;
        }

        foreach (object o in events)
        {
            Dictionary<string, object> e = (Dictionary<string, object>)o;
            if (OptionalString(e, "EventName") != "ChampionKill")
                continue;
            // A missing EventID throws KeyNotFoundException.
            int eventID = Convert.ToInt32(e["EventID"]);
            // HashSet.Add returns false for an ID already seen.
            if (!processedKills.Add(eventID)) continue;
            string killerName = OptionalString(e, "KillerName");
            ArenaPlayer killer;
            // Kills with an unknown or ambiguous killer are dropped entirely and not counted,
            // though their ID stays marked as processed.
            if (byAlias.TryGetValue(killerName, out killer) && killer != null)
            {
                var assistList = new List<int>();
                object[] assistObjects = e.ContainsKey("Assisters") ?
                    (object[])e["Assisters"] : new object[0];
                foreach (object assistObject in assistObjects)
                {
                    string assisterName = Convert.ToString(assistObject);
                    ArenaPlayer assister;
                    if (!byAlias.TryGetValue(assisterName, out assister) || assister == null)
                    {
                        Program.GameLog("assist-unmapped", new { EventID = eventID, Name = assisterName });
                        continue;
                    }
                    // A killer listed as its own assister is ignored.
                    if (assister.Index != killer.Index) assistList.Add(assister.Index);
                }
                ArenaPlayer victim;
                // An unmapped or ambiguous victim becomes -1, which Snapshot's opposition check
                // skips.
                int victimIndex = byAlias.TryGetValue(OptionalString(e, "VictimName"), out victim) ? (victim == null ? -1 : victim.Index) : -1;
                // Distinct removes an assister reported twice, for example under two aliases.
                kills.Add(Tuple.Create(killer.Index, victimIndex, assistList.Distinct().ToArray()));
                linkedKills++;
                changed = true;
            }
        }
    }

    internal OverlaySnapshot Snapshot(Dictionary<string, string[]> imageTeams = null)
    {
        // Returns the cache when nothing changed and the same imageTeams reference is passed, or
        // always once teams are resolved.
        if (cached != null && (!changed && imageTeams == lastImageTeams || TeamsResolved)) return cached;
        changed = false;
        lastImageTeams = imageTeams;
        List<OverlayCard> confirmed = new List<OverlayCard>();
        List<OverlayCard> partialCards = new List<OverlayCard>();
        string detail = "waiting for loading-screen teams";
        // Inference needs image teams and exactly 18 players; otherwise only the unresolved cards
        // below are built.
        if (imageTeams != null && players.Count == 18)
        {
            if (imageTeams.Count != 6 || imageTeams.Any(team => team.Value.Length != 3))
                throw new InvalidDataException("Expected six loading-screen trios");
            // One stopwatch bounds both the search (50 ms) and the scoring (100 ms), both measured
            // from here.
            Stopwatch deadline = Stopwatch.StartNew();
            string[] names = imageTeams.Keys.ToArray();
            List<int>[] candidates = names.Select(name => new List<int>()).ToArray();
            // Tries all 816 index triples; with 18 players every trio fits in an int bit mask.
            for (int first = 0; first < 16; first++) for (int second = first + 1; second < 17; second++) for (int third = second + 1; third < 18; third++)
            {
                // Before any split is recorded all histories are empty, so every triple passes
                // this check.
                if (players[first].SideHistory != players[second].SideHistory || players[first].SideHistory != players[third].SideHistory) continue;
                // Example: players 0, 4 and 9 give 1 + 16 + 512 = 529.
                int trio = (1 << first) | (1 << second) | (1 << third);
                // A trio never holds both the killer and the victim of a kill.
                if (kills.Any(kill => kill.Item2 >= 0 && kill.Item2 != kill.Item1 && (trio & (1 << kill.Item1)) != 0 && (trio & (1 << kill.Item2)) != 0)) continue;
                string signature = OverlayForm.ChampionSignature(new[] { players[first].Champion, players[second].Champion, players[third].Champion });
                for (int team = 0; team < 6; team++)
                {
                    // The trio must match the card's champions and agree with
                    // every visible player hint.
                    if (signature == OverlayForm.ChampionSignature(imageTeams[names[team]]) &&
                        !visiblePlayerTeams.Any(anchor => anchor.Value.Length > 0 && ((trio & (1 << anchor.Key)) != 0) != (anchor.Value == names[team])))
                        candidates[team].Add(trio);
                }
            }
            // Teams with the fewest candidate trios are placed first, so conflicts show up near
            // the root of the search.
            int[] order = Enumerable.Range(0, 6).OrderBy(team => candidates[team].Count).ToArray();
            List<int[]> solutions = new List<int[]>();
            // assigned[d] is the candidate tried at depth d (-1 before the first), partition holds
            // the chosen mask per team index, and used is the OR of the masks at lower depths.
            int[] assigned = Enumerable.Repeat(-1, 6).ToArray(), partition = new int[6];
            int depth = 0, used = 0, attempts = 0;
            // More than 2048 kills skips the search and is reported as a limit.
            bool limitReached = kills.Count > 2048;
            while (depth >= 0 && !limitReached)
            {
                // Stops after 100000 steps or 4096 solutions, or after 50 ms, checked every 256
                // steps.
                if (++attempts > 100000 || solutions.Count >= 4096 || (attempts & 255) == 0 && deadline.ElapsedMilliseconds > 50) { limitReached = true; break; }
                assigned[depth]++;
                while (assigned[depth] < candidates[order[depth]].Count && (used & candidates[order[depth]][assigned[depth]]) != 0) assigned[depth]++;
                // When the candidates are exhausted, the search backtracks; XOR removes the
                // previous depth's mask from used, which works because all chosen masks are
                // disjoint.
                if (assigned[depth] == candidates[order[depth]].Count) { assigned[depth] = -1; if (--depth >= 0) used ^= partition[order[depth]]; continue; }
                partition[order[depth]] = candidates[order[depth]][assigned[depth]];
                // Clone is needed because partition is reused. At depth 5, used is not extended,
                // so the loop keeps trying other trios for the last team.
                if (depth == 5) solutions.Add((int[])partition.Clone());
                else { used |= partition[order[depth]]; assigned[++depth] = -1; }
            }
            int supported = -1;
            // Each solution is scored by the assists given to teammates.
            if (!limitReached && solutions.Count > 0)
            {
                // scores[c][k] is how many of kill k's assisters share the killer's team in
                // solution c.
                int[][] scores = new int[solutions.Count][]; int[] totals = new int[solutions.Count];
                for (int candidate = 0; candidate < solutions.Count; candidate++)
                {
                    // The 100 ms budget is checked once every 64 solutions.
                    if (candidate % 64 == 0 && deadline.ElapsedMilliseconds > 100) { limitReached = true; break; }
                    int[] membership = new int[18];
                    // Maps each player to its team index in this solution.
                    for (int team = 0; team < 6; team++) for (int player = 0; player < 18; player++) if ((solutions[candidate][team] & (1 << player)) != 0) membership[player] = team;
                    // Example: killer 2 assisted by 5 and 7, with 2 and 5 on one team and 7
                    // elsewhere, scores 1 for that kill.
                    scores[candidate] = kills.Select(kill => kill.Item3.Count(assister => membership[kill.Item1] == membership[assister])).ToArray();
                    // The check below drops the winner if any rival, with any one kill left out,
                    // ties or beats it. Totals 5 vs 4, where one kill gave the winner 2 and the
                    // rival 0, leave 3 vs 4, so no winner is kept.
                    totals[candidate] = scores[candidate].Sum();
                    // On equal totals the earlier solution is kept.
                    if (supported < 0 || totals[candidate] > totals[supported]) supported = candidate;
                }
                // The best solution must stay ahead of every other one even when any single kill is left out.
                if (!limitReached) for (int other = 0; other < solutions.Count; other++) if (other != supported && (totals[other] >= totals[supported] || Enumerable.Range(0, kills.Count).Any(kill => totals[other] - scores[other][kill] >= totals[supported] - scores[supported][kill]))) { supported = -1; break; }
            }
            // The scoring loop can also hit its deadline, so this clears any partial winner.
            if (limitReached) supported = -1;
            // Zero solutions means no exact cover fits the images, kills and hints together.
            detail = limitReached ? "candidate search limit reached" : solutions.Count == 0 ? "image or opposition evidence conflicts" : supported < 0 ? "waiting for distinguishing evidence" : "image + corroborated live evidence";
            if (!limitReached && solutions.Count > 0) for (int team = 0; team < 6; team++)
            {
                // Where solutions disagree on a team, only the members common to
                // all of them are shown; the other slots get a placeholder.
                int mask = supported >= 0 ? solutions[supported][team] : solutions[0][team];
                // With a supported solution every team is confirmed; otherwise a team is ambiguous
                // only if some solution assigns it differently.
                bool ambiguous = supported < 0 && solutions.Any(other => other[team] != mask);
                if (ambiguous)
                {
                    // AND over all solutions leaves only the players every solution puts on this
                    // team.
                    int common = solutions.Aggregate(mask, (value, item) => value & item[team]);
                    List<ArenaPlayer> unknown = players.Where(p => (common & (1 << p.Index)) != 0).ToList();
                    List<ArenaPlayer> ordered = new List<ArenaPlayer>();
                    string[] championOrder = imageTeams[names[team]];
                    // Slots follow the image's champion order. A certain member fills a slot when
                    // its Champion string equals the slot's exactly; otherwise the slot gets a
                    // placeholder with Index -1.
                    for (int slot = 0; slot < championOrder.Length; slot++)
                    {
                        string champion = championOrder[slot];
                        ArenaPlayer p = unknown.FirstOrDefault(r => r.Champion == champion);
                        if (p != null) { ordered.Add(p); unknown.Remove(p); }
                        else ordered.Add(new ArenaPlayer { Index = -1, Champion = champion, RiotId = "Identifying player", Anonymous = true, IdentityPending = true });
                    }
                    // Partial cards are kept apart from confirmed ones and are not counted in the
                    // header.
                    partialCards.Add(new OverlayCard { Confirmed = false, Title = "TEAM " + names[team], Detail = detail, Players = ordered });
                }
                else
                    confirmed.Add(new OverlayCard { Confirmed = true, Title = "TEAM " + names[team], Detail = detail, Players = players.Where(p => (mask & (1 << p.Index)) != 0).ToList() });
            }
            // The log is capped at the last 64 split characters per player and the first 256
            // kills.
            Program.GameLog("team-candidates", new
            {
                CandidateCounts = candidates.Select(list => list.Count).ToArray(),
                SolutionCount = solutions.Count,
                AttemptCount = attempts,
                ElapsedMilliseconds = deadline.ElapsedMilliseconds,
                Detail = detail,
                Histories = players.Select(player => player.SideHistory.Length <= 64 ? player.SideHistory : player.SideHistory.Substring(player.SideHistory.Length - 64)).ToArray(),
                Kills = kills.Take(256).Select(kill => new { kill.Item1, kill.Item2, kill.Item3 }).ToArray(),
                KillsTruncated = Math.Max(0, kills.Count - 256)
            });
        }
        // Counted before the fallback cards are added, so the header only reports resolved teams.
        int confirmedCount = confirmed.Count;
        // With no confirmed team, players are shown in roster order in groups of three; any
        // partial cards are still kept.
        if (confirmedCount == 0)
            for (int i = 0; i < players.Count; i += 3)
                confirmed.Add(new OverlayCard
                {
                    Confirmed = false,
                    Title = "UNRESOLVED",
                    Detail = detail,
                    Players = players.Skip(i).Take(3).ToList()
                });
        cached = new OverlaySnapshot
        {
            Header = string.Format(
                "TEAM INFERENCE   {0}/6 teams confirmed   |   {1} distinct side splits   |   {2} player kill events",
                confirmedCount,
                assignments,
                linkedKills),
            Cards = confirmed,
            PartialCards = partialCards
        };
        return cached;
    }

    internal static string RequiredString(Dictionary<string, object> value, string key)
    {
        // A non-string value counts as missing, because the 'as' cast yields null.
        string result = value.ContainsKey(key) ? value[key] as string : null;
        if (string.IsNullOrWhiteSpace(result))
            throw new InvalidDataException("Missing required field: " + key);
        return result;
    }

    /// <summary>
    /// Priority: a skin name with a numeric suffix, then a skin display name, then the raw champion
    /// name, then the championName field. Example: "game_character_skin_displayname_Kaisa_3" gives
    /// "Kaisa", which maps to "Kai'Sa".
    /// </summary>
    internal static string CanonicalChampion(Dictionary<string, object> value)
    {
        string raw = OptionalString(value, "rawChampionName");
        string internalName = raw.StartsWith("game_character_displayname_", StringComparison.Ordinal) ? raw.Substring("game_character_displayname_".Length) : "";
        string skin = OptionalString(value, "rawSkinName");
        if (skin.StartsWith("game_character_skin_displayname_", StringComparison.Ordinal))
        {
            string rawSkinName = skin.Substring("game_character_skin_displayname_".Length);
            int underscoreIndex = rawSkinName.LastIndexOf('_'), skinNumber;
            // The suffix must parse as a non-negative integer; otherwise the name from
            // rawChampionName is kept.
            if (underscoreIndex > 0 && int.TryParse(rawSkinName.Substring(underscoreIndex + 1), out skinNumber) && skinNumber >= 0)
                internalName = rawSkinName.Substring(0, underscoreIndex);
        }
        else if (skin.StartsWith("game_character_displayname_", StringComparison.Ordinal))
            internalName = skin.Substring("game_character_displayname_".Length);
        if (internalName.Length == 0) return RequiredString(value, "championName");
        // Compact internal names map to their display spellings; any other
        // internal name made of letters is used as it is.
        string[] compact = new[] { "Kaisa", "MonkeyKing", "Nunu", "FiddleSticks", "KSante", "Chogath", "Khazix", "KogMaw", "Velkoz", "RekSai", "Belveth", "Leblanc", "Renata", "JarvanIV", "LeeSin", "MasterYi", "MissFortune", "TwistedFate", "XinZhao", "DrMundo", "AurelionSol", "TahmKench" };
        string[] official = new[] { "Kai'Sa", "Wukong", "Nunu & Willump", "Fiddlesticks", "K'Sante", "Cho'Gath", "Kha'Zix", "Kog'Maw", "Vel'Koz", "Rek'Sai", "Bel'Veth", "LeBlanc", "Renata Glasc", "Jarvan IV", "Lee Sin", "Master Yi", "Miss Fortune", "Twisted Fate", "Xin Zhao", "Dr. Mundo", "Aurelion Sol", "Tahm Kench" };
        // Lookup ignores case, so "kaisa" also maps to "Kai'Sa".
        for (int index = 0; index < compact.Length; index++)
            if (string.Equals(internalName, compact[index], StringComparison.OrdinalIgnoreCase)) return official[index];
        // Any name outside the table must be letters only, or the roster row is rejected.
        if (!internalName.All(character => char.IsLetter(character))) throw new InvalidDataException("Invalid raw champion identity");
        return internalName;
    }

    internal static string OptionalString(Dictionary<string, object> value, string key)
    {
        // Missing keys and null values both give an empty string; other values go through
        // Convert.ToString.
        if (!value.ContainsKey(key) || value[key] == null) return "";
        return Convert.ToString(value[key]);
    }
}
