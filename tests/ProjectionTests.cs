using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

public class ProjectionTests
{
    /// <summary>
    /// Team t is players 3t, 3t+1 and 3t+2.
    /// </summary>
    static readonly int[][] Teams = Enumerable.Range(0, 6).Select(team => new[] { team * 3, team * 3 + 1, team * 3 + 2 }).ToArray();

    /// <summary>
    /// A chaosTeam of -1 puts every player on ORDER.
    /// </summary>
    static object[] Roster(int chaosTeam, params int[] deadTeams)
    {
        return Enumerable.Range(0, 18).Select(index => (object)new Dictionary<string, object> {
            { "team", index / 3 == chaosTeam ? "CHAOS" : "ORDER" }, { "isDead", deadTeams.Contains(index / 3) }, { "respawnTimer", 0.0 } }).ToArray();
    }

    [Fact]
    public void AnEliminatedTeamNarrowsThePlacesOnceItStaysOutAndIsWithdrawnWhenItReturns()
    {
        var eliminations = new ArenaEliminations();
        // Team 5 must stay dead after the round split ends: 3 s after 101 is too short, 5.5 s is
        // enough.
        Assert.False(eliminations.Observe(Roster(1, 5), Teams, 100));
        Assert.False(eliminations.Observe(Roster(-1, 5), Teams, 101));
        Assert.False(eliminations.Observe(Roster(-1, 5), Teams, 104));
        Assert.True(eliminations.Observe(Roster(-1, 5), Teams, 106.5));
        Assert.Equal(new[] { 5 }, eliminations.Batches.Single());
        // Index is the team, value its place: the eliminated team 5 must take place 6, and place 1
        // is refused.
        Assert.True(eliminations.Allows(new[] { 1, 2, 3, 4, 5, 6 }));
        Assert.False(eliminations.Allows(new[] { 6, 2, 3, 4, 5, 1 }));
        // Team 5 alive again withdraws the batch, which is a change.
        Assert.True(eliminations.Observe(Roster(-1), Teams, 110));
        Assert.Empty(eliminations.Batches);
    }

    [Fact]
    public void ATeamDeadWhileOthersAreStillDeadIsNoElimination()
    {
        var eliminations = new ArenaEliminations();
        // Teams 2 and 5 dead together; when 2 returns, 5 alone still dead is no elimination, even
        // 7 s later.
        eliminations.Observe(Roster(1, 5, 2), Teams, 100);
        eliminations.Observe(Roster(-1, 5, 2), Teams, 101);
        Assert.False(eliminations.Observe(Roster(-1, 5), Teams, 102));
        Assert.False(eliminations.Observe(Roster(-1, 5), Teams, 108));
        Assert.Empty(eliminations.Batches);
    }

    /// <summary>
    /// All 720 orders of places 1 to 6, each with the value change gives for it.
    /// </summary>
    static object[] Scenarios(Func<int[], int> change)
    {
        var orders = new List<int[]>();
        Action<int[], int> permute = null;
        permute = (places, at) => {
            if (at == 6) { orders.Add((int[])places.Clone()); return; }
            for (int swap = at; swap < 6; swap++) {
                int held = places[at]; places[at] = places[swap]; places[swap] = held;
                permute(places, at + 1);
                // The swap is undone after each branch, so places is back in its order when the
                // loop moves on.
                places[swap] = places[at]; places[at] = held;
            }
        };
        permute(new[] { 1, 2, 3, 4, 5, 6 }, 0);
        return orders.Select(places => (object)new Dictionary<string, object> { { "places", places.Cast<object>().ToArray() }, { "change", change(places) } }).ToArray();
    }

    [Fact]
    public void FinishScenariosMustBeTheSevenHundredTwentyDistinctOrders()
    {
        object[] scenarios = Scenarios(places => 30 - places[0] * 10);
        // A valid list is returned as the same array.
        Assert.Same(scenarios, OverlayForm.ReadFinishScenarios(new Dictionary<string, object> { { "finish_scenarios", scenarios } }));
        // 719 orders, a repeated order or no list at all give null.
        Assert.Null(OverlayForm.ReadFinishScenarios(new Dictionary<string, object> { { "finish_scenarios", scenarios.Take(719).ToArray() } }));
        object[] repeated = scenarios.Take(719).Concat(new[] { scenarios[0] }).ToArray();
        Assert.Null(OverlayForm.ReadFinishScenarios(new Dictionary<string, object> { { "finish_scenarios", repeated } }));
        Assert.Null(OverlayForm.ReadFinishScenarios(new Dictionary<string, object>()));
    }

    [Fact]
    public void TheLiveGameIsPublishedWithItsTokenUnlessTheRosterConflicts()
    {
        // The token is given only when publication is published; a missing token and state throw.
        Assert.Equal("abc", OverlayForm.ProjectionReportToken(new Dictionary<string, object> { { "livegame_token", "abc" }, { "livegame_publication", "published" } }));
        Assert.Null(OverlayForm.ProjectionReportToken(new Dictionary<string, object> { { "livegame_token", "abc" }, { "livegame_publication", "roster-conflict" } }));
        Assert.Throws<System.IO.InvalidDataException>(() => OverlayForm.ProjectionReportToken(new Dictionary<string, object>()));
        var heartbeat = new OverlayServiceRetry();
        heartbeat.Begin(DateTime.UtcNow);
        Assert.Equal(5000, heartbeat.RequestTimeoutMilliseconds(DateTime.UtcNow, true));
    }

    [Fact]
    public void TheLocalPlayerIsMatchedByRiotIdThenByAUniqueName()
    {
        var inference = new LiveTeamInference();
        inference.Reset(ReplayTests.Roster(null));
        ArenaPlayer[] players = inference.Players;
        // The Riot ID matches regardless of case; a bare name matches only while it is unique and
        // not blank.
        Assert.Equal(4, OverlayForm.MatchLocalPlayer(players, "player4#euw").Index);
        Assert.Equal(7, OverlayForm.MatchLocalPlayer(players, "Player7").Index);
        players[8].GameName = "Player7";
        Assert.Null(OverlayForm.MatchLocalPlayer(players, "Player7"));
        Assert.Null(OverlayForm.MatchLocalPlayer(players, " "));
    }

    // Three round splits, each held for over a second of game time: KRUG and MINION stay on ORDER together.
    static void ObserveRoundSplits(ArenaInference inference)
    {
        // KRUG and MINION, teams 0 and 1, are on ORDER in all three splits, which keeps them apart
        // from no one.
        string[] splits = { "OOOCCC", "OOCCOC", "OOCCCO" };
        // Each split is seen at 10 s and 11.5 s into its 40 s round.
        for (int round = 0; round < 3; round++) foreach (double gameTime in new[] { 10.0, 11.5 }) inference.Observe(ReplayTests.Roster(splits[round]), new object[0], round * 40 + gameTime);
    }

    [Fact]
    public void LoadingScreenTeamsNameTheTriosOfTheLiveRoster()
    {
        var inference = new ArenaInference();
        object[] roster = ReplayTests.Roster(null);
        inference.Reset(roster);
        var champions = roster.Cast<Dictionary<string, object>>().Select(player => (string)player["championName"]).ToArray();
        string[] names = { "KRUG", "MINION", "PORO", "RAPTOR", "SCUTTLE", "SENTINEL" };
        // Names in order go to trios in roster order, champions reversed: matching must ignore
        // their order within a trio.
        var imageTeams = names.Select((name, team) => new { name, team }).ToDictionary(item => item.name, item => champions.Skip(item.team * 3).Take(3).Reverse().ToArray());
        // The candidate search gives up after 50 ms: as in a game, round splits come first and keep it small,
        // and a first run warms up the code before the timed ones.
        var warm = new ArenaInference();
        warm.Reset(roster);
        ObserveRoundSplits(warm);
        warm.Snapshot(imageTeams);
        ObserveRoundSplits(inference);
        OverlaySnapshot snapshot = inference.Snapshot(imageTeams);
        Dictionary<string, List<ArenaPlayer>> named = OverlayForm.ResolveNamedTeams(snapshot, imageTeams);
        // RAPTOR is the fourth name, so the trio of players 9 to 11.
        Assert.Equal(new[] { 9, 10, 11 }, named["RAPTOR"].Select(player => player.Index).OrderBy(index => index));
        // A kill between two players of one loading-screen trio contradicts it: no team is named.
        inference.Observe(roster, new object[] { new Dictionary<string, object> { { "EventID", 1 }, { "EventName", "ChampionKill" }, { "KillerName", "Player1" }, { "VictimName", "Player2" } } }, 30);
        Assert.Null(OverlayForm.ResolveNamedTeams(inference.Snapshot(imageTeams), imageTeams));
        // Two players of one champion on two trios: those two teams are only partly known, with a placeholder each.
        ((Dictionary<string, object>)roster[3])["rawChampionName"] = "game_character_displayname_Ahri";
        inference.Reset(roster);
        imageTeams["MINION"] = new[] { "Ahri", champions[4], champions[5] };
        ObserveRoundSplits(inference);
        OverlaySnapshot partial = inference.Snapshot(imageTeams);
        Assert.Equal(4, partial.Cards.Count(card => card.Confirmed));
        Assert.Equal(new[] { "TEAM KRUG", "TEAM MINION" }, partial.PartialCards.Select(card => card.Title).OrderBy(title => title));
        Assert.All(partial.PartialCards, card => Assert.Single(card.Players, player => player.IdentityPending && player.Champion == "Ahri"));
        Assert.Null(OverlayForm.ResolveNamedTeams(partial, imageTeams));
    }
}
