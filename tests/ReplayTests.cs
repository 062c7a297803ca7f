/*
 * Replays a game log through the program's command-line entry point and checks that it puts the
 * eighteen players back into their six teams. WriteGame records a three-round match through the
 * program's own logging. The test copies that log to a temporary file, runs the entry point with
 * --replay, and reads the JSON result file the replay writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

// The tests share the program's per-user logs, as its threads do: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ReplayTests
{
    /// <summary>
    /// Indexed by player: players 3k to 3k+2 form team k, which is the index / 3 used in Roster.
    /// </summary>
    static readonly string[] Champions = { "Ahri", "Garen", "Lux", "Jinx", "Leona", "Zed", "Sona", "Darius", "Ezreal", "Annie", "Braum", "Yasuo", "Teemo", "Thresh", "Vayne", "Nami", "Riven", "Swain" };
    // Each team's side in the three rounds of the match below: all six histories differ.
    static readonly string[] TeamSides = { "OOO", "COO", "OCO", "COC", "OCC", "CCC" };

    /// <summary>
    /// Builds eighteen player records. sides holds one O or C per team, and a null sides puts every
    /// player on ORDER. Only player 0 can be dead, and only when anyDead is set.
    /// </summary>
    internal static object[] Roster(string sides, bool anyDead = false)
    {
        return Enumerable.Range(0, 18).Select(index => (object)new Dictionary<string, object> {
            { "riotId", "Player" + index + "#EUW" }, { "riotIdGameName", "Player" + index }, { "riotIdTagLine", "EUW" }, { "summonerName", "Player" + index },
            { "championName", Champions[index] }, { "rawChampionName", "game_character_displayname_" + Champions[index] },
            { "team", sides == null || sides[index / 3] == 'O' ? "ORDER" : "CHAOS" }, { "isDead", anyDead && index == 0 }, { "respawnTimer", 0.0 } }).ToArray();
    }

    // The records PollArena writes while three rounds are played: the roster at every side change, then the events.
    internal static void WriteGame()
    {
        Program.StartGameLog("4242", new Dictionary<string, object> { { "region", "EUW" }, { "gameId", 4242 } });
        for (double time = 2; time <= 130; time += 2)
        {
            // Each round takes 40 seconds of game time. For time 44, phase is 42 / 40 = 1 and
            // inRound is 2, so sides takes the second letter of each team: OOCOCC.
            int phase = (int)(time - 2) / 40, inRound = (int)(time - 2) % 40;
            // The last ten seconds of each round (inRound 30 to 38) and every record from time 122
            // on write a roster with no side split.
            string sides = phase < 3 && inRound < 30 ? new string(TeamSides.Select(team => team[phase]).ToArray()) : null;
            Program.GameTime = time;
            Program.GameLog("roster", new { roster = Roster(sides) });
            Program.GameLog("events", new object[] { new Dictionary<string, object> { { "EventID", 0 }, { "EventName", "GameStart" }, { "EventTime", 0.0 } } });
        }
    }

    [Fact]
    public void ReplayOfAGameLogFindsTheSixTeams()
    {
        WriteGame();
        string log = Path.GetTempFileName(), result = Path.GetTempFileName();
        File.Copy(Path.Combine(Program.DataDirectory, "game-logs", "euw-4242.jsonl"), log, true);
        int code = (int)typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--replay", log, result } });
        Assert.Equal(0, code);
        var output = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(result));
        // Sorting inside and across groups makes the check independent of the order in which the
        // replay lists them.
        var groups = ((object[])output["Final"]).Select(group => string.Join(",", ((object[])group).Cast<int>().OrderBy(index => index))).OrderBy(text => text).ToArray();
        Assert.Equal(new[] { "0,1,2", "12,13,14", "15,16,17", "3,4,5", "6,7,8", "9,10,11" }, groups);
        Assert.Equal(3, output["CompletedRounds"]);
        Assert.True((bool)output["Deadline"]);
    }
}
