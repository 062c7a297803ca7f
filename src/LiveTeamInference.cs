/*
 * Infers six three-player teams among eighteen arena players from live game data. Observe takes
 * each roster poll and event batch, turning ORDER/CHAOS assignments into per-player side histories
 * and champion kills into resolved kill records. Snapshot turns that evidence into overlay cards.
 * Solve lists every triple whose members share a side history and never killed one another,
 * scoring it by in-team assists, and Search finds the best exact cover of all 18 players. Reset
 * must run with the roster before Observe, and Replay drives the same sequence from a recorded
 * log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

internal sealed class LiveTeamInference {
    readonly List<ArenaPlayer> players = new List<ArenaPlayer>();
    /// <summary>
    /// Maps display names to player indices; a name claimed by two different players is stored as
    /// -1, so kills by that name are dropped and victims or assisters with it go unattributed.
    /// </summary>
    readonly Dictionary<string,int> aliases = new Dictionary<string,int>(StringComparer.Ordinal);
    /// <summary>
    /// Event IDs already processed, so a repeated events batch adds each kill once.
    /// </summary>
    readonly HashSet<int> seenEvents = new HashSet<int>();
    readonly List<Kill> kills = new List<Kill>();
    /// <summary>
    /// Gives each confirmed team mask a display number the first time it appears, so a group keeps
    /// its title across later snapshots as others are added.
    /// </summary>
    readonly Dictionary<int,int> groupNumbers = new Dictionary<int,int>();
    int nextGroupNumber = 1;
    /// <summary>
    /// pendingSides is the latest side string and pendingSince the game time it first appeared;
    /// stableSides is the last string accepted after holding for at least one second.
    /// </summary>
    string pendingSides, stableSides;
    /// <summary>
    /// firstTime is the game time of the first Observe call, -1 until then; it decides whether the
    /// three-round deadline applies.
    /// </summary>
    double firstTime=-1, pendingSince;
    int roundsStarted, roundsCompleted;
    bool inRound, deadline, changed=true;
    OverlaySnapshot cached;
    /// <summary>
    /// Units reported by the previous snapshot; once the deadline is reached, later snapshots
    /// report these instead of new results.
    /// </summary>
    int[] confirmed=new int[0];
    internal int LastNodes;
    internal long LastElapsedMs;
    internal bool LastExhausted;
    internal int CompletedRounds { get { return roundsCompleted; } }
    internal bool DeadlineReached { get { return deadline; } }
    internal string[] Identities { get { return players.Select(p=>p.SourceRiotId).ToArray(); } }
    internal ArenaPlayer[] Players { get { return players.ToArray(); } }
    internal static Dictionary<string,List<ArenaPlayer>> ProjectionGroups(OverlaySnapshot snapshot){
        // Returns null unless there are exactly six confirmed cards of three players each.
        if(snapshot==null||snapshot.Cards.Count!=6||snapshot.Cards.Any(c=>!c.Confirmed||c.Players.Count!=3))return null;
        var cards=snapshot.Cards.OrderBy(c=>c.Players.Min(p=>p.Index)).ToArray();
        // Ordering by each card's lowest player index makes the GROUP numbering independent of
        // card order; e.g. cards {4,7,9} and {0,5,6} become GROUP2 and GROUP1.
        if(cards.SelectMany(c=>c.Players).Select(p=>p.Index).Distinct().Count()!=18)throw new InvalidDataException("Inferred teams do not cover 18 unique players");
        return cards.Select((card,index)=>new{Key="GROUP"+(index+1),Players=card.Players}).ToDictionary(g=>g.Key,g=>g.Players);
    }
    /// <summary>
    /// Builds an order-independent key by sorting indices within each card and card strings
    /// ordinally, so {9,2,5} and {4,1,3} give "1,3,4|2,5,9"; a null snapshot gives an empty string.
    /// </summary>
    internal static string Membership(OverlaySnapshot snapshot){
        return snapshot==null?"":String.Join("|",snapshot.Cards.Select(c=>String.Join(",",c.Players.Select(p=>p.Index).OrderBy(i=>i))).OrderBy(s=>s,StringComparer.Ordinal).ToArray());
    }
    internal void Reset(object[] roster){
        players.Clear(); aliases.Clear(); seenEvents.Clear(); kills.Clear(); groupNumbers.Clear(); nextGroupNumber=1;
        pendingSides=stableSides=null; firstTime=-1; roundsStarted=roundsCompleted=0; inRound=deadline=false; changed=true; cached=null; confirmed=new int[0]; LastNodes=0; LastElapsedMs=0; LastExhausted=false;
        for(int i=0;i<roster.Length;i++){
            var r=(Dictionary<string,object>)roster[i];
            string rid=ArenaInference.OptionalString(r,"riotId"),champion=ArenaInference.CanonicalChampion(r);
            // A Riot ID counts as anonymous when it has no '#' after its first character or holds
            // only '#' and whitespace; such players use their champion as game name and a
            // per-index lookup ID.
            int at=rid.LastIndexOf('#'); bool anonymous=at<=0||String.IsNullOrWhiteSpace(rid.Replace("#","")); string game=anonymous?champion:rid.Substring(0,at);
            players.Add(new ArenaPlayer(){Index=i,RiotId=anonymous?"Anonymous":rid,SourceRiotId=rid,SummonerName=ArenaInference.OptionalString(r,"summonerName"),LookupId=anonymous?"anonymous-"+i+"#arena":rid,GameName=game,Champion=champion,Anonymous=anonymous});
            // An anonymous player's champion becomes an alias only if no other roster entry has
            // that champion, since otherwise kill events could not tell them apart.
            if(!anonymous||roster.Count(value=>ArenaInference.CanonicalChampion((Dictionary<string,object>)value)==champion)==1)AddAlias(game,i);
            if(!anonymous){AddAlias(rid,i);AddAlias(ArenaInference.OptionalString(r,"riotIdGameName"),i);AddAlias(ArenaInference.OptionalString(r,"summonerName"),i);}
        }
    }
    void AddAlias(string name,int index){
        if(String.IsNullOrWhiteSpace(name))return;
        // The first claim on a name stores the index; a claim by a different index turns it into
        // -1, and once -1 it stays -1.
        int existing;aliases[name]=aliases.TryGetValue(name,out existing)&&existing!=index?-1:index;
    }
    int Identity(string name){int v;return aliases.TryGetValue(name,out v)?v:-1;}
    /// <summary>
    /// The roster must list the same Riot IDs and champions in the same order as at the last Reset.
    /// </summary>
    internal bool MatchesRoster(object[] roster){
        return roster.Length==players.Count&&Enumerable.Range(0,roster.Length).All(i=>
            ArenaInference.OptionalString((Dictionary<string,object>)roster[i],"riotId")==players[i].SourceRiotId&&
            ArenaInference.CanonicalChampion((Dictionary<string,object>)roster[i])==players[i].Champion);
    }
    /// <summary>
    /// Does nothing until 18 players are known, or once the deadline has passed.
    /// </summary>
    internal void Observe(object[] roster,object[] events,double gameTime){
        if(players.Count!=18||deadline)return;
        if(firstTime<0)firstTime=gameTime;
        // One letter per roster entry in roster order, which must match player index order; any
        // side other than ORDER or CHAOS throws.
        string sides=String.Concat(roster.Select(o=>{string team=ArenaInference.RequiredString((Dictionary<string,object>)o,"team");if(team!="ORDER"&&team!="CHAOS")throw new InvalidDataException("Unexpected live side: "+team);return team=="ORDER"?"O":"C";}));
        // Restarts the stability timer whenever the side string changes.
        if(sides!=pendingSides){pendingSides=sides;pendingSince=gameTime;}
        bool completedThisTick=false;
        // A side string held for a second is acted on once. A mixed string marks a round in
        // progress and appends each player's letter to their side history; all ORDER with nobody
        // dead ends the current round. Other strings, such as all ORDER with someone dead, stay
        // pending and are rechecked on later calls.
        if(gameTime-pendingSince>=1&&sides!=stableSides){
            if(sides.Contains('O')&&sides.Contains('C')){if(!inRound){inRound=true;roundsStarted++;changed=true;}for(int i=0;i<18;i++)players[i].SideHistory+=sides[i];stableSides=sides;changed=true;}
            else if(sides.All(c=>c=='O')&&roster.All(o=>!Convert.ToBoolean(((Dictionary<string,object>)o)["isDead"]))){if(inRound){roundsCompleted++;inRound=false;completedThisTick=true;changed=true;}stableSides=sides;}
        }
        foreach(object raw in events){
            var e=(Dictionary<string,object>)raw;
            if(ArenaInference.OptionalString(e,"EventName")!="ChampionKill")continue;
            // Already-seen events are skipped; kills whose killer name is unknown or ambiguous are
            // dropped, while an unresolved victim is kept as -1.
            int id=Convert.ToInt32(e["EventID"]);if(!seenEvents.Add(id))continue;
            int killer=Identity(ArenaInference.OptionalString(e,"KillerName"));if(killer<0)continue;
            int victim=Identity(ArenaInference.OptionalString(e,"VictimName"));
            object[] assisters=e.ContainsKey("Assisters")?(object[])e["Assisters"]:new object[0];
            // Assisters are reduced to known players other than the killer, each counted once.
            kills.Add(new Kill{Id=id,Killer=killer,Victim=victim,Assisters=assisters.Select(a=>Identity(Convert.ToString(a))).Where(a=>a>=0&&a!=killer).Distinct().ToArray()});changed=true;
        }
        // The deadline fires on the tick the third round completes when observation began within
        // 30 seconds, or 600 game seconds after the first observation; the snapshot taken here
        // becomes the frozen result.
        if(!deadline&&((firstTime<=30&&completedThisTick&&roundsCompleted>=3)||(gameTime-firstTime)>=600)){Snapshot();deadline=true;changed=true;}
    }
    internal OverlaySnapshot Snapshot(){
        // Recomputes only when evidence changed since the last call.
        if(!changed&&cached!=null)return cached;changed=false;
        var timer=Stopwatch.StartNew();LastNodes=0;LastExhausted=false;
        int[] units=new int[0];string status="Waiting for combat evidence";
        if(players.Count==18&&(kills.Count>0||players.Any(p=>p.SideHistory.Length>0))){
            try{
                // Oversized evidence is treated like an exhausted search rather than attempted.
                if(kills.Count>256||players.Any(p=>p.SideHistory.Length>64))throw new SearchLimitException();
                var full=Solve(-1,timer);units=full.Common;
                // A team is kept only if it is also common to every solution that omits one kill,
                // so no single kill can confirm it; the shared timer makes all these solves draw
                // on one budget.
                for(int i=0;i<kills.Count&&units.Length>0;i++)units=units.Intersect(Solve(i,timer).Common).ToArray();
                status=units.Length==6?"All teams identified":"Waiting for more distinguishing evidence";
            }catch(SearchLimitException){LastExhausted=true;status="Waiting for clearer evidence";units=new int[0];}
        }
        // After the deadline the frozen units replace whatever was just computed.
        if(deadline)units=confirmed;confirmed=units;LastElapsedMs=timer.ElapsedMilliseconds;
        foreach(int unit in units)if(!groupNumbers.ContainsKey(unit))groupNumbers[unit]=nextGroupNumber++;
        var cards=units.OrderBy(mask=>groupNumbers[mask]).Select(mask=>new OverlayCard{Confirmed=true,Title="GROUP "+groupNumbers[mask],Detail=status,Players=players.Where(p=>(mask&(1<<p.Index))!=0).ToList()}).ToList();
        // If observation began after 30 seconds, no round number is shown because the three-round
        // deadline cannot apply.
        string phase=firstTime>30?"collecting live evidence":"round "+Math.Max(1,roundsStarted);
        cached=new OverlaySnapshot{Cards=cards,Header="ArenaSweats  ·  "+cards.Count+"/6 teams identified  ·  "+(cards.Count==6?"All teams identified":deadline?"Remaining teams could not be identified":firstTime>30?phase:phase+" — allowing up to 3 rounds")};
        Program.GameLog("live-team-inference",new{Cards=cards.Select(c=>c.Players.Select(p=>p.Index).ToArray()).ToArray(),Rounds=roundsStarted,CompletedRounds=roundsCompleted,Deadline=deadline,Kills=kills.Count,Nodes=LastNodes,ElapsedMs=LastElapsedMs,Exhausted=LastExhausted,Status=status});
        return cached;
    }
    /// <summary>
    /// Keeps the latest roster and latest events batch from a JSON-lines log and feeds them through
    /// Observe and Snapshot on every line, then writes membership changes, worst solve time, the
    /// count of exhausted snapshots and the final groups.
    /// </summary>
    internal static int Replay(string input,string output){
        var serializer=new JavaScriptSerializer{MaxJsonLength=8388608};
        var inference=new LiveTeamInference();
        object[] roster=null,events=new object[0];
        var snapshots=new List<object>();string previous=null;
        long elapsed=0;int exhausted=0;double lastEvidence=-1;
        foreach(string line in File.ReadLines(input)){
            var record=(Dictionary<string,object>)serializer.DeserializeObject(line);
            string kind=Convert.ToString(record["kind"]);
            if(kind!="roster"&&kind!="events")continue;
            double time=Convert.ToDouble(record["gameTime"]);object data=record["data"];
            if(kind=="roster")roster=(object[])((Dictionary<string,object>)data)["roster"];
            else events=(object[])data;
            if(roster==null||roster.Length!=18)continue;
            // A different roster, or game time falling more than 10 seconds behind the last
            // processed line, is taken as a new game and clears all evidence.
            if(!inference.MatchesRoster(roster)||time+10<lastEvidence){inference.Reset(roster);}
            inference.Observe(roster,events,time);var snapshot=inference.Snapshot();
            elapsed=Math.Max(elapsed,inference.LastElapsedMs);if(inference.LastExhausted)exhausted++;
            string membership=serializer.Serialize(snapshot.Cards.Select(c=>c.Players.Select(p=>p.Index).ToArray()).ToArray());
            // Only membership changes are recorded, so a run of identical snapshots yields one
            // entry.
            if(membership!=previous)snapshots.Add(new{GameTime=time,Groups=snapshot.Cards.Select(c=>c.Players.Select(p=>p.Index).ToArray()).ToArray()});
            previous=membership;lastEvidence=time;
        }
        File.WriteAllText(output,serializer.Serialize(new{Snapshots=snapshots,ElapsedMs=elapsed,Exhausted=exhausted,CompletedRounds=inference.CompletedRounds,Deadline=inference.DeadlineReached,Identities=inference.Identities,Final=inference.Snapshot().Cards.Select(c=>c.Players.Select(p=>p.Index).ToArray()).ToArray()}));
        return 0;
    }
    sealed class Kill{internal int Id,Killer,Victim;internal int[] Assisters;}
    sealed class Solution{internal int Score;internal int[] Common;}sealed class SearchLimitException:Exception{}
    /// <summary>
    /// omitted is a kill index to ignore, or -1 to use all kills; each valid triple is listed under
    /// all three members so Search can find it from any of them.
    /// </summary>
    Solution Solve(int omitted,Stopwatch timer){
        var candidates=new List<Tuple<int,int>>[18];for(int i=0;i<18;i++)candidates[i]=new List<Tuple<int,int>>();
        for(int a=0;a<16;a++)for(int b=a+1;b<17;b++)for(int c=b+1;c<18;c++){
            CheckBudget(timer);
            // Teammates share a side in every recorded round, so only players with identical side
            // histories can form a team.
            if(players[a].SideHistory!=players[b].SideHistory||players[a].SideHistory!=players[c].SideHistory)continue;
            int mask=(1<<a)|(1<<b)|(1<<c),score=0;bool ok=true;
            for(int k=0;k<kills.Count;k++){
                if(k==omitted)continue;
                var ev=kills[k];
                if((mask&(1<<ev.Killer))==0)continue;
                // A triple is rejected if one member killed another; self kills and unknown
                // victims do not rule it out, and the score counts in-triple assisters on its
                // members' kills.
                if(ev.Victim>=0&&ev.Victim!=ev.Killer&&(mask&(1<<ev.Victim))!=0){ok=false;break;}
                foreach(int asst in ev.Assisters)if((mask&(1<<asst))!=0)score++;
            }
            if(ok){var t=Tuple.Create(mask,score);candidates[a].Add(t);candidates[b].Add(t);candidates[c].Add(t);}
        }
        // 262143 is 2^18-1, the mask of all 18 players still to cover.
        return Search(262143,candidates,new Dictionary<int,Solution>(),timer);
    }
    /// <summary>
    /// Counts nodes across the whole snapshot and throws past 1,500,000 nodes or, checked every 256
    /// nodes, past 250 ms.
    /// </summary>
    void CheckBudget(Stopwatch timer){LastNodes++;if(LastNodes>1500000||(LastNodes%256==0&&timer.ElapsedMilliseconds>250))throw new SearchLimitException();}
    /// <summary>
    /// Returns the highest-scoring partition of the remaining players into candidate triples,
    /// memoized by mask; a Score of -1000000 means no partition exists.
    /// </summary>
    Solution Search(int remaining,List<Tuple<int,int>>[] candidates,Dictionary<int,Solution> memo,Stopwatch timer){
        if(remaining==0)return new Solution{Score=0,Common=new int[0]};
        Solution cached;if(memo.TryGetValue(remaining,out cached))return cached;
        CheckBudget(timer);
        // Branching only on the lowest uncovered player reaches each partition once.
        int first=0;while((remaining&(1<<first))==0)first++;
        Solution best=new Solution{Score=-1000000,Common=new int[0]};
        foreach(var candidate in candidates[first]){
            if((candidate.Item1&remaining)!=candidate.Item1)continue;
            // Skips candidates whose leftover players cannot be covered.
            Solution rest=Search(remaining^candidate.Item1,candidates,memo,timer);if(rest.Score<0)continue;
            int score=candidate.Item2+rest.Score;int[] common=rest.Common.Concat(new[]{candidate.Item1}).ToArray();
            // On a tie Common is narrowed to triples in both partitions, so it holds only teams
            // present in every best partition; e.g. two optimal covers sharing four triples leave
            // those four.
            if(score>best.Score)best=new Solution{Score=score,Common=common};else if(score==best.Score)best.Common=best.Common.Intersect(common).ToArray();
        }
        memo[remaining]=best;return best;
    }
}
