/*
 * Draws a borderless, always-on-top overlay over the game's client area. It reads the local
 * live-client API, captures the loading screen, and asks a remote service to name the teams, fetch
 * player cards and project rating changes. Three timers drive it: a 15 ms WinForms timer runs
 * ObserveTab on the UI thread, a 1 s thread-pool timer runs PollArena, and a 250 ms thread-pool
 * timer runs CaptureLoadingScreen, each guarded against re-entry by an Interlocked flag.
 * RefreshArenaContext, called from the capture loop, decides whether an Arena session is allowed
 * and clears all per-game state under `gate` whenever the game id changes. Every service call goes
 * through Post, which keeps at most one background request per retry object and hands back its
 * answer on a later call. While TAB is held, ScanTeamColours reads screen colours to find which
 * two teams are shown, and the rendered player cards are swapped into PictureBoxes on the UI
 * thread.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

internal sealed partial class OverlayForm : Form {
    /// <summary>
    /// Extended window-style bits that CreateParams applies and ObserveTab toggles, plus the
    /// virtual-key codes for TAB and Control polled through GetAsyncKeyState; a set high bit
    /// (0x8000) in the result means the key is currently down.
    /// </summary>
    private const int WsExTransparent=0x00000020, WsExToolWindow=0x00000080, WsExLayered=0x00080000, WsExNoActivate=0x08000000, VkTab=9, VkControl=0x11;
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window,out uint processId);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll",SetLastError=true)] private static extern int GetWindowLong(IntPtr window,int index);
    [DllImport("user32.dll",SetLastError=true)] private static extern int SetWindowLong(IntPtr window,int index,int value);
    /// <summary>
    /// Callback type for EnumWindows; returning true continues enumeration, and FindLeagueWindow
    /// always returns true so that every top-level window is visited.
    /// </summary>
    private delegate bool EnumWindowsCallback(IntPtr window,IntPtr parameter);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsCallback callback,IntPtr parameter);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr window);
    [DllImport("user32.dll",CharSet=CharSet.Unicode)] private static extern int GetClassName(IntPtr window,StringBuilder value,int maximum);
    [DllImport("user32.dll",CharSet=CharSet.Unicode)] private static extern int GetWindowText(IntPtr window,StringBuilder value,int maximum);
    /// <summary>
    /// Filled by GetClientRect; for a client rectangle Left and Top are zero, so Right-Left and
    /// Bottom-Top give the client width and height.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct RECT { internal int Left,Top,Right,Bottom; }
    [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr window,out RECT value);
    /// <summary>
    /// Passed to ClientToScreen starting at (0,0), so after the call it holds the screen position
    /// of the client area's top-left corner.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct POINT { internal int X,Y; }
    [DllImport("user32.dll")] private static extern bool ClientToScreen(IntPtr window,ref POINT value);
    /// <summary>
    /// Insert-after handle for SetWindowPos that keeps the overlay in the topmost band above the
    /// game window.
    /// </summary>
    private static readonly IntPtr HwndTopmost=new IntPtr(-1);
    [DllImport("user32.dll",SetLastError=true)] private static extern bool SetWindowPos(IntPtr window,IntPtr after,int x,int y,int width,int height,uint flags);
    private const uint SwpNoActivate=0x0010, SwpShowWindow=0x0040;
    /// <summary>
    /// Lock taken around most reads and writes of per-game state shared between the UI thread, the
    /// data timer, the capture timer and TAB scan work items; callers usually copy fields under the
    /// lock and then do network or drawing work outside it.
    /// </summary>
    private readonly object gate=new object();
    /// <summary>
    /// When true, the data timer is never created, a fixed snapshot stands in for live data, and
    /// the capture callback returns at once.
    /// </summary>
    private readonly bool demoMode;
    /// <summary>
    /// Lower-cased region taken from the context file; a session is accepted only when it is in the
    /// fixed list, and it is sent in every service payload and printed upper-cased on the cards.
    /// </summary>
    private string region;
    private readonly ArenaInference inference=new ArenaInference();
    /// <summary>
    /// The serializer's length limit is raised to 8,388,608 characters (8 MiB) so that large
    /// roster, event or scenario documents can be read.
    /// </summary>
    private readonly JavaScriptSerializer json=new JavaScriptSerializer { MaxJsonLength=8388608 };
    private readonly Label header=new Label();
    /// <summary>
    /// The header, cards and projection labels are created hidden; ApplySnapshot is the only code
    /// here that fills the cards.
    /// </summary>
    private readonly Label[] cards=new Label[6];
    private readonly Label projectionHeader=new Label();
    private readonly Label[] projectionRows=new Label[6];
    /// <summary>
    /// Indexes 0-2 show the left team of a TAB pair and 3-5 the right team, matching the order
    /// RenderTeamCards returns.
    /// </summary>
    private readonly PictureBox[] playerBoxes=new PictureBox[6];
    private readonly PictureBox projectionBox=new PictureBox();
    /// <summary>
    /// Occupies the same bounds as projectionBox and is shown instead of it while the projection is
    /// not ready yet.
    /// </summary>
    private readonly PictureBox projectionWaitingBox=new PictureBox();
    private readonly Label moveHint=new Label();
    /// <summary>
    /// Saved overlay positions live in a JSON file one directory above the executable; ApplyLayout
    /// asks it to place each box and FinishDrag saves into it.
    /// </summary>
    private readonly OverlayLayout layout=new OverlayLayout(Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath),"..","in-game-overlay-positions-v1.json")));
    /// <summary>
    /// The six player boxes followed by projectionBox and projectionWaitingBox; Math.Min(6,index)
    /// maps both projection boxes to one saved layout slot, 6.
    /// </summary>
    private PictureBox[] movableBoxes;
    private PictureBox draggingBox;
    private PictureBox hoveredBox;
    private Point dragOffset;
    private bool editing;
    /// <summary>
    /// Game window the overlay was last positioned over; a drag may start only while this window is
    /// still in the foreground.
    /// </summary>
    private IntPtr displayedGame;
    /// <summary>
    /// Time until which the "hold Ctrl" hint stays visible after a click on a locked box.
    /// </summary>
    private DateTime hintUntilUtc=DateTime.MinValue;
    private DateTime nextLayoutCheckUtc=DateTime.MinValue;
    private readonly Label detectorDebug=new Label();
    /// <summary>
    /// Runs ObserveTab every 15 ms on the UI thread, so control changes there need no Invoke.
    /// </summary>
    private readonly System.Windows.Forms.Timer inputTimer=new System.Windows.Forms.Timer { Interval=15 };
    private readonly System.Threading.Timer dataTimer;
    private readonly System.Threading.Timer captureTimer;
    private OverlaySnapshot snapshot;
    private LoadingVisibility loadingVisibility=new LoadingVisibility();
    /// <summary>
    /// Written from the capture and poll threads and read on the UI thread, so it is volatile
    /// instead of being locked.
    /// </summary>
    private volatile bool showLoadingNotOpened;
    private bool renderedLoadingNotOpened;
    /// <summary>
    /// Live-only team inference used when no loading-screen image was captured; its snapshot feeds
    /// an unnamed projection.
    /// </summary>
    private readonly LiveTeamInference fallbackInference=new LiveTeamInference();
    private OverlaySnapshot fallbackSnapshot;
    /// <summary>
    /// Membership string of the fallback groups a projection was requested for; a change in it
    /// withdraws that projection.
    /// </summary>
    private string fallbackProjectionMembership;
    private bool partialRatingsReady;
    /// <summary>
    /// Kept apart from the projection retry so that the player-card request can fail or wait on its
    /// own budget.
    /// </summary>
    private OverlayServiceRetry partialCardsRetry=new OverlayServiceRetry();
    private string partialMembership;
    /// <summary>
    /// Player entries returned by the loading-screen analysis and passed to the inference on every
    /// poll.
    /// </summary>
    private object[] visibleImagePlayers=new object[0];
    /// <summary>
    /// While zero, the review headers sent with the loading-screen upload are "false" and an empty
    /// token.
    /// </summary>
    private int analysisCorrections;
    private string analysisReviewToken;
    private Rectangle displayedBounds=Rectangle.Empty;
    /// <summary>
    /// Game time of the last accepted poll, -1 before the first; it is used to spot restarts and to
    /// compute game_started.
    /// </summary>
    private double lastGameTime=-1;
    private bool gameAvailable;
    /// <summary>
    /// Written by RefreshArenaContext on the capture thread and read by every other path, which
    /// stops polling and service calls when it is false.
    /// </summary>
    private volatile bool arenaSessionAllowed;
    private string arenaGameId;
    /// <summary>
    /// Set to 1 by Interlocked.Exchange while PollArena runs, so a second timer tick that arrives
    /// meanwhile returns at once.
    /// </summary>
    private int polling;
    private int capturePolling;
    /// <summary>
    /// Window the current LoadingCapture belongs to; a different window handle starts a new capture
    /// session.
    /// </summary>
    private IntPtr captureWindow=IntPtr.Zero;
    /// <summary>
    /// Set to a window once capturing for it is over (image taken, deadline reached, gameplay began
    /// or mode not Arena); after that only the analysis retry runs.
    /// </summary>
    private IntPtr completedCaptureWindow=IntPtr.Zero;
    private string captureDirectory;
    private int captureCount;
    /// <summary>
    /// Counts attempts in a row that failed; 60 of them end capturing before the time deadline.
    /// </summary>
    private int consecutiveCaptureFailures;
    private bool captureDisabled;
    private LoadingCapture loadingCapture;
    private DateTime nextCaptureUtc=DateTime.MinValue;
    private DateTime captureDeadlineUtc=DateTime.MinValue;
    /// <summary>
    /// Loading-screen image accepted for this game, possibly restored from the disk cache; once
    /// set, capturing stops and only roster and analysis remain.
    /// </summary>
    private byte[] latestLoadingPng=null;
    private DateTime savedLoadingImageUtc=DateTime.MinValue;
    private bool slowLoadingReported=false;
    private OverlayAvailability projectionAvailability=new OverlayAvailability();
    private OverlayAvailability cardsAvailability=new OverlayAvailability();
    private object[] loadingAnalysisRoster;
    /// <summary>
    /// Each retry object holds one request and its schedule; assigning a new instance is how the
    /// code resets an attempt budget.
    /// </summary>
    private OverlayServiceRetry loadingRetry=new OverlayServiceRetry();
    private OverlayServiceRetry projectionRetry=new OverlayServiceRetry();
    private OverlayServiceRetry heartbeatRetry=new OverlayServiceRetry();
    /// <summary>
    /// Token from the projection response; while it is non-null, PollArena sends a heartbeat about
    /// every 30 s.
    /// </summary>
    private string livegameToken;
    private DateTime nextLivegameHeartbeatUtc=DateTime.MinValue;
    /// <summary>
    /// Team name to three champion names, as read from the loading-screen image.
    /// </summary>
    private Dictionary<string,string[]> analyzedTeams;
    /// <summary>
    /// Team name to its players, built from confirmed inference cards once names are known;
    /// DetectTabTeams renders from it.
    /// </summary>
    private Dictionary<string,List<ArenaPlayer>> namedTeams;
    /// <summary>
    /// One average rating change per finishing place, index 0 for first through index 5 for sixth.
    /// </summary>
    private int[] projectedChanges;
    /// <summary>
    /// The 720 finish orderings (6! arrangements of six teams) with their rating change, as checked
    /// by ReadFinishScenarios.
    /// </summary>
    private object[] finishScenarios;
    private string projectionRiotId;
    private ArenaPlayer streamPlayer;
    private string streamGameId;
    /// <summary>
    /// Player data for the two teams of the current TAB view, served to the stream overlay only
    /// until streamRoundExpiresUtc.
    /// </summary>
    private object[] streamRoundPlayers=new object[0];
    /// <summary>
    /// Bumped on each new TAB press and each change of partial membership; a TAB render that
    /// finishes under an older value is thrown away.
    /// </summary>
    private int streamTabGeneration;
    private DateTime streamRoundExpiresUtc=DateTime.MinValue;
    /// <summary>
    /// Read from the settings file; when false the native overlay stays hidden even while TAB is
    /// held.
    /// </summary>
    private volatile bool nativeOverlayVisible=true;
    /// <summary>
    /// Player indexes of each team in the same order as projectionTeamNames; projectionLocalTeam
    /// indexes into both.
    /// </summary>
    private int[][] projectionTeams;
    private string[] projectionTeamNames;
    private int projectionLocalTeam;
    /// <summary>
    /// Which finishing places (1st to 6th) are still reachable given the elimination evidence; all
    /// true until eliminations are seen.
    /// </summary>
    private bool[] possiblePlacements=Enumerable.Repeat(true,6).ToArray();
    private ArenaEliminations eliminations=new ArenaEliminations();
    /// <summary>
    /// Set while a projection request is in flight or done; RequestProjection clears it on every
    /// path that should be retried.
    /// </summary>
    private bool projectionStarted;
    /// <summary>
    /// Set once a projection has been applied; it switches the waiting panel for the projection
    /// image.
    /// </summary>
    private bool overlayReady;
    /// <summary>
    /// Deadline for showing the waiting panel, set ten minutes after the first good poll and
    /// cleared when fallback inference gives up.
    /// </summary>
    private DateTime projectionWaitingUntilUtc=DateTime.MinValue;
    private bool showProjectedResults=true;
    private bool showRoundPlayerCards=true;
    private bool halfTransparent;
    /// <summary>
    /// Previous-tick values used to log only on TAB and request transitions and to detect a fresh
    /// TAB press.
    /// </summary>
    private bool tabWasDown;
    private bool overlayWasRequested;
    private int tabScanPolling;
    private DateTime nextTabScanUtc=DateTime.MinValue;
    /// <summary>
    /// Team pair currently drawn in the player boxes; a new pair is first held in pendingTeams
    /// until it has been seen in enough scans in a row.
    /// </summary>
    private Tuple<string,string> visibleTeams;
    private Tuple<string,string> pendingTeams;
    private int pendingTeamScans;
    private Rectangle detectorDebugBounds=Rectangle.Empty;
    private bool detectorDebugAccepted;
    /// <summary>
    /// Rebuilt whenever the game id or client size changes, so observations from another layout are
    /// not mixed in.
    /// </summary>
    private TabLocationTracker tabLocation=new TabLocationTracker();
    private string tabLocationGame;
    private Size tabLocationSize;
    /// <summary>
    /// Only Families[0] is used, with Bold and Regular styles, by the rendering helpers.
    /// </summary>
    private readonly PrivateFontCollection overlayFonts=new PrivateFontCollection();
    /// <summary>
    /// Time and identity of the window the capture loop last saw, used by the loading-window check
    /// and the startup log.
    /// </summary>
    private DateTime firstWindowSeenUtc=DateTime.MinValue;
    private IntPtr observedWindow=IntPtr.Zero;
    private bool observedLoadingWindow;
    private DateTime? gameProcessStartedUtc;
    /// <summary>
    /// Short reason that RefreshArenaContext records for the current capture gate and that the
    /// startup log reports.
    /// </summary>
    private string captureGateReason="waiting-for-context";
    private string capturePhase;
    private DateTime contextWrittenUtc;
    private uint observedProcessId;
    private readonly CaptureProcessBinding captureBinding=new CaptureProcessBinding();
    /// <summary>
    /// Last eight distinct context signatures, logged when a new game starts.
    /// </summary>
    private readonly Queue<object> contextTransitions=new Queue<object>();
    private string contextSignature;
    private int loadingWaits;
    private int loadingAttempts;
    private bool loadingProcessCompatible;
    /// <summary>
    /// After a failed local-player lookup, further lookups for the same game wait until this time.
    /// </summary>
    private DateTime nextLocalIdentityUtc=DateTime.MinValue;
    private string localIdentityGame;
    /// <summary>
    /// Last roster and event JSON that were logged, so the game log only gets changed documents.
    /// </summary>
    private string loggedRoster,loggedEvents;
    /// <summary>
    /// The form starts sized to the primary screen, but ObserveTab later moves and sizes it over
    /// the game's client area. Magenta is both the background and the TransparencyKey, so any pixel
    /// no control covers is see-through. Only in demo mode does the header get an opaque
    /// background.
    /// </summary>
    internal OverlayForm(bool demoMode){ this.demoMode=demoMode; Text="VelneRel Team Overlay"; FormBorderStyle=FormBorderStyle.None; ShowInTaskbar=false; TopMost=true; BackColor=Color.Magenta; TransparencyKey=Color.Magenta; Rectangle screen=Screen.PrimaryScreen.Bounds; ClientSize=screen.Size; StartPosition=FormStartPosition.Manual; header.SetBounds(14,8,1222,24); header.Font=new Font("Segoe UI Semibold",10.5f,FontStyle.Bold); header.ForeColor=Color.FromArgb(230,235,242); header.BackColor=demoMode ? Color.FromArgb(15,24,37) : Color.Transparent; header.TextAlign=ContentAlignment.MiddleCenter; Controls.Add(header);
        // Six legacy cards laid out 204 px apart (194 px wide plus a 10 px gap) starting at x=14.
        for(int i=0;i<cards.Length;i++){ cards[i]=new Label(); cards[i].SetBounds(14+i*204,38,194,84); cards[i].Font=new Font("Segoe UI",9,FontStyle.Regular); cards[i].ForeColor=Color.FromArgb(172,183,199); cards[i].BackColor=Color.FromArgb(22,31,44); cards[i].BorderStyle=BorderStyle.FixedSingle; cards[i].Padding=new Padding(7,5,7,4); Controls.Add(cards[i]); }
        projectionHeader.Font=new Font("Segoe UI Semibold",9.5f,FontStyle.Bold); projectionHeader.ForeColor=Color.FromArgb(229,235,244); projectionHeader.BackColor=Color.FromArgb(15,24,37); projectionHeader.TextAlign=ContentAlignment.MiddleCenter; Controls.Add(projectionHeader);
        for(int i=0;i<projectionRows.Length;i++){ projectionRows[i]=new Label(); projectionRows[i].Font=new Font("Segoe UI",9,FontStyle.Regular); projectionRows[i].ForeColor=Color.FromArgb(212,220,233); projectionRows[i].BackColor=Color.FromArgb(20,31,46); projectionRows[i].BorderStyle=BorderStyle.FixedSingle; projectionRows[i].Padding=new Padding(8,2,8,2); projectionRows[i].TextAlign=ContentAlignment.MiddleCenter; Controls.Add(projectionRows[i]); }
        header.Visible=false; foreach(Label label in cards) label.Visible=false;
        projectionHeader.Visible=false; foreach(Label label in projectionRows) label.Visible=false;
        // Called before any asset is read, because its first call rewrites missing asset files
        // from embedded resources.
        string assets=AssetDirectory();
        overlayFonts.AddFontFile(Path.Combine(assets,"Montserrat-Regular.ttf"));
        overlayFonts.AddFontFile(Path.Combine(assets,"Montserrat-Bold.ttf"));
        // File order matches the playerBoxes index order: three team-1 images, then three team-2
        // images; these stay until a TAB scan renders real cards.
        string[] images={"player1team1.png","player2team1.png","player3team1.png","player1team2.png","player2team2.png","player3team2.png"};
        for(int i=0;i<playerBoxes.Length;i++){ playerBoxes[i]=new PictureBox(); playerBoxes[i].SizeMode=PictureBoxSizeMode.StretchImage; playerBoxes[i].BackColor=Color.FromArgb(16,26,33); playerBoxes[i].BorderStyle=BorderStyle.None; playerBoxes[i].Image=Image.FromFile(Path.Combine(assets,images[i])); Controls.Add(playerBoxes[i]); }
        projectionBox.SizeMode=PictureBoxSizeMode.StretchImage;
        projectionBox.BackColor=Color.FromArgb(16,26,33);
        projectionBox.Image=Image.FromFile(Path.Combine(assets,"projection.png"));
        Controls.Add(projectionBox);
        projectionWaitingBox.SizeMode=PictureBoxSizeMode.StretchImage;
        projectionWaitingBox.BackColor=projectionBox.BackColor;
        // The default waiting image is rendered once here; UpdateCardVisibility replaces it when
        // the "loading screen not opened" state changes.
        projectionWaitingBox.Image=RenderProjectionWaiting(overlayFonts);
        projectionWaitingBox.Visible=false;
        Controls.Add(projectionWaitingBox);
        detectorDebug.Font=new Font("Segoe UI Semibold",13f,FontStyle.Bold,GraphicsUnit.Pixel); detectorDebug.ForeColor=Color.FromArgb(255,197,92); detectorDebug.BackColor=Color.FromArgb(220,11,18,28); detectorDebug.TextAlign=ContentAlignment.MiddleCenter; detectorDebug.Padding=new Padding(10,2,10,2); detectorDebug.Visible=false; Controls.Add(detectorDebug); detectorDebug.BringToFront();
        moveHint.AutoSize=false; moveHint.Font=new Font("Segoe UI Semibold",11f,FontStyle.Bold,GraphicsUnit.Pixel); moveHint.ForeColor=Color.FromArgb(232,246,250); moveHint.BackColor=Color.FromArgb(16,36,46); moveHint.TextAlign=ContentAlignment.MiddleCenter; moveHint.Visible=false; Controls.Add(moveHint);
        // Projection boxes come last, so Array.IndexOf yields 6 or 7 for them and 0-5 for the
        // player boxes.
        movableBoxes=playerBoxes.Concat(new[] { projectionBox, projectionWaitingBox }).ToArray();
        // In edit mode every movable box draws corner marks, and the hovered or dragged box also
        // gets a full frame; the line width scales with box width, so a 236 px box gets max(2,2)=2
        // px lines and 11 px marks. A drag starts only on a left click while editing, with the
        // displayed game window in the foreground and both TAB and Control held. dragOffset keeps
        // the grab point under the cursor while moving.
        foreach(PictureBox box in movableBoxes){ box.Cursor=Cursors.SizeAll; box.Paint+=delegate(object sender,PaintEventArgs paint){ if(!editing) return; int border=Math.Max(2,box.Width/118); int mark=Math.Max(8,box.Width/20); using(Pen pen=new Pen(draggingBox==box ? Color.White : hoveredBox==box ? Color.FromArgb(255,215,128) : Color.FromArgb(94,221,241),border)){ if(draggingBox==box||hoveredBox==box) paint.Graphics.DrawRectangle(pen,border,border,box.Width-border*2-1,box.Height-border*2-1); foreach(int x in new[]{border,box.Width-border-1}) foreach(int y in new[]{border,box.Height-border-1}) paint.Graphics.DrawLines(pen,new[]{new Point(x,y+(y==border ? mark : -mark)),new Point(x,y),new Point(x+(x==border ? mark : -mark),y)}); } }; box.MouseDown+=delegate(object sender,MouseEventArgs mouse){ if(mouse.Button!=MouseButtons.Left||!editing||GetForegroundWindow()!=displayedGame||(GetAsyncKeyState(VkTab)&0x8000)==0||(GetAsyncKeyState(VkControl)&0x8000)==0) return; draggingBox=box; dragOffset=mouse.Location; box.BringToFront(); moveHint.BringToFront(); box.Invalidate(); }; }
        inputTimer.Tick+=ObserveTab; inputTimer.Start();
        // Demo mode fills a fixed snapshot and leaves dataTimer null, which is why the close
        // handler checks it for null.
        if(demoMode){ snapshot=BuildDemoSnapshot(); gameAvailable=true; }
        else dataTimer=new System.Threading.Timer(PollArena,null,0,1000);
        // The capture timer is created in demo mode too; its callback returns at once when
        // demoMode is set.
        captureTimer=new System.Threading.Timer(CaptureLoadingScreen,null,0,250);
        // A drag still in progress when the form closes is saved.
        FormClosing+=delegate { FinishDrag(true); };
        // The initial projection image and any replaced card images are disposed elsewhere; this
        // releases the timers, the current waiting image and the private font collection.
        FormClosed+=delegate { inputTimer.Stop(); if(dataTimer!=null) dataTimer.Dispose(); if(captureTimer!=null) captureTimer.Dispose(); projectionWaitingBox.Image.Dispose(); overlayFonts.Dispose(); }; }
    /// <summary>
    /// Showing the form does not activate it, so the game keeps keyboard focus.
    /// </summary>
    protected override bool ShowWithoutActivation { get { return true; } }
    /// <summary>
    /// Message 0x0021 is answered here with result 3 and kept from the base class; every other
    /// message goes to the default handling.
    /// </summary>
    protected override void WndProc(ref Message message) { if(message.Msg==0x0021) { message.Result=new IntPtr(3); return; } base.WndProc(ref message); }
    /// <summary>
    /// Outlines the detector sample area solid green when accepted and dashed orange otherwise; the
    /// pen width scales with the form, so a 1920 px form uses max(2, 2)=2.
    /// </summary>
    protected override void OnPaint(PaintEventArgs args) { base.OnPaint(args); if(!detectorDebug.Visible||detectorDebugBounds.IsEmpty) return; using(Pen pen=new Pen(detectorDebugAccepted?Color.LimeGreen:Color.Orange,Math.Max(2f,Width/960f))) { pen.DashStyle=detectorDebugAccepted?DashStyle.Solid:DashStyle.Dash; args.Graphics.DrawRectangle(pen,detectorDebugBounds); } }
    /// <summary>
    /// Without WsExTransparent the form receives mouse input; ObserveTab flips this same bit with
    /// SetWindowLong, because CreateParams is only read when the window handle is created.
    /// </summary>
    protected override CreateParams CreateParams { get { CreateParams result=base.CreateParams; result.ExStyle|=(editing ? 0 : WsExTransparent)|WsExToolWindow|WsExLayered|WsExNoActivate; return result; } }

    /// <summary>
    /// Returns the UTC start time of the process that owns the window, or null when the owner
    /// cannot be found, has exited or cannot be queried.
    /// </summary>
    private static DateTime? WindowProcessStart(IntPtr window) {
        uint processId;
        if(GetWindowThreadProcessId(window,out processId)==0) return null;
        // The process id is a uint from the Win32 call; unchecked keeps the cast to int from
        // throwing.
        try { using(Process process=Process.GetProcessById(unchecked((int)processId))) return process.StartTime.ToUniversalTime(); }
        catch(ArgumentException) { return null; } catch(InvalidOperationException) { return null; } catch(Win32Exception) { return null; }
    }

    /// <summary>
    /// Reads the context file that sits one directory above the executable, ignoring it unless
    /// written in the last 10 s. It accepts the session only for mode "CHERRY", a positive game id,
    /// phase GameStart, InProgress or Reconnect, and a listed region. A new accepted game id clears
    /// all per-game state under the lock before the new game log starts. A missing, stale or
    /// rejected file leaves arenaSessionAllowed false. A missing key or a non-numeric game id
    /// throws out to the capture loop's handler.
    /// </summary>
    private void RefreshArenaContext() {
        string path=Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath),"..","arena-game-context.json"));
        bool accepted=false;
        if(File.Exists(path) && DateTime.UtcNow-File.GetLastWriteTimeUtc(path)<TimeSpan.FromSeconds(10)) {
            Dictionary<string,object> context;
            // Sharing ReadWrite and Delete lets the writer replace the file while it is being read
            // here.
            using(FileStream read=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete))
            using(StreamReader reader=new StreamReader(read)) context=(Dictionary<string,object>)json.DeserializeObject(reader.ReadToEnd());
            string phase=Convert.ToString(context["phase"]);
            context.TryGetValue("clientProcessId",out var clientProcessId);
            // For example "InProgress:123:CHERRY:4567"; a transition is recorded only when this
            // string changes, not on every 250 ms read.
            string signature=phase+":"+Convert.ToString(context["gameId"])+":"+Convert.ToString(context["gameMode"])+":"+Convert.ToString(clientProcessId);
            if(signature!=contextSignature) {
                contextSignature=signature;
                // Keeps the queue bounded at eight entries by dropping the oldest before adding.
                if(contextTransitions.Count==8) contextTransitions.Dequeue();
                contextTransitions.Enqueue(new { observedUtc=DateTime.UtcNow.ToString("O"),phase=phase,gameId=Convert.ToString(context["gameId"]),mode=Convert.ToString(context["gameMode"]),
                    clientProcessId=clientProcessId });
            }
            capturePhase=phase;
            // Stored so that later checks can demand a context under 3 s old before trusting a
            // loading capture.
            contextWrittenUtc=File.GetLastWriteTimeUtc(path);
            accepted=Convert.ToString(context["gameMode"])=="CHERRY"&&Convert.ToInt64(context["gameId"])>0&&(phase=="GameStart"||phase=="InProgress"||phase=="Reconnect");
            if(accepted) {
                // A missing region becomes "", which is not in the list, so the session is
                // rejected.
                region=context.ContainsKey("region") ? Convert.ToString(context["region"]).ToLowerInvariant() : "";
                accepted=new[]{"br","sea","ru","me","euw","na","eune","vn","las","tr","oce","kr","lan","tw","jp"}.Contains(region);
            }
            // Runs only on the first accepted read of a new game id; later reads of the same game
            // skip the reset.
            if(accepted&&arenaGameId!=Convert.ToString(context["gameId"])) {
                lock(gate) {
                    arenaGameId=Convert.ToString(context["gameId"]);
                    // Publishing null clears the stream overlay so the previous game's player is
                    // not shown.
                    streamPlayer=null; streamRoundPlayers=new object[0]; StreamOverlayServer.Publish(null);
                    gameAvailable=false; captureWindow=IntPtr.Zero; completedCaptureWindow=IntPtr.Zero;
                    // Image analysis and partial card state are cleared so nothing from the last
                    // loading screen is matched to the new roster.
                    loadingAnalysisRoster=null; analyzedTeams=null; visibleImagePlayers=new object[0]; partialRatingsReady=false; partialMembership=null; partialCardsRetry=new OverlayServiceRetry();
                    analysisCorrections=0; analysisReviewToken=null;
                    loadingVisibility=new LoadingVisibility(); showLoadingNotOpened=false; fallbackInference.Reset(new object[0]);
                    fallbackSnapshot=null; fallbackProjectionMembership=null; namedTeams=null; projectedChanges=null; finishScenarios=null;
                    // Six placements are all possible again until new elimination evidence
                    // arrives.
                    projectionTeams=null; eliminations=new ArenaEliminations(); possiblePlacements=Enumerable.Repeat(true,6).ToArray();
                    projectionStarted=false; overlayReady=false;
                    visibleTeams=null; streamRoundPlayers=new object[0]; pendingTeams=null; pendingTeamScans=0;
                    latestLoadingPng=null; savedLoadingImageUtc=DateTime.MinValue; slowLoadingReported=false;
                    projectionAvailability=new OverlayAvailability(); cardsAvailability=new OverlayAvailability();
                    loadingRetry=new OverlayServiceRetry(); projectionRetry=new OverlayServiceRetry(); livegameToken=null;
                    heartbeatRetry=new OverlayServiceRetry(); nextLivegameHeartbeatUtc=DateTime.MinValue; lastGameTime=-1; projectionWaitingUntilUtc=DateTime.MinValue;
                    inference.Reset(new object[0]);
                }
                // Logged after the lock is released; the startup evidence (window times,
                // loading-window flag, transitions) was gathered before the game id was known.
                Program.StartGameLog(arenaGameId,context);
                Program.GameLog("capture-startup",new { firstWindowSeenUtc=firstWindowSeenUtc.ToString("O"),
                    processStartedUtc=gameProcessStartedUtc.HasValue ? gameProcessStartedUtc.Value.ToString("O") : null,
                    observedLoadingWindow=observedLoadingWindow,selectedAt=captureGateReason,contextUpdatedUtc=contextWrittenUtc.ToString("O"),context=context,
                    transitions=contextTransitions.ToArray() });
            }
        }
        // Also reached when the file is missing or stale, which turns the session off until a
        // fresh context appears.
        arenaSessionAllowed=accepted;
        captureGateReason=accepted ? "arena-allowed" : "context-not-eligible";
    }

    /// <summary>
    /// Runs each second on the thread pool and skips a tick while the previous one is still
    /// running. It reloads overlay settings, then, for an allowed session with all three live
    /// endpoints answering and an 18-player "CHERRY" roster, updates the inference and snapshot
    /// under the lock. It then advances partial teams, the projection, elimination evidence and the
    /// heartbeat, and publishes the local player to the stream overlay. Any exception is logged,
    /// and the re-entry flag is always cleared.
    /// </summary>
    private void PollArena(object ignored) {
        if(Interlocked.Exchange(ref polling,1)!=0) return;
        try {
            string settingsPath=Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath),"..","in-game-overlay-settings-v1.json"));
            if(File.Exists(settingsPath)) {
                var settings=(Dictionary<string,object>)json.DeserializeObject(File.ReadAllText(settingsPath)); object value;
                // nativeOverlayVisible is volatile and written outside the lock; the other three
                // settings are read by ObserveTab under the lock, so they are written under it.
                if(settings.TryGetValue("visible",out value)) nativeOverlayVisible=Convert.ToBoolean(value);
                lock(gate) { if(settings.TryGetValue("projections",out value)) showProjectedResults=Convert.ToBoolean(value);
                    if(settings.TryGetValue("roundCards",out value)) showRoundPlayerCards=Convert.ToBoolean(value);
                    if(settings.TryGetValue("halfTransparent",out value)) halfTransparent=Convert.ToBoolean(value); }
            }
            if(!arenaSessionAllowed) return;
            // A null from any of the three endpoints means the API was unreachable or returned
            // incomplete or invalid JSON, and the whole tick is skipped.
            string statsJson=GetLocalJson("gamestats"),rosterJson=GetLocalJson("playerlist"),eventsJson=GetLocalJson("eventdata");
            if(statsJson==null||rosterJson==null||eventsJson==null) return;
            var stats=(Dictionary<string,object>)json.DeserializeObject(statsJson);
            object[] roster=(object[])json.DeserializeObject(rosterJson);
            // IsArenaRosterReady throws on more than 18 players, so an oversized roster ends the
            // tick in the catch block.
            if(ArenaInference.OptionalString(stats,"gameMode")!="CHERRY"||!IsArenaRosterReady(roster)) return;
            object[] events=(object[])((Dictionary<string,object>)json.DeserializeObject(eventsJson))["Events"];
            double gameTime=Convert.ToDouble(stats["gameTime"]);
            Program.GameTime=gameTime;
            if(rosterJson!=loggedRoster) { loggedRoster=rosterJson; Program.GameLog("roster",new{roster}); }
            if(eventsJson!=loggedEvents) { loggedEvents=eventsJson; Program.GameLog("events",events); }
            lock(gate) {
                // A roster that no longer matches (another match or reshuffled players) starts
                // inference again from scratch.
                if(!inference.MatchesRoster(roster)) inference.Reset(roster);
                inference.Observe(roster,events,gameTime);
                inference.SetVisiblePlayers(visibleImagePlayers,analyzedTeams);
                snapshot=inference.Snapshot(analyzedTeams);
                UpdateFallbackInference(roster,events,gameTime);
                lastGameTime=gameTime;
                // The first good poll of a game opens a ten-minute window for the waiting panel
                // and uses the same time as the failure deadline.
                if(!gameAvailable) { gameAvailable=true; projectionWaitingUntilUtc=DateTime.UtcNow.AddMinutes(10); Program.FailureDeadlineUtc=projectionWaitingUntilUtc; }
            }
            // These run outside the lock because they make local and service calls; each takes its
            // own copies under the lock.
            UpdatePartialTeams();
            TryResolveTeamsAndProject();
            // Observe returns true when new elimination evidence arrived, and only then are the
            // allowed scenarios recomputed.
            if(finishScenarios!=null&&projectionTeams!=null&&eliminations.Observe(roster,projectionTeams,gameTime)) RefreshProjection();
            if(livegameToken!=null&&DateTime.UtcNow>=nextLivegameHeartbeatUtc) {
                // Post returns null while the request is pending, so the answer is collected on a
                // later tick; the 30 s interval and a fresh retry apply only after a reply
                // arrives.
                string answer=Post(Program.VelneRelService+"/api/desktop/livegame-heartbeat",Encoding.UTF8.GetBytes(json.Serialize(new{livegame_token=livegameToken,game_id=arenaGameId,game_time=gameTime})),
                    "application/json",new Dictionary<string,string>(),heartbeatRetry,arenaGameId);
                if(answer!=null) { heartbeatRetry=new OverlayServiceRetry(); nextLivegameHeartbeatUtc=DateTime.UtcNow.AddSeconds(30); }
            }
            ArenaPlayer player=streamPlayer;
            // Published only for a non-anonymous local player whose projection belongs to the
            // current game.
            if(player!=null&&streamGameId==arenaGameId&&!player.Anonymous)
                StreamOverlayServer.Publish(new{active=true,region,gameId=arenaGameId,riotId=player.RiotId,rating=player.Rating,playerRank=player.PlayerRank,division=player.Division,
                    badges=player.Badges,playerHash=player.StreamPlayerHash,projectedChanges,possiblePlacements});
        } catch(Exception exception) {
            Program.Log("Live game poll failed",exception);
            Program.GameLog("poll-error",new{exceptionType=exception.GetType().Name,stack=Program.DiagnosticStack(exception)});
        } finally { Interlocked.Exchange(ref polling,0); }
    }

    /// <summary>
    /// A fresh context (under 3 s), an allowed session and a compatible API process are needed
    /// first. With stats, loading is confirmed only when events are also present and gameplay has
    /// not started; without stats, LoadingReadiness decides from the window evidence. For example,
    /// stats present with events null gives false and the reason "gameplay-or-events-unavailable".
    /// The chosen reason is written into the evidence.
    /// </summary>
    private bool CanRecoverLoading(Dictionary<string,object> stats,Dictionary<string,object> events,Dictionary<string,object> evidence) {
        bool contextFresh=arenaSessionAllowed&&DateTime.UtcNow-contextWrittenUtc<TimeSpan.FromSeconds(3);
        bool loading=contextFresh&&loadingProcessCompatible&&(stats!=null ? events!=null && !LoadingReadiness.HasStarted(stats,events)
            : LoadingReadiness.CanRecoverBeforeApi(observedLoadingWindow,firstWindowSeenUtc,evidence));
        evidence["foregroundEligibility"]=loading ? stats is null ? "new-loading-window-api-404" : "api-confirms-loading" : !contextFresh ? "stale-context" : stats!=null ? "gameplay-or-events-unavailable" : "loading-not-confirmed";
        return loading;
    }

    /// <summary>
    /// Handed to the capture as a callback to re-confirm loading just before an image is kept; a
    /// window bound to another process or a non-Arena mode gives false.
    /// </summary>
    private bool StillLoadingForRecovery() {
        Dictionary<string,object> evidence=new Dictionary<string,object>();
        if(!captureBinding.Matches(FindLeagueWindow(),evidence)) return false;
        string stats=GetLocalJson("gamestats",evidence);
        if(stats is null) return CanRecoverLoading(null,null,evidence);
        Dictionary<string,object> values=(Dictionary<string,object>)json.DeserializeObject(stats);
        if(ArenaInference.RequiredString(values,"gameMode")!="CHERRY") return false;
        string eventsJson=GetLocalJson("eventdata");
        return CanRecoverLoading(values,eventsJson is null ? null : (Dictionary<string,object>)json.DeserializeObject(eventsJson),evidence);
    }

    /// <summary>
    /// Sends a request to the local live-client endpoint over HTTPS on port 2999 and returns the
    /// body, or null on any handled failure.
    /// </summary>
    private string GetLocalJson(string endpoint,Dictionary<string,object> evidence=null) {
        HttpWebRequest request=(HttpWebRequest)WebRequest.Create("https://127.0.0.1:2999/liveclientdata/"+endpoint);
        return ReadLocalJson(request,endpoint,evidence);
    }

    /// <summary>
    /// Uses 700 ms connect and read timeouts and no proxy, so a silent API costs a tick at most
    /// about a second. `stage` marks how far the read got for the failure log. Null is returned for
    /// a short body (Content-Length mismatch), invalid JSON, a WebException or an IOException;
    /// other exceptions reach the caller.
    /// </summary>
    internal static string ReadLocalJson(HttpWebRequest request,string endpoint,Dictionary<string,object> evidence=null) {
        request.Proxy=null; request.Timeout=700; request.ReadWriteTimeout=700;
        Stopwatch stopwatch=Stopwatch.StartNew(); string stage="response-headers"; int status=0;
        try { using(HttpWebResponse response=(HttpWebResponse)request.GetResponse()) using(Stream stream=response.GetResponseStream())
            using(MemoryStream buffer=new MemoryStream()) {
            status=(int)response.StatusCode;
            if(evidence!=null) evidence["liveApiStatus"]=status;
            stage="response-body";
            stream.CopyTo(buffer);
            // ContentLength is -1 when the server sends no length, and the completeness check is
            // then skipped.
            if(response.ContentLength>=0&&buffer.Length!=response.ContentLength) {
                RecordLocalReadFailure(endpoint,stage,"IncompleteResponse",status,stopwatch.ElapsedMilliseconds,evidence);
                return null;
            }
            buffer.Position=0;
            using(StreamReader reply=new StreamReader(buffer,Encoding.UTF8)) {
                string body=reply.ReadToEnd();
                if(ValidJson(body)) return body;
                RecordLocalReadFailure(endpoint,stage,"InvalidJson",status,stopwatch.ElapsedMilliseconds,evidence);
                return null;
            }
        } }
        catch(WebException exception) {
            // An error status such as 404 arrives as a WebException carrying a response, whose
            // status code is logged and which is disposed here.
            using(HttpWebResponse reply=exception.Response as HttpWebResponse) {
                if(reply!=null) status=(int)reply.StatusCode;
                RecordLocalReadFailure(endpoint,stage,exception.Status.ToString(),status,stopwatch.ElapsedMilliseconds,evidence);
            }
            return null;
        }
        catch(IOException exception) {
            RecordLocalReadFailure(endpoint,stage,exception.GetType().Name,status,stopwatch.ElapsedMilliseconds,evidence);
            return null;
        }
    }

    /// <summary>
    /// Treats a body as valid only when it parses to a non-null value; a parse error returns false
    /// instead of throwing.
    /// </summary>
    private static bool ValidJson(string body) {
        try { return new JavaScriptSerializer().DeserializeObject(body)!=null; } catch(ArgumentException) { return false; } catch(InvalidOperationException) { return false; }
    }

    /// <summary>
    /// Copies the failure into the caller's evidence when one is given and always writes a game-log
    /// entry.
    /// </summary>
    private static void RecordLocalReadFailure(string endpoint,string stage,string transport,int status,long elapsedMs,
        Dictionary<string,object> evidence) {
        if(evidence!=null) { evidence["liveApiTransport"]=transport; evidence["liveApiStatus"]=status; evidence["liveApiStage"]=stage;
            evidence["liveApiElapsedMs"]=elapsedMs; }
        Program.GameLog("live-api-unavailable",new { endpoint,transport,status,stage,elapsedMs });
    }

    /// <summary>
    /// Never blocks: a stale game or disallowed session gives null, and so does a request still
    /// running. A finished request is cleared and its result returned, and GetResult rethrows any
    /// exception from the task into this caller. Otherwise, if the retry schedule allows, a new
    /// attempt starts in the background (budget argument 300 for loading-screen uploads, 180
    /// otherwise) and null is returned. Callers therefore call again with the same retry object on
    /// later ticks to collect the answer.
    /// </summary>
    private string Post(string url,byte[] body,string contentType,Dictionary<string,string> headers,OverlayServiceRetry retry,string requestedGame) {
        if(requestedGame!=arenaGameId||!arenaSessionAllowed) return null;
        if(retry.Request!=null) { if(!retry.Request.IsCompleted) return null; var finished=retry.Request; retry.Request=null; return finished.GetAwaiter().GetResult(); }
        if(!retry.CanAttempt(DateTime.UtcNow)) return null;
        retry.Begin(DateTime.UtcNow,url.EndsWith("arena-loading-screen",StringComparison.Ordinal)?300:180);
        retry.Request=Task.Factory.StartNew(()=>SendServiceRequest(url,body,contentType,headers,retry,requestedGame));
        return null;
    }

    /// <summary>
    /// Runs on a task started by Post and re-checks the game before and after the network work, so
    /// a reply for a game that has since ended is dropped. Its outcomes are: invalid JSON defers
    /// the retry; 202 from the loading service marks it pending with Retry-After;
    /// analysis-invalid-result or any other 4xx except 429 rejects it for good; a 429 with
    /// operation-in-progress marks it pending; other 429, 5xx and connection failures defer it; a
    /// non-transient non-4xx status is rethrown.
    /// </summary>
    private string SendServiceRequest(string url,byte[] body,string contentType,Dictionary<string,string> headers,OverlayServiceRetry retry,string requestedGame) {
        if(requestedGame!=arenaGameId||!arenaSessionAllowed) return null;
        bool heartbeat=url.EndsWith("livegame-heartbeat",StringComparison.Ordinal);
        HttpWebRequest request=(HttpWebRequest)WebRequest.Create(url);
        request.Method="POST";
        request.Proxy=null;
        request.Timeout=retry.RequestTimeoutMilliseconds(DateTime.UtcNow,heartbeat);
        // The read-write timeout is the attempt timeout capped at 15 s.
        request.ReadWriteTimeout=Math.Min(15000,request.Timeout);
        request.ContentType=contentType;
        foreach(var header in headers) request.Headers[header.Key]=header.Value;
        request.ContentLength=body.Length;
        Program.GameLog("service-attempt",new { endpoint=url,attempt=retry.Attempts,deadlineUtc=retry.DeadlineUtc });
        string service=url.EndsWith("arena-loading-screen",StringComparison.Ordinal) ? "loading-service" :
            url.EndsWith("arena-player-cards",StringComparison.Ordinal) ? "player-card-service" : heartbeat ? "heartbeat-service" : "projection-service";
        if(!heartbeat) Program.GameLog(service,new { stage="request-started",attempt=retry.Attempts,deadlineUtc=retry.DeadlineUtc });
        string stage="request-body"; long responseBytes=0; Stopwatch elapsed=Stopwatch.StartNew();
        // Aborts the request once the attempt timeout passes, which also bounds the request-stream
        // write and the body read that Timeout alone does not cover.
        System.Threading.Timer abortTimer=new System.Threading.Timer(_=>request.Abort(),null,request.Timeout,Timeout.Infinite);
        try {
            using(Stream requestStream=request.GetRequestStream()) requestStream.Write(body,0,body.Length);
            stage="response-headers";
            using(HttpWebResponse reply=(HttpWebResponse)request.GetResponse())
            using(Stream stream=reply.GetResponseStream())
            using(MemoryStream buffer=new MemoryStream()) {
                stage="response-body";
                byte[] chunk=new byte[8192]; int count;
                // Reads in 8 KiB chunks while counting bytes, so a failed read can log how much of
                // the body arrived.
                while((count=stream.Read(chunk,0,chunk.Length))>0) { buffer.Write(chunk,0,count); responseBytes+=count; }
                if(requestedGame!=arenaGameId||!arenaSessionAllowed) return null;
                // Thrown inside the try, so it reaches the IOException handler below with stage
                // "response-body" and is deferred with a 5 s hint.
                if(reply.ContentLength>=0&&buffer.Length!=reply.ContentLength) throw new IOException("Incomplete service response");
                buffer.Position=0;
                string response;
                using(StreamReader streamReader=new StreamReader(buffer,Encoding.UTF8)) response=streamReader.ReadToEnd();
                if(!ValidJson(response)) {
                    Program.GameLog(service,new { stage="request-failed",statusCode=(int)reply.StatusCode,errorType="InvalidJson",requestStage=stage,
                        elapsedMs=elapsed.ElapsedMilliseconds,attempt=retry.Attempts });
                    retry.Defer(null,DateTime.UtcNow);
                    return null;
                }
                if(reply.StatusCode==HttpStatusCode.Accepted && service=="loading-service") {
                    retry.Pending(reply.Headers["Retry-After"],DateTime.UtcNow);
                    Program.GameLog(service,new { stage="analysis-pending",statusCode=202,retryAfter=reply.Headers["Retry-After"] });
                    return null;
                }
                if(!url.EndsWith("livegame-heartbeat",StringComparison.Ordinal))
                    Program.GameLog(service,new { stage="response",statusCode=(int)reply.StatusCode,attempt=retry.Attempts });
                return requestedGame==arenaGameId&&arenaSessionAllowed ? response : null;
            }
        }
        catch(WebException exception) {
            using(HttpWebResponse reply=exception.Response as HttpWebResponse) {
                if(requestedGame!=arenaGameId||!arenaSessionAllowed) return null;
                Program.GameLog(service,new { stage="request-failed",statusCode=reply==null ? 0 : (int)reply.StatusCode,errorType=exception.Status.ToString(),
                    requestStage=stage,elapsedMs=elapsed.ElapsedMilliseconds,attempt=retry.Attempts,responseBytes=responseBytes,
                    retryAfter=reply==null ? null : reply.Headers["Retry-After"],date=reply==null ? null : reply.Headers["Date"],
                    errorCode=reply==null ? null : reply.Headers["X-Arena-Error-Code"] });
                // A missing response (connection or timeout failure), 429 and any 5xx count as
                // transient; for example 404 is permanent and 503 is transient.
                bool transient=reply==null||reply.StatusCode==(HttpStatusCode)429||(int)reply.StatusCode>=500;
                if(reply!=null&&reply.Headers["X-Arena-Error-Code"]=="analysis-invalid-result") {
                    // The service marked the analysis result itself as invalid; the retry is
                    // rejected, and its next attempt time is pushed to DateTime.MaxValue.
                    retry.Rejected=true; retry.NextUtc=DateTime.MaxValue; return null;
                }
                if(!transient&&reply!=null&&(int)reply.StatusCode>=400&&(int)reply.StatusCode<500) {
                    // Heartbeat rejections are not reported as user-facing failures; the other
                    // services queue a "service-rejected" failure.
                    retry.Rejected=true; retry.NextUtc=DateTime.MaxValue; if(!heartbeat) Program.QueueFailure("service-rejected",false); return null;
                }
                if(!transient) throw;
                if(reply!=null&&reply.StatusCode==(HttpStatusCode)429&&reply.Headers["X-Arena-Error-Code"]=="operation-in-progress") {
                    retry.Pending(reply.Headers["Retry-After"],DateTime.UtcNow); return null;
                }
                // With no response, a failure during body reading suggests "5" as the retry delay;
                // otherwise the server's Retry-After header is passed on, possibly null.
                retry.Defer(reply==null ? stage=="response-body" ? "5" : null : reply.Headers["Retry-After"],DateTime.UtcNow);
                if(requestedGame!=arenaGameId||!arenaSessionAllowed) return null;
                Program.GameLog("service-unavailable",new {endpoint=url,
                    statusCode=reply==null ? 0 : (int)reply.StatusCode,retryAfter=reply==null ? null : reply.Headers["Retry-After"],
                    attempt=retry.Attempts,nextRetryUtc=retry.NextUtc==DateTime.MaxValue ? (DateTime?)null : retry.NextUtc,
                    candidateExhausted=retry.NextUtc==DateTime.MaxValue });
                return null;
            }
        }
        catch(IOException exception) {
            if(requestedGame!=arenaGameId||!arenaSessionAllowed) return null;
            Program.GameLog(service,new { stage="request-failed",statusCode=0,errorType=exception.GetType().Name,
                requestStage=stage,elapsedMs=elapsed.ElapsedMilliseconds,attempt=retry.Attempts,responseBytes=responseBytes });
            // An IOException that arrives while the body is being read gets the same 5 s hint as a
            // broken connection above.
            retry.Defer(stage=="response-body" ? "5" : null,DateTime.UtcNow);
            return null;
        }
        finally { abortTimer.Dispose(); }
    }

    /// <summary>
    /// Exactly 18 entries means the roster is complete; fewer means it is still loading, and more
    /// throws because it cannot be this mode's roster.
    /// </summary>
    internal static bool IsArenaRosterReady(object[] roster) {
        if(roster.Length>18) throw new InvalidDataException("Expected 18 Arena players, received "+roster.Length);
        return roster.Length==18;
    }

    /// <summary>
    /// Lower-case hex SHA-256 of the bytes, 64 characters, used in logs to tell images apart.
    /// </summary>
    internal static string ImageHash(byte[] image) {
        using(SHA256 sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(image)).Replace("-","").ToLowerInvariant();
    }

    /// <summary>
    /// Copies the game id and retry object under the lock and re-encodes the PNG as a JPEG no
    /// larger than 5120×1440, without upscaling. It uploads the JPEG with the roster champions as
    /// headers and, once a reply is back, checks for six teams of three unique names. The teams and
    /// visible players are stored only if the game has not changed meanwhile. A null from Post
    /// (pending, deferred or stale) returns quietly.
    /// </summary>
    private void AnalyzeLoadingScreen(byte[] png,object[] roster) {
        string requestedGame; OverlayServiceRetry currentRetry;
        lock(gate) { requestedGame=arenaGameId; currentRetry=loadingRetry; }
        string[] champions=roster.Select(value=>ArenaInference.CanonicalChampion((Dictionary<string,object>)value)).ToArray();
        byte[] upload; using(MemoryStream input=new MemoryStream(png)) using(Image loaded=Image.FromStream(input)) {
            // For example a 3840×2160 capture gives min(1, min(1.333, 0.667))=0.667 and uploads at
            // 2560×1440; a 1920×1080 capture keeps scale 1.
            double scale=Math.Min(1,Math.Min(5120.0/loaded.Width,1440.0/loaded.Height));
            using(Bitmap resized=new Bitmap((int)Math.Round(loaded.Width*scale),(int)Math.Round(loaded.Height*scale),PixelFormat.Format24bppRgb))
            using(Graphics graphics=Graphics.FromImage(resized)) {
                using(EncoderParameters encoding=new EncoderParameters(1))
                using(MemoryStream output=new MemoryStream()) {
                    graphics.InterpolationMode=InterpolationMode.HighQualityBicubic;
                    graphics.DrawImage(loaded,new Rectangle(0,0,resized.Width,resized.Height));
                    encoding.Param[0]=new EncoderParameter(System.Drawing.Imaging.Encoder.Quality,95L);
                    resized.Save(output,ImageCodecInfo.GetImageEncoders().Single(codec=>codec.FormatID==ImageFormat.Jpeg.Guid),encoding);
                    upload=output.ToArray();
                    Program.GameLog("image-upload",new { width=resized.Width,height=resized.Height,rawBytes=png.Length,jpegBytes=upload.Length,
                        format="jpeg",quality=95,rawSha256=ImageHash(png),uploadSha256=ImageHash(upload) });
                }
            }
        }
        // Maps each canonical champion key to its display name, keeping only groups whose players
        // all share one non-blank name of at most 100 characters; groups with differing names are
        // left out of the labels.
        var labels=roster.Cast<Dictionary<string,object>>().GroupBy(ArenaInference.CanonicalChampion)
            .Where(group=>group.Select(player=>ArenaInference.OptionalString(player,"championName")).Distinct().Count()==1
                && !string.IsNullOrWhiteSpace(ArenaInference.OptionalString(group.First(),"championName"))
                && ArenaInference.OptionalString(group.First(),"championName").Length<=100)
            .ToDictionary(group=>group.Key,group=>ArenaInference.OptionalString(group.First(),"championName"));
        string encodedLabels=string.Concat(json.Serialize(labels).Select(character=>character>127 ? "\\u"+((int)character).ToString("x4") : character.ToString()));
        string responseText=Post(Program.VelneRelService+"/api/desktop/arena-loading-screen",upload,"image/jpeg",
            new Dictionary<string,string>{{"X-Arena-Async","true"},{"X-Arena-Champions",json.Serialize(champions)},{"X-Arena-Champion-Labels",encodedLabels},{"X-Arena-Review",analysisCorrections>0 ? "true":"false"},{"X-Arena-Review-Token",analysisCorrections>0 ? analysisReviewToken : ""}},currentRetry,requestedGame);
        if(responseText==null) return;
        var response=(Dictionary<string,object>)json.DeserializeObject(responseText);
        if(response.ContainsKey("analysis_id")) Program.GameLog("loading-service",new { stage="analysis-result",analysisId=Convert.ToString(response["analysis_id"]) });
        var imageTeams=new Dictionary<string,string[]>(StringComparer.Ordinal);
        foreach(object team in (object[])response["teams"]) {
            var values=(Dictionary<string,object>)team;
            string name=ArenaInference.RequiredString(values,"team_name");
            string[] teamChampions=((object[])values["champions"]).Select(Convert.ToString).ToArray();
            // Each team must list exactly three champions and its name must not repeat; otherwise
            // the whole result is refused with an exception.
            if(teamChampions.Length!=3||imageTeams.ContainsKey(name)) throw new InvalidDataException("Loading-screen analysis returned an invalid team: "+name);
            imageTeams.Add(name,teamChampions);
        }
        if(imageTeams.Count!=6) throw new InvalidDataException("Loading-screen analysis did not return six teams");
        lock(gate) {
            // A reply that arrives after the game changed is discarded so it cannot label the new
            // roster.
            if(requestedGame!=arenaGameId) return;
            analyzedTeams=imageTeams;
            if(response.ContainsKey("review_token")) analysisReviewToken=Convert.ToString(response["review_token"]);
            visibleImagePlayers=response.ContainsKey("visible_players") ? (object[])response["visible_players"] : new object[0];
        }
        Program.GameLog("loading-screen-teams",imageTeams);
        Program.Log("Loading-screen analysis mapped: "+String.Join("; ",imageTeams.Select(team=>team.Key+"="+String.Join(",",team.Value))));
    }

    /// <summary>
    /// Runs only before the overlay is ready and after image analysis produced team names. Once
    /// inference has at least one confirmed or partial card and all 18 players, it fetches ratings
    /// for every player once and writes them into the shared player objects. It then publishes the
    /// confirmed and partial groups as namedTeams, so TAB views can show cards before the full
    /// projection. A change of membership clears the visible pair and bumps the stream generation
    /// so older renders are dropped.
    /// </summary>
    private void UpdatePartialTeams() {
        ArenaPlayer[] players; OverlaySnapshot current;
        lock(gate) {
            if(overlayReady || analyzedTeams==null) return;
            current=snapshot; players=inference.Players;
        }
        if(current==null || !(current.Cards.Any(card=>card.Confirmed) || current.PartialCards.Count!=0) || players.Length!=18) return;
        string requestedGame=arenaGameId;
        if(!partialRatingsReady) {
            // Post itself also checks the schedule; this early return avoids building the
            // 18-player payload while no attempt is allowed.
            if(!partialCardsRetry.CanAttempt(DateTime.UtcNow)) return;
            string responseText=Post(Program.VelneRelService+"/api/desktop/arena-player-cards",
                Encoding.UTF8.GetBytes(json.Serialize(new { region=region,players=players.Select(player=>new{riotId=player.LookupId,champion=player.Champion,anonymous=player.Anonymous}).ToArray() })),
                "application/json",new Dictionary<string,string>(),partialCardsRetry,requestedGame);
            if(responseText==null||requestedGame!=arenaGameId) return;
            var response=(Dictionary<string,object>)json.DeserializeObject(responseText);
            var details=((object[])response["players"]).Cast<Dictionary<string,object>>()
                .ToDictionary(detail=>ArenaInference.RequiredString(detail,"riot_id"),StringComparer.OrdinalIgnoreCase);
            // The reply must cover exactly the 18 lookup ids (compared ignoring case); anything
            // else throws and leaves partialRatingsReady false so the call is tried again.
            if(details.Count!=18||players.Any(player=>!details.ContainsKey(player.LookupId))) throw new InvalidDataException("Player card service returned a different roster");
            lock(gate) {
                if(requestedGame!=arenaGameId) return;
                // Anonymous players keep their placeholder values and get no rating fields.
                foreach(ArenaPlayer player in players) if(!player.Anonymous) {
                    Dictionary<string,object> detail=details[player.LookupId];
                    player.Rating=Convert.ToInt32(detail["rating"]);
                    player.GlobalRating=OptionalInt(detail,"global_rating"); player.PlayerRank=OptionalInt(detail,"player_rank");
                    player.Division=ArenaInference.RequiredString(detail,"division");
                    player.ChampionRank=OptionalInt(detail,"champion_rank"); player.Wins=OptionalInt(detail,"wins");
                    player.Games=OptionalInt(detail,"games"); player.TophalfPercent=OptionalInt(detail,"tophalf_percent");
                    player.Badges=((object[])detail["badges"]).Select(Convert.ToString).ToArray();
                }
                partialRatingsReady=true;
            }
        }
        // Substring(5) strips the "TEAM " prefix, so "TEAM PORO" becomes key "PORO"; a name that
        // appears on both a confirmed and a partial card makes ToDictionary throw.
        var groups=current.Cards.Where(card=>card.Confirmed).Concat(current.PartialCards)
            .ToDictionary(card=>card.Title.Substring(5),card=>card.Players);
        // Sorted by team so the same grouping always yields the same text, for example
        // "KRUG:0:A,4:B,9:C|PORO:1:D,5:E,7:F".
        string membership=String.Join("|",groups.OrderBy(item=>item.Key).Select(item=>item.Key+":"+String.Join(",",item.Value.Select(player=>player.Index+":"+player.Champion))));
        lock(gate) {
            if(requestedGame!=arenaGameId || overlayReady) return;
            namedTeams=groups;
            if(partialMembership!=membership) {
                partialMembership=membership;
                visibleTeams=null; streamRoundPlayers=new object[0]; Interlocked.Increment(ref streamTabGeneration);
            }
        }
    }

    /// <summary>
    /// Called under the lock from PollArena, and only when no loading image exists, capturing for
    /// the window has finished, and game time is past 1 s. A roster change or game time dropping by
    /// more than 10 s counts as a restart; for example last 300 and now 285 restarts it, but 295
    /// does not. When the groups behind an unnamed projection change, that projection and its
    /// derived state are withdrawn so a new one can be requested.
    /// </summary>
    private void UpdateFallbackInference(object[] roster,object[] events,double gameTime) {
        if(latestLoadingPng!=null || completedCaptureWindow==IntPtr.Zero || gameTime<=1) return;
        showLoadingNotOpened=!Program.LoadingScreenAlreadyPassed && loadingVisibility.UnavailableWithoutForeground;
        bool restarted=!fallbackInference.MatchesRoster(roster) || (lastGameTime>=0 && gameTime+10<lastGameTime);
        if(restarted) fallbackInference.Reset(roster);
        fallbackInference.Observe(roster,events,gameTime);
        fallbackSnapshot=fallbackInference.Snapshot();
        string membership=LiveTeamInference.Membership(fallbackSnapshot);
        if(fallbackProjectionMembership!=null && (restarted||membership!=fallbackProjectionMembership)) {
            overlayReady=projectionStarted=false;
            fallbackProjectionMembership=null;
            projectionRetry=new OverlayServiceRetry(); projectedChanges=null; finishScenarios=null; projectionTeams=null;
            eliminations=new ArenaEliminations(); possiblePlacements=Enumerable.Repeat(true,6).ToArray();
            streamPlayer=null; livegameToken=null;
            Program.GameLog("projection-service",new{stage="live-groups-withdrawn"});
        }
        // Once fallback inference has given up without usable groups, the waiting deadline is
        // cleared so the panel stops promising projections.
        if(fallbackInference.DeadlineReached && LiveTeamInference.ProjectionGroups(fallbackSnapshot)==null)
            projectionWaitingUntilUtc=DateTime.MinValue;
    }

    /// <summary>
    /// Starts at most one projection at a time. It uses names from image analysis when they exist;
    /// otherwise it uses the live groups, but only after capturing has finished without an image.
    /// projectionStarted is set before the request, and RequestProjection clears it whenever the
    /// attempt has to be repeated.
    /// </summary>
    private void TryResolveTeamsAndProject() {
        Dictionary<string,string[]> imageTeams; OverlaySnapshot source; bool fallback=false;
        lock(gate) {
            if(projectionStarted || !projectionRetry.CanAttempt(DateTime.UtcNow)) return;
            source=snapshot; imageTeams=analyzedTeams;
            if(imageTeams==null) {
                if(latestLoadingPng!=null || completedCaptureWindow==IntPtr.Zero) return;
                fallback=true; source=fallbackSnapshot;
            }
        }
        if(source==null) return;
        // Null from either resolver means the teams are not settled yet, and the next poll tries
        // again.
        Dictionary<string,List<ArenaPlayer>> named=fallback ? LiveTeamInference.ProjectionGroups(source) : ResolveNamedTeams(source,imageTeams);
        if(named==null) return;
        lock(gate) {
            projectionStarted=true;
            namedTeams=fallback ? null : named;
            inference.TeamsResolved=!fallback;
            if(fallback) fallbackProjectionMembership=LiveTeamInference.Membership(source);
        }
        RequestProjection(named,fallback);
    }

    /// <summary>
    /// Needs exactly six confirmed cards. Each image team must match exactly one card whose title
    /// is "TEAM " plus its name and whose champions give the same signature; zero or several
    /// matches log the candidates and return null. A result that does not cover 18 distinct player
    /// indexes throws.
    /// </summary>
    internal static Dictionary<string,List<ArenaPlayer>> ResolveNamedTeams(OverlaySnapshot current,Dictionary<string,string[]> imageTeams) {
        List<OverlayCard> namedCards=current.Cards.Where(card=>card.Confirmed).ToList();
        if(namedCards.Count!=6) return null;
        var result=new Dictionary<string,List<ArenaPlayer>>(StringComparer.Ordinal);
        foreach(KeyValuePair<string,string[]> imageTeam in imageTeams) {
            string expected=ChampionSignature(imageTeam.Value);
            List<OverlayCard> matches=namedCards.Where(card=>card.Title=="TEAM "+imageTeam.Key
                && ChampionSignature(card.Players.Select(player=>player.Champion))==expected).ToList();
            if(matches.Count!=1) { Program.GameLog("team-join-pending",new{team=imageTeam.Key,champions=imageTeam.Value,candidateCount=matches.Count,cards=namedCards.Select(card=>card.Players.Select(player=>new{riotId=player.RiotId,champion=player.Champion}).ToArray()).ToArray()}); return null; }
            result.Add(imageTeam.Key,matches[0].Players);
        }
        if(result.Values.SelectMany(players=>players).Select(player=>player.Index).Distinct().Count()!=18)
            throw new InvalidDataException("Named team mapping did not cover 18 unique players");
        return result;
    }

    /// <summary>
    /// A "roster-conflict" publication yields no token, which keeps the projection local and turns
    /// off heartbeats; otherwise the token is required.
    /// </summary>
    internal static string ProjectionReportToken(Dictionary<string,object> response) {
        return ArenaInference.OptionalString(response,"livegame_publication")=="roster-conflict"
            ? null : ArenaInference.RequiredString(response,"livegame_token");
    }

    /// <summary>
    /// Accepts the list only when it holds 720 entries, one for each ordering of six teams. Each
    /// entry's places must be six ints forming a permutation of 1..6 not seen before, and its
    /// change an int. Anything else returns null, as does a value decoded as another numeric type.
    /// </summary>
    internal static object[] ReadFinishScenarios(Dictionary<string,object> response) {
        object value;
        object[] scenarios=response.TryGetValue("finish_scenarios",out value) ? value as object[] : null;
        if(scenarios==null||scenarios.Length!=720) return null;
        var seen=new HashSet<string>();
        foreach(object scenario in scenarios) {
            var values=scenario as Dictionary<string,object>;
            if(values==null||!values.ContainsKey("places")||!values.ContainsKey("change")) return null;
            object[] places=values["places"] as object[];
            if(places==null||places.Length!=6||places.Any(place=>!(place is int))) return null;
            var signature=places.Cast<int>().ToArray();
            if(!signature.OrderBy(place=>place).SequenceEqual(Enumerable.Range(1,6))||!seen.Add(string.Join(",",signature))||!(values["change"] is int)) return null;
        }
        return scenarios;
    }

    /// <summary>
    /// An exact source-id match (ignoring case) wins, but only when it is unique; two exact matches
    /// give null without trying names. Otherwise a unique match on game name or summoner name is
    /// returned, and ambiguity gives null.
    /// </summary>
    internal static ArenaPlayer MatchLocalPlayer(ArenaPlayer[] players,string name) {
        if(String.IsNullOrWhiteSpace(name)) return null;
        ArenaPlayer[] exact=players.Where(player=>String.Equals(player.SourceRiotId,name,StringComparison.OrdinalIgnoreCase)).ToArray();
        if(exact.Length>0) return exact.Length==1 ? exact[0] : null;
        ArenaPlayer[] matches=players.Where(player=>String.Equals(player.GameName,name,StringComparison.OrdinalIgnoreCase)
            || String.Equals(player.SummonerName,name,StringComparison.OrdinalIgnoreCase)).ToArray();
        return matches.Length==1 ? matches[0] : null;
    }

    /// <summary>
    /// Tries the active player name first and falls back to the active player record, building
    /// "name#tag" when that record has no combined id. After a failed lookup it waits 5 s before
    /// asking again within the same game, and the wait resets when the game id changes. A game
    /// change during the lookup returns null.
    /// </summary>
    private ArenaPlayer ReadLocalPlayer(ArenaPlayer[] players) {
        if(localIdentityGame!=arenaGameId) { localIdentityGame=arenaGameId; nextLocalIdentityUtc=DateTime.MinValue; }
        if(DateTime.UtcNow<nextLocalIdentityUtc) return null;
        string requestGame=arenaGameId;
        string activePlayerNameJson=GetLocalJson("activeplayername");
        string activePlayerName=activePlayerNameJson==null ? null : json.DeserializeObject(activePlayerNameJson) as string;
        ArenaPlayer localPlayer=MatchLocalPlayer(players,activePlayerName);
        // True whenever the first lookup failed, which is exactly when the active player record is
        // consulted.
        bool usedActivePlayer=localPlayer==null;
        if(localPlayer==null) {
            string activePlayerJson=GetLocalJson("activeplayer");
            var activePlayer=activePlayerJson==null ? null : json.DeserializeObject(activePlayerJson) as Dictionary<string,object>;
            if(activePlayer!=null) {
                string riotId=ArenaInference.OptionalString(activePlayer,"riotId");
                string game=ArenaInference.OptionalString(activePlayer,"riotIdGameName");
                string tag=ArenaInference.OptionalString(activePlayer,"riotIdTagLine");
                if(String.IsNullOrWhiteSpace(riotId)&&!String.IsNullOrWhiteSpace(game)&&!String.IsNullOrWhiteSpace(tag))
                    riotId=game+"#"+tag;
                localPlayer=MatchLocalPlayer(players,!String.IsNullOrWhiteSpace(riotId) ? riotId :
                    ArenaInference.OptionalString(activePlayer,"summonerName"));
            }
        }
        if(requestGame!=arenaGameId||!arenaSessionAllowed) return null;
        nextLocalIdentityUtc=localPlayer==null ? DateTime.UtcNow.AddSeconds(5) : DateTime.MinValue;
        Program.GameLog("local-player-identity",new{result=localPlayer==null ? "waiting-for-unique-identity" : "resolved",
            itemAvailable=!String.IsNullOrWhiteSpace(activePlayerName),usedActivePlayer,playerIndex=localPlayer==null?-1:localPlayer.Index,retrySeconds=localPlayer==null?5:0});
        return localPlayer;
    }

    /// <summary>
    /// Resolves the local player, posts the teams and, once a reply is back, validates the
    /// scenarios and copies ratings onto the player objects. It then recomputes the projection and
    /// marks the overlay ready. Because Post returns null while the request runs, projectionStarted
    /// is cleared on that path, and the next poll rebuilds the payload and calls Post again, which
    /// collects the finished answer.
    /// </summary>
    private void RequestProjection(Dictionary<string,List<ArenaPlayer>> teams,bool unnamed=false) {
        string requestedGame; OverlayServiceRetry currentRetry;
        lock(gate) { requestedGame=arenaGameId; currentRetry=projectionRetry; }
        ArenaPlayer localPlayer=ReadLocalPlayer(teams.Values.SelectMany(players=>players).ToArray());
        if(requestedGame!=arenaGameId||!arenaSessionAllowed) return;
        if(localPlayer==null) { lock(gate) projectionStarted=false; return; }
        // game_started is the current Unix time in seconds minus game time; for example at
        // 1,000,500 s with 300 s of game time it sends 1,000,200.
        var payload=new Dictionary<string,object>{{"region",region},{"game_id",requestedGame},{"game_started",(DateTime.UtcNow-new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalSeconds-lastGameTime},{"game_time",lastGameTime},{"local_riot_id",localPlayer.LookupId},
            {"include_scenarios",true},
            {"teams",teams.Select(team=>new Dictionary<string,object>{{"team_name",team.Key},{"players",
                team.Value.Select(player=>new Dictionary<string,object>{{"riot_id",player.LookupId},{"champion",player.Champion},{"anonymous",player.Anonymous}}).ToArray()}}).ToArray()}};
        // Marks groups from live inference so that the service can treat them differently from
        // image-named teams.
        if(unnamed) payload["team_source"]="live-inference";
        string responseText=Post(Program.VelneRelService+"/api/desktop/arena-rating-projection",
            Encoding.UTF8.GetBytes(json.Serialize(payload)),"application/json",new Dictionary<string,string>{{"X-Arena-Local-Projection","true"}},currentRetry,requestedGame);
        if(requestedGame!=arenaGameId||!arenaSessionAllowed) return;
        if(responseText==null) { lock(gate) projectionStarted=false; return; }
        var response=(Dictionary<string,object>)json.DeserializeObject(responseText);
        object[] scenarios=ReadFinishScenarios(response);
        if(scenarios==null) {
            object [] invalid=response.TryGetValue("finish_scenarios",out object value) ? value as object[] : null;
            Program.GameLog("projection-service",new{stage="invalid-scenarios",count=invalid==null?-1:invalid.Length,attempt=currentRetry.Attempts});
            // Invalid scenarios count as a failed attempt: the retry is deferred and
            // projectionStarted is cleared so TryResolveTeamsAndProject asks again later.
            currentRetry.Defer(null,DateTime.UtcNow); lock(gate) projectionStarted=false; return;
        }
        // Unnamed projections never get a heartbeat token.
        livegameToken=unnamed ? null : ProjectionReportToken(response);
        if(!unnamed && livegameToken==null)
            Program.GameLog("projection-service",new{stage="local-only-roster-conflict"});
        // Schedules the first heartbeat for the next poll.
        nextLivegameHeartbeatUtc=DateTime.UtcNow;
        finishScenarios=scenarios;
        projectionTeamNames=teams.Keys.ToArray();
        projectionTeams=teams.Values.Select(players=>players.Select(player=>player.Index).ToArray()).ToArray();
        // Index of the team that contains the local player, or -1 if none does.
        projectionLocalTeam=Array.FindIndex(projectionTeams,players=>players.Contains(localPlayer.Index));
        projectionRiotId=localPlayer.SourceRiotId;
        // Maps lookup ids to the same ArenaPlayer objects the cards render from, so the ratings
        // copied below show up on later TAB renders; a duplicate id throws here, and an id in the
        // reply that is not on the teams throws when looked up.
        var byRiotId=teams.Values.SelectMany(players=>players).ToDictionary(player=>player.LookupId,StringComparer.OrdinalIgnoreCase);
        foreach(object team in (object[])response["teams"]) foreach(object player in (object[])((Dictionary<string,object>)team)["players"]) {
            var values=(Dictionary<string,object>)player; ArenaPlayer target=byRiotId[ArenaInference.RequiredString(values,"riot_id")];
            target.Anonymous=values.ContainsKey("anonymous")&&Convert.ToBoolean(values["anonymous"]);
            if(!target.Anonymous) { target.StreamPlayerHash=Convert.ToString(values["player_id"],CultureInfo.InvariantCulture);
                target.Rating=Convert.ToInt32(values["rating"]); target.GlobalRating=OptionalInt(values,"global_rating"); target.PlayerRank=OptionalInt(values,"player_rank");
                target.Division=ArenaInference.RequiredString(values,"division"); target.ChampionRank=OptionalInt(values,"champion_rank");
                target.Wins=OptionalInt(values,"wins"); target.Games=OptionalInt(values,"games"); target.TophalfPercent=OptionalInt(values,"tophalf_percent");
                target.Badges=values.ContainsKey("badges") ? ((object[])values["badges"]).Select(Convert.ToString).ToArray() : new string[0]; }
        }
        streamPlayer=localPlayer;
        // An anonymous local player clears the stream profile.
        if(streamPlayer.Anonymous) StreamOverlayServer.ClearProfile();
        streamGameId=requestedGame;
        RefreshProjection();
        // Failure reporting counts as resolved for named projections, or for unnamed ones when the
        // loading screen was already passed or unavailable.
        lock(gate) { overlayReady=true; Program.FailureResolved=!unnamed || Program.LoadingScreenAlreadyPassed || Program.LoadingScreenUnavailable; }
    }

    /// <summary>
    /// Keeps only the scenarios that the elimination evidence allows and groups their rating
    /// changes by the local team's place. A place is possible when it has any change, and its
    /// projected change is the average rounded half to even. For example changes 10 and 15 average
    /// 12.5 and show 12, a single -3 shows -3, and an empty place shows 0 and is drawn as a dash.
    /// The result is written through a temporary file, and the new image is swapped in on the UI
    /// thread.
    /// </summary>
    private void RefreshProjection() {
        List<int>[] possibleChanges=Enumerable.Range(0,6).Select(index=>new List<int>()).ToArray();
        foreach(object scenario in finishScenarios) {
            var values=(Dictionary<string,object>)scenario;
            var places=((object[])values["places"]).Select(Convert.ToInt32).ToArray();
            if(eliminations.Allows(places)) possibleChanges[places[projectionLocalTeam]-1].Add(Convert.ToInt32(values["change"]));
        }
        // If no scenario fits the elimination evidence, the method throws instead of showing an
        // empty projection.
        if(possibleChanges.All(values=>values.Count==0)) throw new InvalidDataException("Elimination evidence excluded every finishing scenario");
        possiblePlacements=possibleChanges.Select(values=>values.Count>0).ToArray();
        projectedChanges=possibleChanges.Select(values=>values.Count==0 ? 0
            : (int)Math.Round(values.Average(),MidpointRounding.ToEven)).ToArray();
        string path=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"VelneRel Desktop","rating-projection.json");
        File.WriteAllText(path+".tmp",json.Serialize(new{gameId=arenaGameId,region=region,localRiotId=projectionRiotId,
            projectedChanges=projectedChanges,possiblePlacements=possiblePlacements,gameTime=Program.GameTime,
            updatedAtUtc=DateTime.UtcNow.ToString("o")}));
        // File.Replace swaps an existing file in one step; the first write has no target yet, so
        // the temporary file is moved into place.
        if(File.Exists(path)) File.Replace(path+".tmp",path,null); else File.Move(path+".tmp",path);
        Image projectionImage=RenderProjection(projectedChanges);
        // The image is drawn on the calling thread and only the swap is marshalled to the UI
        // thread, where the old image is disposed after it is replaced.
        BeginInvoke(new MethodInvoker(delegate(){ Image old=projectionBox.Image; projectionBox.Image=projectionImage; old.Dispose(); }));
        Program.GameLog("placement-projection",new{eliminationBatches=eliminations.Batches.Select(batch=>batch.Select(team=>projectionTeamNames[team]).ToArray()).ToArray(),
            projectedLocalTeam=projectionTeamNames[projectionLocalTeam],possiblePlacements=possiblePlacements,projectedChanges=projectedChanges,
            possibleChangeCounts=possibleChanges.Select(values=>values.Count).ToArray()});
    }

    /// <summary>
    /// Missing keys and JSON nulls both give null instead of throwing.
    /// </summary>
    private static int? OptionalInt(Dictionary<string,object> value,string key) { return value.ContainsKey(key)&&value[key]!=null ? (int?)Convert.ToInt32(value[key]) : null; }

    /// <summary>
    /// Lower-cases, keeps only letters and digits, sorts and joins with "|", so order, spaces and
    /// punctuation do not matter; for example "Mo'X" and "Ab C" give "abc|mox".
    /// </summary>
    internal static string ChampionSignature(IEnumerable<string> champions) {
        return String.Join("|",champions.Select(champion=>new string(champion.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray())).OrderBy(champion=>champion));
    }

    /// <summary>
    /// Runs every 250 ms on the thread pool. It tracks which game window exists, refreshes the
    /// context and runs one capture session per window until an image is kept, gameplay starts, the
    /// mode is not Arena, or the deadline or error budget is spent. Each attempt fills a `details`
    /// evidence dictionary that the finally block logs; setting it to null skips that log. A
    /// failure reason chosen on the way is queued only in the finally block.
    /// </summary>
    private void CaptureLoadingScreen(object ignored) {
        if(Interlocked.Exchange(ref capturePolling,1)!=0) return;
        Dictionary<string,object> details=null; Stopwatch step=null; string requestedFailure=null;
        try {
            if(demoMode) return;
            IntPtr window=FindLeagueWindow();
            uint processId=0;
            if(window!=IntPtr.Zero) GetWindowThreadProcessId(window,out processId);
            // A new handle or a new owning process resets the per-window state and the times used
            // by the loading-window check.
            if(window!=observedWindow||processId!=observedProcessId) {
                observedWindow=window; observedProcessId=processId; captureWindow=IntPtr.Zero; completedCaptureWindow=IntPtr.Zero;
                firstWindowSeenUtc=DateTime.UtcNow; gameProcessStartedUtc=window==IntPtr.Zero ? null : WindowProcessStart(window);
                observedLoadingWindow=false;
            }
            // Flags a loading window when the game process started no earlier than 2 s before the
            // helper, is under 10 s old, the window was first seen under 2 s ago, and the window
            // is hidden or under 640 px wide.
            if(window!=IntPtr.Zero&&gameProcessStartedUtc.HasValue&&gameProcessStartedUtc.Value>=Program.HelperStartedUtc.AddSeconds(-2)
                &&DateTime.UtcNow-gameProcessStartedUtc.Value<TimeSpan.FromSeconds(10)&&DateTime.UtcNow-firstWindowSeenUtc<TimeSpan.FromSeconds(2)
                &&GetClientRect(window,out RECT frame)&&(!IsWindowVisible(window)||frame.Right-frame.Left<640)) observedLoadingWindow=true;
            // The context is re-read on every tick, four times a second, which is also where a new
            // game is detected and state reset.
            RefreshArenaContext();
            if(!arenaSessionAllowed) { if(loadingCapture!=null){loadingCapture.Dispose();loadingCapture=null;} captureWindow=IntPtr.Zero; return; }
            if(window==IntPtr.Zero) {
                Program.GameLog("capture-state",new{state="window-unavailable"});
                captureWindow=IntPtr.Zero; completedCaptureWindow=IntPtr.Zero; if(loadingCapture!=null){loadingCapture.Dispose();loadingCapture=null;} return;
            }
            // A new capture window gets a fresh LoadingCapture. If analysis already exists the
            // window counts as done, and an image cached for this region and game is restored,
            // counting as one capture. Capturing gets a three-minute deadline from this point.
            if(window!=captureWindow) {
                if(loadingCapture!=null) loadingCapture.Dispose();
                loadingCapture=new LoadingCapture();
                captureWindow=window; completedCaptureWindow=analyzedTeams!=null ? window : IntPtr.Zero; captureCount=0; consecutiveCaptureFailures=0;
                captureDisabled=false; latestLoadingPng=latestLoadingPng??LoadingImageCache.Read(region,arenaGameId);
                if(latestLoadingPng!=null) {
                    if(savedLoadingImageUtc==DateTime.MinValue) savedLoadingImageUtc=DateTime.UtcNow;
                    showLoadingNotOpened=false;
                    captureCount=1;
                    Program.GameLog("capture-state",new{state="restored-loading-image"});
                }
                loadingWaits=0; loadingAttempts=0; nextCaptureUtc=DateTime.MinValue; captureDeadlineUtc=DateTime.UtcNow.AddMinutes(3);
                Program.GameLog("capture-state",new{state="window-detected",captureDeadlineUtc=captureDeadlineUtc});
                captureDirectory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"VelneRel Desktop","loading-screen-captures",DateTime.Now.ToString("yyyyMMddTHHmmss"));
                Program.Log("Detected League game window; loading-screen capture started in "+captureDirectory);
            }
            // Reported once per game when an image has been waiting two minutes or more without
            // team names.
            if(latestLoadingPng != null && analyzedTeams == null && !slowLoadingReported && DateTime.UtcNow-savedLoadingImageUtc>=TimeSpan.FromMinutes(2)) {
                slowLoadingReported=true;
                Program.GameLog("loading-service",new{stage="image-processing-delayed",ageSeconds=(DateTime.UtcNow-savedLoadingImageUtc).TotalSeconds,
                    step=loadingAnalysisRoster==null ? "roster" : "analysis",attempt=loadingRetry.Attempts,
                    requestActive=loadingRetry.Request!=null,deadlineUtc=loadingRetry.DeadlineUtc});
                Program.QueueFailure("unresolved",false);
            }
            if(completedCaptureWindow==window) {
                // The only work left after capturing is retrying the analysis, and only once the
                // roster has been captured.
                if(loadingAnalysisRoster!=null&&analyzedTeams==null&&loadingRetry.CanAttempt(DateTime.UtcNow)) AnalyzeLoadingScreen(latestLoadingPng,loadingAnalysisRoster);
                return;
            }
            // With no image after three minutes or after 60 failures in a row, capturing ends and
            // "capture-timeout" is queued from the finally block.
            if(latestLoadingPng == null && (DateTime.UtcNow >= captureDeadlineUtc || consecutiveCaptureFailures >= 60)) {
                loadingCapture.Dispose();
                completedCaptureWindow=window;
                Program.GameLog("capture-deadline",new{configuredSeconds=180,deadlineUtc=captureDeadlineUtc,imageAvailable=latestLoadingPng!=null,
                    successfulAttempts=captureCount,consecutiveCaptureFailures=consecutiveCaptureFailures,loadingWaits=loadingWaits,
                    reason=DateTime.UtcNow >= captureDeadlineUtc ? "time-budget" : "capture-error-budget"});
                Program.GameLog("capture-state",new{state="deadline",captures=captureCount});
                Program.LoadingScreenUnavailable=loadingVisibility.UnavailableWithoutForeground;
                requestedFailure="capture-timeout";
                return;
            }
            if(DateTime.UtcNow<nextCaptureUtc) return;
            // Later capture steps may push nextCaptureUtc further out, to 1 or 2 s.
            nextCaptureUtc=DateTime.UtcNow.AddMilliseconds(250);
            step=Stopwatch.StartNew();
            bool gotClientRect=GetClientRect(window,out RECT frameRect);
            details=new Dictionary<string,object> { { "startedUtc",DateTime.UtcNow.ToString("O") }, { "stage","check-gameplay" },
                { "outcome","error" }, { "visible",IsWindowVisible(window) }, { "minimized",IsIconic(window) },
                { "foreground",GetForegroundWindow()==window }, { "clientRectAvailable",gotClientRect },
                { "clientWidth",frameRect.Right-frameRect.Left }, { "clientHeight",frameRect.Bottom-frameRect.Top } };
            loadingAttempts++; details["attempt"]=loadingAttempts; Program.GameLog("capture-state",new{ state="attempt-started",captures=captureCount });
            // When the live API is served by another process than this window's, the attempt waits
            // a second and tries again.
            loadingProcessCompatible=captureBinding.Matches(window,details);
            if(!loadingProcessCompatible) {
                details["stage"]="api-process-mismatch"; details["outcome"]="not-ready"; nextCaptureUtc=DateTime.UtcNow.AddSeconds(1); return;
            }
            if(latestLoadingPng==null&&LoadingReadiness.CanPrepareWindow(Program.ActualWindowsVersion,gameProcessStartedUtc,contextWrittenUtc,DateTime.UtcNow)) {
                var preparation=new Dictionary<string,object>();
                loadingCapture.PrepareWindow(window,preparation); details["windowPreparation"]=preparation;
            }
            // The loading decision is first made as if the API were down, and is redone with stats
            // and events when they arrive.
            string stats=GetLocalJson("gamestats",details);
            details["gameplayCheckMs"]=step.ElapsedMilliseconds;
            details["liveApiAvailable"]=stats!=null;
            details["loadingPhase"]="api-unavailable";
            bool loading=CanRecoverLoading(null,null,details);
            if(stats!=null) {
                var values=(Dictionary<string,object>)json.DeserializeObject(stats);
                // A non-Arena mode ends capturing for this window at once.
                if(ArenaInference.RequiredString(values,"gameMode")!="CHERRY") { completedCaptureWindow=window; loadingCapture.Dispose(); details["outcome"]="non-arena"; return; }
                string eventsJson=GetLocalJson("eventdata");
                var events=eventsJson==null ? null : (Dictionary<string,object>)json.DeserializeObject(eventsJson);
                bool gameplayHasStarted=LoadingReadiness.HasStarted(values,events);
                details["gameStarted"]=gameplayHasStarted; details["liveGameTime"]=values.ContainsKey("gameTime")?values["gameTime"]:null;
                // The roster is fetched only after an image exists, since it is needed only to
                // start the analysis.
                string rosterJson=latestLoadingPng==null ? null : GetLocalJson("playerlist");
                object[] probeRoster=rosterJson==null ? null : (object[])json.DeserializeObject(rosterJson);
                details["loadingRosterCount"]=probeRoster==null ? -1 : probeRoster.Length;
                details["loadingPhase"]=gameplayHasStarted ? "gameplay" : probeRoster!=null&&probeRoster.Length==0 ? "loading-empty-roster" : "loading-before-game-start";
                loading=CanRecoverLoading(values,events,details);
                // An image plus a complete 18-player roster ends capturing and starts the analysis
                // immediately; the attempt is logged before that call.
                if(latestLoadingPng!=null&&probeRoster!=null&&IsArenaRosterReady(probeRoster)) {
                    completedCaptureWindow=window; loadingCapture.Dispose();
                    loadingAnalysisRoster=probeRoster;
                    details["outcome"]="ready-for-analysis"; details["stage"]="check-roster";
                    details["elapsedMs"]=step.ElapsedMilliseconds; details["frames"]=captureCount; Program.GameLog("capture-attempt",details); details=null;
                    AnalyzeLoadingScreen(latestLoadingPng,loadingAnalysisRoster);
                    return;
                }
                // Gameplay started before any image was taken. If the desktop app itself started
                // after gameplay, this is not a missed capture and no failure is queued.
                if(gameplayHasStarted&&latestLoadingPng==null) {
                    completedCaptureWindow=window; loadingCapture.Dispose();
                    bool desktopLate=values.ContainsKey("gameTime")&&LoadingReadiness.DesktopStartedAfterGameplay(
                        Program.DesktopStartedUtc,DateTime.UtcNow,Convert.ToDouble(values["gameTime"]));
                    Program.LoadingScreenAlreadyPassed=desktopLate;
                    showLoadingNotOpened=!desktopLate && loadingVisibility.UnavailableWithoutForeground;
                    Program.LoadingScreenUnavailable=showLoadingNotOpened;
                    details["outcome"]="gameplay"; Program.GameLog("capture-state",new{state="gameplay-before-capture",captures=captureCount,
                        reason=desktopLate ? "desktop-started-after-gameplay" : loadingAttempts==1 ? "first-attempt-after-game-start" : "loading-ended-without-usable-image",
                        attempts=loadingAttempts,loadingEverForegrounded=loadingVisibility.UnavailableWithoutForeground});
                    requestedFailure=desktopLate ? null : "capture-missed";
                    return;
                }
            } if(latestLoadingPng != null) {
                // An image exists but the roster is not ready; the roster is checked again in a
                // second.
                details["outcome"]="waiting-for-roster"; nextCaptureUtc=DateTime.UtcNow.AddSeconds(1); return;
            }
            // Capture is disabled after unsupported-platform errors; the loop keeps polling every
            // 2 s without logging attempts.
            if(captureDisabled) { nextCaptureUtc=DateTime.UtcNow.AddSeconds(2); details=null; return; }
            if(!loading) { details["outcome"]="not-ready"; details["stage"]="loading-not-confirmed"; return; }
            details["confirmedLoading"]=true;
            Stopwatch captureStep=Stopwatch.StartNew();
            details["stage"]="capture-initialization";
            details["windowsVersion"]=Program.ActualWindowsVersion; details["clrVersion"]=Environment.Version.ToString();
            details["firstWindowSeenUtc"]=firstWindowSeenUtc.ToString("O"); details["contextAgeMs"]=(DateTime.UtcNow-contextWrittenUtc).TotalMilliseconds;
            details["phase"]=capturePhase;
            string capturedGame=arenaGameId;
            // The capture gets the loading-recovery check and a focus-claim callback bound to this
            // region and game.
            byte[] bytes=loadingCapture.CapturePng(window,details,loading,StillLoadingForRecovery,()=>LoadingFocusClaim.TryUse(region,capturedGame));
            if(bytes == null) {
                details["outcome"] = "not-ready";
                // Only acquisition errors on which no pixels were sampled count toward the
                // 60-failure limit; a frame that was sampled resets the count.
                consecutiveCaptureFailures=details.ContainsKey("acquisitionError") && !details.ContainsKey("sampleCount") ? consecutiveCaptureFailures+1 : 0;
                loadingWaits++;
                details["loadingWaits"]=loadingWaits;
                details["retryDelayMs"]=250;
                return;
            }
            // After a capture the context is read again, and the image is kept only if the same
            // game is still allowed, the context is under 3 s old, the process binding still
            // holds, and loading was confirmed before encoding.
            RefreshArenaContext();
            if(capturedGame!=arenaGameId||!arenaSessionAllowed||DateTime.UtcNow-contextWrittenUtc>=TimeSpan.FromSeconds(3)
                    ||!captureBinding.Matches(window,details)||!details.ContainsKey("loadingConfirmedBeforeEncoding")
                    ||!(bool)details["loadingConfirmedBeforeEncoding"]) {
                loadingCapture.Dispose();details["stage"]="post-capture-gameplay-check";details["outcome"]="not-ready";
                details["imageState"]="loading-no-longer-confirmed";return;
            }
            details["stage"] = "validate-image";
            details["bytes"] = bytes.Length;
            using(MemoryStream stream=new MemoryStream(bytes))
            using(Bitmap image=new Bitmap(stream)) {
                details["width"]=image.Width; details["height"]=image.Height;
                // A flat or not-ready frame throws; the catch block keeps the "blank" outcome and
                // counts it as a failure with backoff.
                if(!IsUsefulCapture(image,details)||!LoadingReadiness.IsReady(image,details)) {
                    details["outcome"]="blank"; Program.GameLog("capture-state",new{ state="blank-frame",captureCount=captureCount,width=image.Width,height=image.Height,bytes=bytes.Length });
                    throw new InvalidOperationException("Windows returned an empty League window image");
                }
                latestLoadingPng=bytes; savedLoadingImageUtc=DateTime.UtcNow; details["imageSavedUtc"]=savedLoadingImageUtc.ToString("O"); showLoadingNotOpened=false;
                Program.GameLog("capture-state",new{ state="image-selected",imageHash=ImageHash(bytes),captureMethod=Convert.ToString(details["captureMethod"]) });
                // A failed cache write is logged and the image is still used, since the cache only
                // lets a restart skip capturing again.
                loadingCapture.Dispose(); try { LoadingImageCache.Write(region,arenaGameId,bytes); }
                catch(Exception cacheException) when(cacheException is IOException||cacheException is UnauthorizedAccessException) {
                    Program.GameLog("capture-state",new{state="cache-write-failed",reason=cacheException.GetType().Name}); }
                captureCount++; consecutiveCaptureFailures=0; nextCaptureUtc=DateTime.UtcNow.AddSeconds(2);
                details["outcome"]="accepted"; Program.GameLog("capture",new{frames=captureCount,width=image.Width,height=image.Height,
                    bytes=bytes.Length,elapsedMs=captureStep.ElapsedMilliseconds}); Program.Log("Captured loading-screen frame "+captureCount+" using "+details["captureMethod"]+" at "+image.Width+"x"+image.Height);
            }
        } catch(Exception exception) {
            // These exception types, anywhere in the inner-exception chain, disable capture for
            // this window.
            for(Exception cause=exception;cause!=null;cause=cause.InnerException)
                if(cause is MissingMemberException||cause is TypeLoadException||cause is PlatformNotSupportedException||cause is UnauthorizedAccessException)
                    captureDisabled=true;
            consecutiveCaptureFailures++;
            // The delay is 250 ms through the fourth failure in a row, then 500 ms, 1000 ms and,
            // from the seventh on, 2000 ms; disabled capture always waits 2000 ms.
            int delay=captureDisabled?2000:250*(1<<Math.Min(3,Math.Max(0,consecutiveCaptureFailures-4)));
            nextCaptureUtc=DateTime.UtcNow.AddMilliseconds(delay);
            if(details!=null) { if((string)details["outcome"]!="blank") details["outcome"]="error";
                details["exceptionType"]=exception.GetType().Name; details["hresult"]=exception.HResult;
                details["captureDisabled"]=captureDisabled; details["consecutiveFailures"]=consecutiveCaptureFailures;
                details["retryDelayMs"]=captureDisabled?null:(int?)delay; }
            Program.Log("Loading-screen capture attempt failed",exception);
            Program.GameLog("capture-error",new{exceptionType=exception.GetType().Name,hresult=exception.HResult,
                target=exception.TargetSite==null?null:exception.TargetSite.Name,captureCount=captureCount,stack=Program.DiagnosticStack(exception)});
        } finally { try {
            // The nested finally makes sure the re-entry flag is cleared even if logging or
            // failure reporting throws.
            if(details!=null) { loadingVisibility.Observe(details,captureWindow); details["loadingNeverForeground"]=loadingVisibility.UnavailableWithoutForeground;
                details["elapsedMs"]=step.ElapsedMilliseconds; details["frames"]=captureCount; Program.GameLog("capture-attempt",details); }
            if(requestedFailure!=null) Program.QueueFailure(requestedFailure,false);
        } finally { Interlocked.Exchange(ref capturePolling,0); } }
    }

    /// <summary>
    /// Collects top-level windows whose class and title match the game's client, together with
    /// owner process, client size and visibility. With more than one candidate, it keeps only
    /// windows of the process listening on port 2999 when that owner is known. The highest
    /// WindowSelectionScore wins, and the choice is logged when it is ambiguous, missing or below
    /// 640×360.
    /// </summary>
    private static IntPtr FindLeagueWindow() {
        List<Tuple<IntPtr,uint,int,int,bool>> candidates=new List<Tuple<IntPtr,uint,int,int,bool>>();
        EnumWindows(delegate(IntPtr window,IntPtr parameter) {
            StringBuilder classBuffer=new StringBuilder(256); StringBuilder titleBuffer=new StringBuilder(256);
            GetClassName(window,classBuffer,classBuffer.Capacity); GetWindowText(window,titleBuffer,titleBuffer.Capacity);
            if(classBuffer.ToString()!="RiotWindowClass"||titleBuffer.ToString().IndexOf("League of Legends",StringComparison.OrdinalIgnoreCase)<0) return true;
            RECT frame; uint processId; GetWindowThreadProcessId(window,out processId);
            if(GetClientRect(window,out frame)) candidates.Add(Tuple.Create(window,processId,Math.Max(0,frame.Right-frame.Left),Math.Max(0,frame.Bottom-frame.Top),IsWindowVisible(window)));
            return true; },IntPtr.Zero);
        uint api=0; int apiCount=0;
        if(candidates.Count>1) api=CaptureProcessBinding.ApiOwner(2999,out apiCount);
        var selected=candidates.Where(candidate=>api==0||candidate.Item2==api)
            .OrderByDescending(candidate=>WindowSelectionScore(candidate.Item3,candidate.Item4,candidate.Item5)).FirstOrDefault();
        if(selected==null||candidates.Count>1||selected.Item3<640||selected.Item4<360)
            Program.GameLog("window-selection",new{selectedHandle=selected==null?0L:selected.Item1.ToInt64(),apiOwnerProcess=api,
                candidates=candidates.Take(4).Select(candidate=>new{handle=candidate.Item1.ToInt64(),processId=candidate.Item2,
                    width=candidate.Item3,height=candidate.Item4,visible=candidate.Item5}).ToArray()});
        return selected==null?IntPtr.Zero:selected.Item1;
    }

    /// <summary>
    /// Size first, then visibility, then area: meeting 640×360 adds 1,000,000,000, visibility adds
    /// 100,000,000, and area is capped at 100,000,000. For example visible 1920×1080 scores
    /// 1,102,073,600, hidden 800×600 scores 1,000,480,000, and visible 320×240 scores 100,076,800.
    /// </summary>
    internal static long WindowSelectionScore(int width,int height,bool visible) {
        return Math.Min(100000000L,(long)width*height)+(visible?100000000L:0)+(width>=640&&height>=360?1000000000L:0);
    }

    /// <summary>
    /// Compares an 81-point grid at each tenth of the image with a reference pixel 5% in from the
    /// top-left corner, measuring the sum of absolute channel differences. The frame is useful only
    /// if some sample differs by more than 18, so a uniformly black or uniformly coloured frame is
    /// refused. The dark-sample count is only recorded as evidence.
    /// </summary>
    internal static bool IsUsefulCapture(Bitmap image,Dictionary<string,object> evidence=null) {
        Color corner=image.GetPixel(image.Width/20,image.Height/20); int maxDistance=0;
        int darkSamples=0;
        for(int y=1;y<10;y++) for(int x=1;x<10;x++) {
            Color c=image.GetPixel(image.Width*x/10,image.Height*y/10);
            maxDistance=Math.Max(maxDistance,Math.Abs(c.R-corner.R)+Math.Abs(c.G-corner.G)+Math.Abs(c.B-corner.B));
            if(c.R+c.G+c.B<=18) darkSamples++;
        }
        if(evidence!=null) { evidence["sampleMaxColourDistance"]=maxDistance; evidence["darkSamples"]=darkSamples; evidence["sampleCount"]=81; }
        return maxDistance>18;
    }

    /// <summary>
    /// Runs every 15 ms on the UI thread. The overlay is requested only while TAB is held, the game
    /// window is in front and the session is allowed (or in demo mode). Holding Control as well
    /// switches to edit mode, which takes mouse input. The method drives drags, stream visibility
    /// and scan scheduling, hides the form when not requested, and otherwise places it over the
    /// game's client area each tick.
    /// </summary>
    private void ObserveTab(object sender,EventArgs args) {
        IntPtr foreground=GetForegroundWindow();
        StringBuilder classBuffer=new StringBuilder(256); StringBuilder titleBuffer=new StringBuilder(256);
        GetClassName(foreground,classBuffer,classBuffer.Capacity); GetWindowText(foreground,titleBuffer,titleBuffer.Capacity);
        bool leagueForeground=classBuffer.ToString()=="RiotWindowClass" && titleBuffer.ToString().IndexOf("League of Legends",StringComparison.OrdinalIgnoreCase)>=0;
        bool hasGame,ready,showProjection,showCards,halfAlpha,waiting; lock(gate) { hasGame=gameAvailable;ready=overlayReady;showProjection=showProjectedResults;showCards=showRoundPlayerCards;halfAlpha=halfTransparent;
            waiting=DateTime.UtcNow<projectionWaitingUntilUtc; }
        bool down=(GetAsyncKeyState(VkTab)&0x8000)!=0;
        // TAB and Control are read from the global key state, since the form never has keyboard
        // focus.
        bool requested=down && leagueForeground && (demoMode||arenaSessionAllowed);
        bool controlDown=(GetAsyncKeyState(VkControl)&0x8000)!=0;
        // Key code 0x01, read the same way, marks whether a selection click is held.
        bool selecting=(GetAsyncKeyState(0x01)&0x8000)!=0;
        // A layout reset is checked at most every 250 ms; it ends any drag without saving and
        // re-places the boxes.
        if(DateTime.UtcNow>=nextLayoutCheckUtc) { nextLayoutCheckUtc=DateTime.UtcNow.AddMilliseconds(250); if(layout.ObserveReset()) { FinishDrag(false); if(!displayedBounds.IsEmpty) ApplyLayout(displayedBounds.Size); } }
        // Letting go of TAB, Control or the click, or the box being hidden, ends the drag and
        // saves its position.
        if(draggingBox!=null && (!requested||!controlDown||!selecting||!draggingBox.Visible)) FinishDrag(true);
        // Edit mode clears WsExTransparent in the extended style (index -20) so the boxes receive
        // the mouse, and outside it the bit is set again. A zero return is treated as failure and
        // thrown.
        if(editing!=(requested&&controlDown)) { editing=requested&&controlDown; int style=GetWindowLong(Handle,-20); if(SetWindowLong(Handle,-20,editing ? style&~WsExTransparent : style|WsExTransparent)==0) throw new Win32Exception(Marshal.GetLastWin32Error(),"Could not change overlay mouse interaction"); foreach(PictureBox box in movableBoxes) box.Invalidate(); }
        // Half transparency is not applied during editing, so boxes stay fully visible while they
        // are being moved.
        if(Opacity!=((halfAlpha&&!editing)?0.5:1)) Opacity=(halfAlpha&&!editing)?0.5:1;
        if(down!=tabWasDown) Program.TabLog((down?"TAB pressed":"TAB released")+"; league_foreground="+leagueForeground+"; game_available="+hasGame+"; overlay_ready="+ready);
        if(requested!=overlayWasRequested) Program.TabLog("overlay_requested="+requested+"; arena_allowed="+arenaSessionAllowed+"; league_foreground="+leagueForeground+"; game_available="+hasGame);
        // A fresh TAB press bumps the generation and clears the shown and pending pairs, so the
        // first scan of this press starts clean and any render still in flight is discarded.
        if(requested&&!overlayWasRequested) { Interlocked.Increment(ref streamTabGeneration); lock(gate) { visibleTeams=null; streamRoundPlayers=new object[0]; pendingTeams=null; pendingTeamScans=0; } nextTabScanUtc=DateTime.MinValue; detectorDebug.Text=demoMode ? "TAB DETECTOR  ·  DEMO" : ready ? "TAB DETECTOR  ·  SCANNING..." : "TAB DETECTOR  ·  WAITING FOR TEAM DATA"; detectorDebug.ForeColor=Color.FromArgb(255,197,92); detectorDebugBounds=Rectangle.Empty; detectorDebugAccepted=false; Invalidate(); }
        // Cards need names plus ratings, from a finished projection or from the partial card
        // request.
        bool hasTeamSource=namedTeams!=null && namedTeams.Count>0 && (ready||partialRatingsReady);
        // A scan is queued on the thread pool at most every 250 ms; DetectTabTeams skips work if
        // the previous scan is still running.
        if(requested&&(showCards||StreamOverlayServer.RoundCardsRequested)&&!demoMode&&hasGame&&hasTeamSource&&DateTime.UtcNow>=nextTabScanUtc) { nextTabScanUtc=DateTime.UtcNow.AddMilliseconds(250); ThreadPool.QueueUserWorkItem(DetectTabTeams,foreground); }
        // Round players are sent only within 750 ms of the last confirming scan; otherwise an
        // empty list is sent.
        if(StreamOverlayServer.Running) StreamOverlayServer.SetVisibility(requested&&hasGame&&hasTeamSource&&!demoMode,DateTime.UtcNow<streamRoundExpiresUtc?streamRoundPlayers:new object[0]);
        tabWasDown=down; overlayWasRequested=requested;
        // When not requested, the availability trackers get a "not shown" observation and the form
        // hides; nothing further runs this tick.
        if(!requested || (!demoMode&&!nativeOverlayVisible)) { projectionAvailability.Observe(DateTime.UtcNow,false,false,false); cardsAvailability.Observe(DateTime.UtcNow,false,false,false); hintUntilUtc=DateTime.MinValue; moveHint.Visible=false; detectorDebug.Visible=false; detectorDebugBounds=Rectangle.Empty; if(Visible) Hide(); return; }
        UpdateCardVisibility(showCards,ready,showProjection,waiting);
        if(!demoMode) {
            DateTime now=DateTime.UtcNow;
            bool withinFailureDeadline=now<Program.FailureDeadlineUtc;
            bool projectionInterrupted=projectionAvailability.Observe(now,showProjection,ready,withinFailureDeadline);
            bool cardsPending=showCards&&!Program.LoadingScreenUnavailable&&!Program.LoadingScreenAlreadyPassed;
            // Cards count as pending only while a loading image could still supply them, and as
            // present when any visible player box has an image.
            bool cardsInterrupted=cardsAvailability.Observe(now,cardsPending,playerBoxes.Any(box=>box.Visible&&box.Image!=null),withinFailureDeadline);
            // A visible interruption of projection or cards during this TAB press is reported as
            // an unresolved failure.
            if(projectionInterrupted||cardsInterrupted) { Program.GameLog("identifying-state",new{state="user-visible-interruption",visibilityProvenByCurrentTAB=true,projectionUnavailable=projectionInterrupted,cardStateMissing=cardsInterrupted,readyAtTransition=ready,withinFailureDeadline=withinFailureDeadline,evidenceVersion=3}); Program.QueueFailure("unresolved",true); }
        }
        // The foreground window is used because `requested` already proved it is the game's
        // client.
        IntPtr leagueWindow=foreground; RECT frame; POINT origin=new POINT();
        if(!GetClientRect(leagueWindow,out frame) || !ClientToScreen(leagueWindow,ref origin)) throw new InvalidOperationException("Could not locate the League game client area");
        Rectangle bounds=new Rectangle(origin.X,origin.Y,frame.Right-frame.Left,frame.Bottom-frame.Top);
        // A client-size change drops any drag and recomputes all box positions for the new size.
        if(displayedBounds.Size!=bounds.Size) { FinishDrag(true); ApplyLayout(bounds.Size); }
        // The window is moved only when hidden or when the client area moved, avoiding a
        // SetWindowPos call every 15 ms.
        if(!Visible||displayedBounds!=bounds) { SetWindowPos(Handle,HwndTopmost,bounds.X,bounds.Y,bounds.Width,bounds.Height,SwpNoActivate|SwpShowWindow); displayedBounds=bounds; }
        displayedGame=leagueWindow;
        if(!Visible) Show();
        Point pointer=PointToClient(Cursor.Position);
        if(draggingBox!=null) {
            // Keeps the box inside the client area; for example with width 1920, a 236 px box,
            // pointer x 1900 and grab offset 10, x becomes min(1684, 1890)=1684.
            draggingBox.Location=new Point(Math.Max(0,Math.Min(bounds.Width-draggingBox.Width,pointer.X-dragOffset.X)),Math.Max(0,Math.Min(bounds.Height-draggingBox.Height,pointer.Y-dragOffset.Y)));
            // Both projection boxes share one place, so whichever is dragged moves the other too.
            if(draggingBox==projectionBox||draggingBox==projectionWaitingBox) { projectionBox.Location=draggingBox.Location; projectionWaitingBox.Location=draggingBox.Location; }
        }
        // Picks the first visible PictureBox under the pointer in control order, which
        // BringToFront changes.
        PictureBox nextHovered=Controls.OfType<PictureBox>().FirstOrDefault(box=>box.Visible&&box.Bounds.Contains(pointer));
        if(hoveredBox!=nextHovered) { if(hoveredBox!=null) hoveredBox.Invalidate(); hoveredBox=nextHovered; if(hoveredBox!=null) hoveredBox.Invalidate(); }
        // A click on a box outside edit mode shows the hint for 3 s below and to the right of the
        // pointer, logging only when the hint was not already showing.
        if(selecting&&!editing&&hoveredBox!=null) { if(DateTime.UtcNow>=hintUntilUtc) Program.GameLog("move-hint",new{state="locked-click",target=Math.Min(6,Array.IndexOf(movableBoxes,hoveredBox))}); hintUntilUtc=DateTime.UtcNow.AddSeconds(3); moveHint.Location=new Point(Math.Max(0,Math.Min(bounds.Width-moveHint.Width,pointer.X+16)),Math.Max(0,Math.Min(bounds.Height-moveHint.Height,pointer.Y+24))); }
        if(editing) moveHint.Location=new Point(Math.Max(0,(bounds.Width-moveHint.Width)/2),detectorDebug.Bottom+Math.Max(4,moveHint.Height/4));
        moveHint.Text=editing?(draggingBox==null?"Drag a box to move it  ·  Release Ctrl to lock":"Moving overlay  ·  Release to save"):"Hold Ctrl, then drag to move this box";
        moveHint.Visible=(editing&&movableBoxes.Any(box=>box.Visible))||hintUntilUtc>DateTime.UtcNow;
        if(moveHint.Visible) moveHint.BringToFront();
    }

    /// <summary>
    /// Saves the dragged box into its layout slot, with both projection boxes sharing slot 6, then
    /// re-places every box so saved and default positions agree.
    /// </summary>
    private void FinishDrag(bool save) {
        if(draggingBox == null) return;
        if(save) layout.Save(Math.Min(6,Array.IndexOf(movableBoxes,draggingBox)),draggingBox.Bounds,displayedBounds.Size);
        draggingBox.Capture=false; draggingBox.Invalidate(); draggingBox=null; ApplyLayout(displayedBounds.Size);
    }

    /// <summary>
    /// Player boxes show only with cards enabled, an image present and a confirmed pair (or demo
    /// mode), so the placeholder art never appears in a live game. The projection shows once ready,
    /// and the waiting panel shows while not ready and within the waiting window. The waiting image
    /// is redrawn only when the "loading screen not opened" state changes.
    /// </summary>
    private void UpdateCardVisibility(bool showPlayers,bool ready,bool showProjection,bool waiting) {
        for(int i=0;i<playerBoxes.Length;i++) playerBoxes[i].Visible=showPlayers&&playerBoxes[i].Image!=null&&(demoMode||visibleTeams!=null);
        projectionBox.Visible=demoMode||ready ? showProjection : false;
        bool waitingVisible=!demoMode&&!ready&&showProjection&&waiting;
        if(!demoMode && projectionWaitingBox.Visible!=waitingVisible) Program.GameLog("identifying-state",new{visible=waitingVisible,ready=ready,projectionTimedOut=!waiting,showProjectedResults=showProjection});
        if(renderedLoadingNotOpened!=showLoadingNotOpened) {
            renderedLoadingNotOpened=showLoadingNotOpened;
            Image previous=projectionWaitingBox.Image;
            projectionWaitingBox.Image=renderedLoadingNotOpened ? RenderProjectionWaiting(overlayFonts,
                "Identifying teams…","Projections will appear within 1–2 rounds.",
                "No player cards as loading screen was not opened",true) : RenderProjectionWaiting(overlayFonts);
            if(previous!=null) previous.Dispose();
        }
        projectionWaitingBox.Visible=waitingVisible;
    }

    /// <summary>
    /// Returns six images, three for the left team and then three for the right. BYE or an unknown
    /// team gives three nulls, and UpdateCardVisibility keeps those boxes hidden.
    /// </summary>
    private Image[] RenderTeamCards(Tuple<string,string> pair,Dictionary<string,List<ArenaPlayer>> teams) {
        return(new[]{pair.Item1,pair.Item2}).SelectMany(team=>team=="BYE"||!teams.ContainsKey(team)
            ? Enumerable.Repeat<Image>(null,3) : teams[team].Select(player=>RenderPlayerBox(player,overlayFonts,region))).ToArray();
    }

    /// <summary>
    /// Runs on the thread pool; the game id and generation are captured first so that a render
    /// finishing after another TAB press or another game is discarded. A pair that matches the one
    /// shown only extends the stream window by 750 ms. A new pair must be seen in consecutive
    /// scans, 2 when nothing is shown and 3 when replacing a shown pair; for example C&gt;D
    /// replaces A&gt;B on its third scan 250 ms apart. Any failure clears the pending pair.
    /// </summary>
    private void DetectTabTeams(object state) {
        if(Interlocked.Exchange(ref tabScanPolling,1)!=0) return;
        try {
            IntPtr league=(IntPtr)state;
            string scannedGame=arenaGameId;
            int scannedGeneration=Volatile.Read(ref streamTabGeneration);
            TabScanResult result=ScanTeamColours(league);
            RECT frame;
            if(!GetClientRect(league,out frame)) throw new InvalidOperationException("Could not read game dimensions for TAB position tracking");
            Size clientSize=new Size(frame.Right-frame.Left,frame.Bottom-frame.Top);
            // Position tracking starts over when the game or client size changes.
            if(tabLocationGame!=arenaGameId||tabLocationSize!=clientSize) { tabLocation=new TabLocationTracker(); tabLocationGame=arenaGameId; tabLocationSize=clientSize; }
            tabLocation.Observe(result);
            Tuple<string,string> first=result.Accepted ? Tuple.Create(result.Left,result.Right) : null;
            Tuple<string,string> currentVisible,currentPending; int currentPendingScans;
            lock(gate) { currentVisible=visibleTeams;currentPending=pendingTeams;currentPendingScans=pendingTeamScans; }
            Program.TabLog(result.Diagnostic+"; result="+(first==null ? "none" : first.Item1+">"+first.Item2)
                +"; visible="+(currentVisible==null ? "none" : currentVisible.Item1+">"+currentVisible.Item2)
                +"; pending="+(currentPending==null ? "none" : currentPending.Item1+">"+currentPending.Item2)
                +"; pending_scans="+currentPendingScans);
            // A scan that does not accept a pair clears the shown and pending pairs, so the next
            // good pair needs two confirmations.
            if(first==null) { lock(gate) { streamRoundPlayers=new object[0]; visibleTeams=null; pendingTeams=null; pendingTeamScans=0; } return; }
            Dictionary<string,List<ArenaPlayer>> teams;
            lock(gate) {
                teams=namedTeams;
                if(visibleTeams!=null&&visibleTeams.Item1==first.Item1&&visibleTeams.Item2==first.Item2) {
                    streamRoundExpiresUtc=DateTime.UtcNow.AddMilliseconds(750);
                    pendingTeams=null; pendingTeamScans=0;
                    return;
                }
            }
            lock(gate) {
                streamRoundExpiresUtc=DateTime.MinValue;
                if(pendingTeams==null||pendingTeams.Item1!=first.Item1||pendingTeams.Item2!=first.Item2) {
                    pendingTeams=first; pendingTeamScans=1; return;
                }
                pendingTeamScans++;
                if(pendingTeamScans<(visibleTeams==null ? 2 : 3)) return;
            }
            // Without team names nothing is drawn, and the pending count keeps growing until names
            // arrive.
            if(teams==null) return;
            var rendered=RenderTeamCards(first,teams);
            BeginInvoke(new MethodInvoker(delegate() {
                // The images are disposed instead of shown if TAB was released, the game changed
                // or a newer TAB press began during rendering.
                if(!overlayWasRequested||scannedGame!=arenaGameId||scannedGeneration!=Volatile.Read(ref streamTabGeneration)) {
                    foreach(Image image in rendered) if(image!=null) image.Dispose(); return;
                }
                for(int index=0;index<playerBoxes.Length;index++) {
                    Image old=playerBoxes[index].Image; playerBoxes[index].Image=rendered[index]; if(old!=null) old.Dispose();
                }
                // Side 0 is the left team and 1 the right, taken from the SelectMany index;
                // anonymous players have rating fields nulled and the label "Anonymous".
                lock(gate) { streamRoundPlayers=(new[]{first.Item1,first.Item2}).SelectMany((team,side)=>team=="BYE"||!teams.ContainsKey(team)
                    ? (IEnumerable<object>)new object[0] : teams[team].Select(player=>(object)new { side,region,anonymous=player.Anonymous,
                        identityPending=player.IdentityPending,riotId=player.Anonymous?"Anonymous":player.RiotId,champion=player.Champion,
                        rating=player.Anonymous?(int?)null:player.Rating,globalRating=player.Anonymous?(int?)null:player.GlobalRating,
                        playerRank=player.Anonymous?(int?)null:player.PlayerRank,division=player.Anonymous?null:player.Division,
                        championRank=player.Anonymous?(int?)null:player.ChampionRank,wins=player.Anonymous?(int?)null:player.Wins,
                        games=player.Anonymous?(int?)null:player.Games,tophalfPercent=player.Anonymous?(int?)null:player.TophalfPercent,
                        badges=player.Anonymous?new string[0]:player.Badges})).ToArray();
                    streamRoundExpiresUtc=DateTime.UtcNow.AddMilliseconds(750);
                    visibleTeams=first; pendingTeams=null; pendingTeamScans=0;
                }
            }));
            Program.TabLog("confirmed="+first.Item1+">"+first.Item2);
            Program.Log("TAB colour scan confirmed Team "+first.Item1+" vs Team "+first.Item2);
        } catch(Exception exception) { lock(gate) { pendingTeams=null; pendingTeamScans=0; } Program.TabLog("scan_failed="+exception); Program.Log("TAB colour scan failed",exception); }
        finally { Interlocked.Exchange(ref tabScanPolling,0); }
    }

    /// <summary>
    /// Captures the screen under the middle band of the client area and passes it to the bitmap
    /// scan; for 1920×1080 that is x 384, y 54, 1152×486 px.
    /// </summary>
    internal static TabScanResult ScanTeamColours(IntPtr league) {
        RECT frame; POINT origin=new POINT();
        if(!GetClientRect(league,out frame) || !ClientToScreen(league,ref origin))
            throw new InvalidOperationException("Could not locate the League game client area for TAB scanning");
        Size size=new Size(frame.Right-frame.Left,frame.Bottom-frame.Top);
        Rectangle region=new Rectangle(size.Width/5,size.Height/20,size.Width*3/5,size.Height*9/20);
        using(Bitmap screen=new Bitmap(region.Width,region.Height,PixelFormat.Format24bppRgb)) {
            using(Graphics graphics=Graphics.FromImage(screen)) graphics.CopyFromScreen(origin.X+region.X,origin.Y+region.Y,0,0,screen.Size,CopyPixelOperation.SourceCopy);
            return ScanTeamColours(screen,region.Location,size);
        }
    }

    /// <summary>
    /// Shrinks the image by a step scaled from 4K (6 px at 3840×2160) and labels each coarse pixel
    /// with the team colour of nearest hue, or with grey label 6 (BYE). At three card scales, it
    /// looks for two different colour marks on either side of a dark gutter with dark card bodies
    /// below. The weaker side's fill percentage is kept per left-right pair. The best pair is
    /// accepted at 85 or more and at least 15 points above the runner-up.
    /// </summary>
    internal static TabScanResult ScanTeamColours(Bitmap image,Point origin,Size clientSize) {
        Stopwatch elapsed=Stopwatch.StartNew();
        string[] names={"KRUG","MINION","PORO","RAPTOR","SCUTTLE","SENTINEL","BYE"};
        Color[] colours={Color.FromArgb(141,76,26),Color.FromArgb(21,118,104),Color.FromArgb(144,42,117),Color.FromArgb(171,68,78),Color.FromArgb(89,118,57),Color.FromArgb(41,115,157)};
        float[] hues=colours.Select(colour=>colour.GetHue()).ToArray();
        // For 1920×1080 the scale is 0.5 and the step round(3)=3 px.
        double resolutionScale=Math.Min(clientSize.Width/3840.0,clientSize.Height/2160.0);
        int step=Math.Max(1,(int)Math.Round(6*resolutionScale));
        int sampleWidth=image.Width/step,sampleHeight=image.Height/step;
        var labels=new int[sampleHeight,sampleWidth]; var brightness=new int[sampleHeight,sampleWidth];
        using(Bitmap coarse=new Bitmap(sampleWidth,sampleHeight,PixelFormat.Format24bppRgb))
        using(Graphics graphics=Graphics.FromImage(coarse)) {
            graphics.InterpolationMode=InterpolationMode.NearestNeighbor; graphics.PixelOffsetMode=PixelOffsetMode.Half;
            graphics.DrawImage(image,new Rectangle(0,0,sampleWidth,sampleHeight));
            BitmapData data=coarse.LockBits(new Rectangle(0,0,sampleWidth,sampleHeight),ImageLockMode.ReadOnly,PixelFormat.Format24bppRgb);
            try {
                byte[] pixels=new byte[data.Stride*sampleHeight]; Marshal.Copy(data.Scan0,pixels,0,pixels.Length);
                for(int y=0;y<sampleHeight;y++) for(int x=0;x<sampleWidth;x++) {
                    int offset=y*data.Stride+x*3;
                    // 24-bit pixel data is stored blue, green, red, so offset+2 is red.
                    Color pixel=Color.FromArgb(pixels[offset+2],pixels[offset+1],pixels[offset]);
                    brightness[y,x]=Math.Max(pixel.R,Math.Max(pixel.G,pixel.B));
                    labels[y,x]=-1;
                    // A low-chroma grey close to (0x5A,0x5D,0x5C) in every channel gets label 6,
                    // which names "BYE".
                    if(Math.Abs(pixel.R-0x5A)<=12&&Math.Abs(pixel.G-0x5D)<=12&&Math.Abs(pixel.B-0x5C)<=12
                            &&brightness[y,x]-Math.Min(pixel.R,Math.Min(pixel.G,pixel.B))<=10) labels[y,x]=6;
                    else if(pixel.GetSaturation()>=0.35f&&brightness[y,x]>=64) {
                        // Only saturated, bright enough pixels within 25° of a team hue are
                        // labelled, using circular distance; for example hue 350 against 10 is 20
                        // apart.
                        float hue=pixel.GetHue(); float nearest=25;
                        for(int index=0;index<colours.Length;index++) {
                            float distance=Math.Abs(hue-hues[index]);
                            distance=Math.Min(distance,360-distance);
                            if(distance<nearest) { nearest=distance; labels[y,x]=index; }
                        }
                    }
                }
            } finally { coarse.UnlockBits(data); }
        }
        var coverage=new int[names.Length,names.Length]; var samples=new Rectangle[names.Length,names.Length]; int candidateCount=0;
        foreach(double scale in new[]{0.8,1.0,1.25}) {
        // At 1920×1080, step 3 and scale 1.0 this gives markWidth 8, border 2 and cardHeight 4
        // coarse pixels.
        int markWidth=Math.Max(4,(int)Math.Round(50*resolutionScale*scale/step)),border=Math.Max(1,(int)Math.Round(12*resolutionScale*scale/step));
        int cardHeight=Math.Max(3,(int)Math.Round(24*resolutionScale*scale/step));
        // The bounds keep every lookup, up to seven mark widths on either side of x and three card
        // heights below top, inside the arrays.
        for(int top=0;top+cardHeight*3<sampleHeight;top++) for(int x=markWidth*7+border;x+markWidth*7+border<sampleWidth;x++) {
            // A candidate needs two different colour labels at the middle row, one left and one
            // right of the gutter.
            int left=labels[top+cardHeight/2,x-border-markWidth/2],right=labels[top+cardHeight/2,x+border+markWidth/2];
            if(left<0||right<0||left==right) continue;
            int leftCount=0,rightCount=0,backgroundCount=0,darkCount=0; bool continuous=true;
            for(int row=0;row<cardHeight;row++) {
                int rowLeft=0,rowRight=0;
                for(int line=0;line<markWidth;line++) { if(labels[top+row,x-border-markWidth+line]==left) rowLeft++; if(labels[top+row,x+border+line]==right) rowRight++;
                    // Dark samples are counted two card heights lower and six mark widths out on
                    // each side, where the card bodies are expected.
                    if(brightness[top+cardHeight*2+row,x-markWidth*6+line]<65) darkCount++; if(brightness[top+cardHeight*2+row,x+markWidth*6+line]<65) darkCount++; }
                // Every row must be at least half filled with the matching colour on both sides,
                // or the candidate is dropped.
                if(rowLeft*2<markWidth||rowRight*2<markWidth) { continuous=false; break; }
                leftCount+=rowLeft; rightCount+=rowRight;
            }
            // At least three quarters of the body samples must be dark: darkCount×4 ≥
            // markWidth×cardHeight×2×3.
            if(!continuous||darkCount*4<markWidth*cardHeight*2*3) continue;
            // The gutter is checked in the full-resolution image within ±step pixels, and at least
            // three quarters of the rows there must be dark (max channel ≤ 100).
            for(int offset=-step;offset<=step;offset++) {
                int darkRows=0;
                for(int row=0;row<cardHeight;row++) {
                    Color gutter=image.GetPixel(x*step+offset,(top+row)*step+step/2);
                    if(Math.Max(gutter.R,Math.Max(gutter.G,gutter.B))<=100) darkRows++;
                }
                backgroundCount=Math.Max(backgroundCount,darkRows);
            }
            if(backgroundCount*4<cardHeight*3) continue;
            candidateCount++;
            // For example with an 8×4 mark (32 samples) and counts 30 and 28, the score is
            // 28×100/32=87.
            int result=Math.Min(leftCount,rightCount)*100/(markWidth*cardHeight);
            if(result>coverage[left,right]) { coverage[left,right]=result; samples[left,right]=new Rectangle(origin.X+(x-markWidth-border)*step,origin.Y+top*step,(markWidth+border)*step*2,cardHeight*step); }
        }
        }
        int best=0,second=0,bestLeft=0,bestRight=0,secondLeft=0,secondRight=0;
        for(int left=0;left<names.Length;left++) for(int right=0;right<names.Length;right++) {
            int score=coverage[left,right];
            if(score>best) { second=best; secondLeft=bestLeft; secondRight=bestRight; best=score; bestLeft=left; bestRight=right; }
            else if(score>second) { second=score; secondLeft=left; secondRight=right; }
        }
        Rectangle sample=samples[bestLeft,bestRight],secondSample=samples[secondLeft,secondRight];
        var candidates=new List<TabCandidate>();
        for(int left=0;left<names.Length;left++) for(int right=0;right<names.Length;right++) if(coverage[left,right]>0)
            candidates.Add(new TabCandidate{ Left=names[left],Right=names[right],Score=coverage[left,right],Bounds=samples[left,right] });
        // For example best 92 and runner-up 70 is accepted, while best 92 and runner-up 80 is not.
        bool accepted=best>=85&&best>=second+15;
        string diagnostic="region="+origin.X+","+origin.Y+","+image.Width+","+image.Height+"; sample="+sample.X+","+sample.Y+","+sample.Width+","+sample.Height
            +"; best="+names[bestLeft]+">"+names[bestRight]+":"+best+"; runner_up="+names[secondLeft]+">"+names[secondRight]+":"+second
            +"; runner_sample="+secondSample+"; pair_samples="+String.Join("|",candidates.Select(candidate=>candidate.Left+">"+candidate.Right+":"+candidate.Score+"@"+candidate.Bounds).ToArray())
            +"; candidates="+candidateCount
            +"; checked_pixels="+sampleHeight*sampleWidth+"; step="+step+"; elapsed_ms="+elapsed.Elapsed.TotalMilliseconds.ToString("F2",CultureInfo.InvariantCulture);
        // Names are null when no candidate scored, so a failed scan reports no pair.
        return new TabScanResult { Left=best==0?null:names[bestLeft],Right=best==0?null:names[bestRight],RunnerLeft=second==0?null:names[secondLeft],RunnerRight=second==0?null:names[secondRight],
            Score=best,RunnerScore=second,Confidence=best,Rows=sample.Height/step,Accepted=accepted,Bounds=sample,RunnerBounds=secondSample,Candidates=candidates.ToArray(),Diagnostic=diagnostic };
    }
    /// <summary>
    /// Draws at 471×253 and returns a 236×126 copy. Anonymous players get a placeholder line
    /// instead of stats. Badges are filtered to a fixed set, de-duplicated and capped at five, and
    /// drawn right-aligned 40 px apart. A missing rank-crest asset throws. The caller owns the
    /// returned image.
    /// </summary>
    internal static Image RenderPlayerBox(ArenaPlayer player,PrivateFontCollection overlayFonts,string region) {
        const int width=471,height=253,padding=24;
        Bitmap box=BuildOverlayBackground(width,height);
        using(Graphics graphics=Graphics.FromImage(box))
        using(Font nameFont=new Font(overlayFonts.Families[0],32,FontStyle.Bold,GraphicsUnit.Pixel))
        using(Font championFont=new Font(overlayFonts.Families[0],24,FontStyle.Regular,GraphicsUnit.Pixel))
        using(Font ratingFont=new Font(overlayFonts.Families[0],26,FontStyle.Bold,GraphicsUnit.Pixel))
        using(Font detailFont=new Font(overlayFonts.Families[0],26,FontStyle.Regular,GraphicsUnit.Pixel))
        using(SolidBrush white=new SolidBrush(Color.FromArgb(244,247,250)))
        using(SolidBrush muted=new SolidBrush(Color.FromArgb(163,175,186)))
        using(SolidBrush gold=new SolidBrush(Color.FromArgb(233,196,106))) {
            graphics.TextRenderingHint=TextRenderingHint.AntiAliasGridFit;
            graphics.DrawString(FitText(graphics,player.RiotId,nameFont,width-padding*2),nameFont,white,padding,20);
            string[] badges=player.Anonymous ? new string[0]
                : player.Badges.Distinct().Where(key=>new[]{"pr","ot","tt","tht","vr","fb","ae","ag-ch","ag-gm","ag-m",
                    "ag-d","ag-e","ag-p","ag-g","ag-s","ag-b","ag-i"}.Contains(key)).Take(5).ToArray();
            // For example three badges start at 471-24-120+6=333, which leaves the champion name
            // 297 px.
            int badgeLeft=width-padding-badges.Length*40+6;
            int championWidth=badges.Length==0 ? width-padding*2 : badgeLeft-36;
            graphics.DrawString(FitText(graphics,player.Champion,championFont,championWidth),championFont,muted,padding,57);
            for(int i=0;i<badges.Length;i++)
                using(Image badge=Image.FromFile(Path.Combine(AssetDirectory(),"badge-"+badges[i]+".png")))
                    graphics.DrawImage(badge,new Rectangle(badgeLeft+i*40,54,34,40));
            if(player.Anonymous) {
                graphics.DrawString(player.IdentityPending?"Waiting for team evidence":"Streamer Mode",ratingFont,white,padding,108);
            } else {
                string division=String.IsNullOrWhiteSpace(player.Division) ? "unranked" : player.Division.ToLowerInvariant();
                string source=Path.Combine(AssetDirectory(),"rank-"+division+".png");
                if(!File.Exists(source)) throw new FileNotFoundException("Rank crest is missing",source);
                using(Image crest=Image.FromFile(source)) graphics.DrawImage(crest,new Rectangle(padding,101,42,42));
                string rank=player.PlayerRank.HasValue ? "#"+player.PlayerRank.Value+" "+region.ToUpperInvariant() : "Unranked "+region.ToUpperInvariant();
                graphics.DrawString(FitText(graphics,rank,ratingFont,365),ratingFont,white,76,94);
                string globalRating=player.GlobalRating.HasValue ? "Global Rating "+player.GlobalRating.Value : "VelneRel Rating "+player.Rating;
                graphics.DrawString(FitText(graphics,globalRating,detailFont,365),detailFont,muted,76,124);
                if(player.ChampionRank.HasValue) graphics.DrawString(FitText(graphics,"#"+player.ChampionRank.Value+" "+player.Champion+" "+region.ToUpperInvariant(),ratingFont,width-padding*2),ratingFont,gold,padding,171);
                // Wins, games and top-three share need all three values; otherwise the rating line
                // is drawn in their place.
                if(player.Wins.HasValue&&player.Games.HasValue&&player.TophalfPercent.HasValue)
                    graphics.DrawString(player.Wins+"W "+player.Games+"G Top3 "+player.TophalfPercent+"%",detailFont,muted,padding,player.ChampionRank.HasValue?204:185);
                else graphics.DrawString("VelneRel Rating "+player.Rating,ratingFont,gold,padding,185);
            }
        }
        return ResizeOverlay(box,236,126);
    }

    /// <summary>
    /// Draws four centred lines at 840×300 and returns a 420×150 copy; a warning makes the last
    /// line use the warning colour. The caller disposes the result.
    /// </summary>
    internal static Image RenderProjectionWaiting(PrivateFontCollection overlayFonts,string status="Identifying teams…",
            string detail="This usually takes the first 1–2 rounds.",string hint="Stats and projections will appear automatically.",
            bool warning=false) {
        const int width=840,height=300;
        Bitmap box=BuildOverlayBackground(width,height);
        using(Graphics graphics=Graphics.FromImage(box))
        using(Font title=new Font(overlayFonts.Families[0],30,FontStyle.Bold,GraphicsUnit.Pixel))
        using(Font value=new Font(overlayFonts.Families[0],36,FontStyle.Bold,GraphicsUnit.Pixel))
        using(Font small=new Font(overlayFonts.Families[0],28,FontStyle.Regular,GraphicsUnit.Pixel))
        using(SolidBrush white=new SolidBrush(Color.FromArgb(244,247,250)))
        using(SolidBrush muted=new SolidBrush(Color.FromArgb(163,175,186)))
        using(SolidBrush gold=new SolidBrush(Color.FromArgb(233,196,106))){
            using(SolidBrush warningGold=new SolidBrush(Color.FromArgb(184,107,112))){
            graphics.TextRenderingHint=TextRenderingHint.AntiAliasGridFit;
            DrawCentered(graphics,"VelneRel overlay is active",title,white,new RectangleF(24,30,792,48));
            DrawCentered(graphics,status,value,gold,new RectangleF(24,98,792,56));
            DrawCentered(graphics,detail,small,muted,new RectangleF(24,178,792,42));
            DrawCentered(graphics,hint,small,warning?warningGold:muted,new RectangleF(24,220,792,42));
        }}
        return ResizeOverlay(box,420,150);
    }

    /// <summary>
    /// Fills a three-by-two grid: places 1-3 on the upper line and 4-6 on the lower, each cell
    /// 266.67×107 px before scaling. Possible places show signed changes, green for gains and red
    /// for losses, while impossible places are grey with a dash. For example 12 shows "+12", -5
    /// shows "-5" and 0 shows "0".
    /// </summary>
    private Image RenderProjection(int[] changes) {
        if(changes==null||changes.Length!=6) throw new InvalidDataException("Six projected placement changes are required");
        const int width=840,height=300;
        Bitmap output=BuildOverlayBackground(width,height);
        using(Graphics graphics=Graphics.FromImage(output)) {
            using(Font title=new Font(overlayFonts.Families[0],32,FontStyle.Bold,GraphicsUnit.Pixel))
            using(Font ordinal=new Font(overlayFonts.Families[0],34,FontStyle.Bold,GraphicsUnit.Pixel))
            using(Font change=new Font(overlayFonts.Families[0],30,FontStyle.Bold,GraphicsUnit.Pixel))
            using(SolidBrush white=new SolidBrush(Color.FromArgb(244,247,250)))
            using(SolidBrush green=new SolidBrush(Color.FromArgb(76,175,80)))
            using(SolidBrush red=new SolidBrush(Color.FromArgb(244,67,54)))
            using(SolidBrush impossible=new SolidBrush(Color.FromArgb(100,109,115))) {
                graphics.TextRenderingHint=TextRenderingHint.AntiAliasGridFit;
                DrawCentered(graphics,"If you place",title,white,new RectangleF(0,16,width,54));
                for(int index=0;index<6;index++) {
                    int row=index%3,column=index/3;
                    RectangleF cell=new RectangleF(20+row*((width-40)/3f),70+column*107f,(width-40)/3f,107);
                    // The row and column arithmetic uses index%3 for horizontal position and
                    // index/3 for vertical position.
                    DrawCentered(graphics,Ordinal(index+1),ordinal,possiblePlacements[index] ? white : impossible,new RectangleF(cell.X,cell.Y,cell.Width,cell.Height/2));
                    Brush changeBrush=changes[index]>0 ? green : changes[index]<0 ? red : white;
                    DrawCentered(graphics,possiblePlacements[index] ? changes[index].ToString("+0;-0;0") : "—",change,possiblePlacements[index] ? changeBrush : impossible,new RectangleF(cell.X,cell.Y+cell.Height/2,cell.Width,cell.Height/2));
                }
            }
        }
        return ResizeOverlay(output,420,150);
    }

    /// <summary>
    /// Fills the panel colour and frames it with edge and corner images from assets, using mirrored
    /// copies for the right and bottom sides. The frame pieces are drawn 15 px wide and 16 px tall
    /// at the corners. The caller owns the bitmap.
    /// </summary>
    private static Bitmap BuildOverlayBackground(int width,int height) {
        Bitmap box=new Bitmap(width,height,PixelFormat.Format32bppArgb);
        using(Graphics graphics=Graphics.FromImage(box))
        using(SolidBrush panel=new SolidBrush(Color.FromArgb(16,26,33)))
        using(Image corner=Image.FromFile(Path.Combine(AssetDirectory(),"corner.png")))
        using(Image horizontal=Image.FromFile(Path.Combine(AssetDirectory(),"top-edge.png")))
        using(Image vertical=Image.FromFile(Path.Combine(AssetDirectory(),"side-edge.png")))
        using(Bitmap topRight=new Bitmap(corner))
        using(Bitmap bottomLeft=new Bitmap(corner))
        using(Bitmap bottomRight=new Bitmap(corner))
        using(Bitmap bottomEdge=new Bitmap(horizontal))
        using(Bitmap rightEdge=new Bitmap(vertical)) {
            topRight.RotateFlip(RotateFlipType.RotateNoneFlipX);
            bottomLeft.RotateFlip(RotateFlipType.Rotate180FlipX);
            bottomRight.RotateFlip(RotateFlipType.Rotate180FlipNone);
            bottomEdge.RotateFlip(RotateFlipType.Rotate180FlipX);
            rightEdge.RotateFlip(RotateFlipType.RotateNoneFlipX);
            graphics.FillRectangle(panel,0,0,width,height);
            graphics.DrawImage(horizontal,new Rectangle(15,0,width-30,16));
            graphics.DrawImage(bottomEdge,new Rectangle(15,height-16,width-30,16));
            graphics.DrawImage(vertical,new Rectangle(0,16,15,height-32));
            graphics.DrawImage(rightEdge,new Rectangle(width-15,16,15,height-32));
            graphics.DrawImage(corner,0,0);
            graphics.DrawImage(topRight,width-15,0);
            graphics.DrawImage(bottomLeft,0,height-16);
            graphics.DrawImage(bottomRight,width-15,height-16);
        }
        return box;
    }

    /// <summary>
    /// Disposes the source once drawn, so callers pass a bitmap they no longer need and keep only
    /// the returned one.
    /// </summary>
    private static Image ResizeOverlay(Bitmap source,int width,int height) {
        Bitmap resized=new Bitmap(width,height,PixelFormat.Format32bppArgb);
        using(source)
        using(Graphics graphics=Graphics.FromImage(resized)) {
            graphics.InterpolationMode=InterpolationMode.HighQualityBicubic;
            graphics.DrawImage(source,0,0,width,height);
        }
        return resized;
    }

    /// <summary>
    /// Trims one character at a time until the text plus "..." fits; if nothing fits, only "..." is
    /// returned.
    /// </summary>
    private static string FitText(Graphics graphics,string text,Font font,float width) {
        if(graphics.MeasureString(text,font).Width<=width) return text;
        while(text.Length>0 && graphics.MeasureString(text+"...",font).Width>width) text=text.Substring(0,text.Length-1);
        return text+"...";
    }

    private static void DrawCentered(Graphics graphics,string text,Font font,Brush brush,RectangleF bounds) {
        using(StringFormat format=new StringFormat { Alignment=StringAlignment.Center, LineAlignment=StringAlignment.Center }) graphics.DrawString(text,font,brush,bounds,format);
    }

    /// <summary>
    /// 1st, 2nd, 3rd and "th" for the rest, which covers the six places drawn.
    /// </summary>
    private static string Ordinal(int place) { return place+(place==1?"st":place==2?"nd":place==3?"rd":"th"); }

    /// <summary>
    /// Lays six cards across the given width with 10 px gaps; for example 1250 px gives
    /// (1250-14-50)/6=197 px per card. Cards beyond the snapshot's count are emptied and hidden.
    /// </summary>
    private void ApplySnapshot(OverlaySnapshot value,int width) {
        projectionHeader.Visible=false; foreach(Label label in projectionRows) label.Visible=false;
        Width=width; header.Width=width-28;
        int cardWidth=(width-14-(cards.Length-1)*10)/cards.Length;
        for(int i=0;i<cards.Length;i++) { cards[i].Left=14+i*(cardWidth+10); cards[i].Width=cardWidth;
            if(i>=value.Cards.Count) { cards[i].Text=""; cards[i].Visible=false; continue; }
            OverlayCard c=value.Cards[i]; cards[i].Visible=true; cards[i].ForeColor=c.Confirmed?Color.FromArgb(232,238,246):Color.FromArgb(241,195,105); cards[i].BackColor=c.Confirmed?Color.FromArgb(19,42,55):Color.FromArgb(38,34,29);
            cards[i].Text=c.Title+"  ·  "+c.Detail+Environment.NewLine+String.Join(Environment.NewLine,c.Players.Select(player=>player.Champion+"  ·  "+player.RiotId));
        }
        header.Text=value.Header+"   ·   hold TAB to inspect";
    }

    /// <summary>
    /// Skips the swap when the new font equals the current one, so repeated layouts do not churn
    /// fonts, and disposes whichever font is unused.
    /// </summary>
    private static void SetLabelFont(Label label,float pixelSize) {
        Font old=label.Font, font=new Font("Segoe UI Semibold",pixelSize,FontStyle.Bold,GraphicsUnit.Pixel);
        if(old.Equals(font)) { font.Dispose(); return; }
        label.Font=font; old.Dispose();
    }

    /// <summary>
    /// Positions everything on a 1920×1080 reference scaled by the smaller ratio and centred
    /// vertically. For example 2560×1080 gives scale 1 and top 0, and 1920×1200 gives scale 1 and
    /// top 60. Player boxes sit at the left and right edges, and the projection sits 20 px in from
    /// the bottom-left. layout.Place may replace each default with a saved position.
    /// </summary>
    private void ApplyLayout(Size size) {
        float scale=Math.Min(size.Width/1920f,size.Height/1080f); int top=(size.Height-(int)Math.Round(1080*scale))/2;
        int[] tops={357,483,609,357,483,609}; int boxWidth=(int)Math.Round(236*scale),boxHeight=(int)Math.Round(126*scale);
        for(int index=0;index<playerBoxes.Length;index++) playerBoxes[index].Bounds=layout.Place(index,new Rectangle(index<3 ? 0 : size.Width-boxWidth,top+(int)Math.Round(tops[index]*scale),boxWidth,boxHeight),size);
        int projectionWidth=(int)Math.Round(projectionBox.Image.Width*scale),projectionHeight=(int)Math.Round(projectionBox.Image.Height*scale);
        // The projection's default y is (1080-150-20)=910 at scale 1, using the rendered image's
        // 420×150 size.
        projectionBox.Bounds=layout.Place(6,new Rectangle((int)Math.Round(20*scale),top+(int)Math.Round((1080-projectionBox.Image.Height-20)*scale),projectionWidth,projectionHeight),size);
        projectionWaitingBox.Bounds=projectionBox.Bounds;
        int debugWidth=(int)Math.Round(1000*scale); detectorDebug.SetBounds((size.Width-debugWidth)/2,Math.Max(4,top+(int)Math.Round(8*scale)),debugWidth,(int)Math.Round(44*scale)); SetLabelFont(detectorDebug,Math.Max(1,13*scale)); detectorDebug.BringToFront();
        moveHint.SetBounds(Math.Max(0,(size.Width-(int)Math.Round(420*scale))/2),Math.Max(4,top+(int)Math.Round(60*scale)),Math.Max(1,(int)Math.Round(420*scale)),Math.Max(1,(int)Math.Round(32*scale))); SetLabelFont(moveHint,Math.Max(1,14*scale));
    }

    /// <summary>
    /// Fixed data for demo mode: two three-player cards named TEAM 2 and TEAM 5, with empty player
    /// lists.
    /// </summary>
    internal static OverlaySnapshot BuildDemoSnapshot() {
        string[] players={"Astra#NA1","RuneSmith#EUW","Mako#OCE","Nova#NA1","Kite#KR1","Sable#EUW"};
        string[] champions={"Kai'Sa","Yasuo","Leona","Swain","Ezreal","Lulu"};
        List<OverlayCard> cards=new List<OverlayCard>();
        for(int i=0;i<players.Length;i++) cards.Add(new OverlayCard { Title=(i<3?"TEAM 2":"TEAM 5")+"  ·  "+(i<3?"BLUE":"RED"), Detail=players[i]+Environment.NewLine+champions[i]+"  ·  Challenger 1,184 LP", Players=new List<ArenaPlayer>() });
        return new OverlaySnapshot { Header="ROUND 6  ·  TEAM 2  VS  TEAM 5", Cards=cards };
    }

    /// <summary>
    /// Serializes the first asset check so that two threads do not restore files at the same time.
    /// </summary>
    private static readonly object assetRepairGate = new object();

    /// <summary>
    /// Writes each embedded "assets." resource that is missing on disk through a unique temporary
    /// file and then moves it into place. Existing files are never overwritten. A name with
    /// directory parts throws. If another writer created the target first, the move's IOException
    /// is ignored. The temporary file is always removed, and the count of files actually written is
    /// returned.
    /// </summary>
    internal static int RestoreMissingAssets(string directory) {
        Assembly assembly=typeof(OverlayForm).Assembly;
        string[] names=assembly.GetManifestResourceNames().Where(name=>name.StartsWith("assets.",StringComparison.Ordinal)).ToArray();
        if(names.Length==0) throw new InvalidDataException("Overlay package has no embedded assets");
        Directory.CreateDirectory(directory);
        int restored=0;
        foreach(string resource in names) {
            string fileName=resource.Substring("assets.".Length);
            if(Path.GetFileName(fileName)!=fileName) throw new InvalidDataException("Invalid embedded asset name");
            string target=Path.Combine(directory,fileName);
            if(File.Exists(target)) continue;
            string temporary=target+"."+Guid.NewGuid().ToString("N")+".tmp";
            try {
                using(Stream input=assembly.GetManifestResourceStream(resource))
                using(FileStream output=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)) input.CopyTo(output);
                try { File.Move(temporary,target); restored++; }
                catch(IOException) when(File.Exists(target)) { }
            } finally { if(File.Exists(temporary)) File.Delete(temporary); }
        }
        return restored;
    }

    /// <summary>
    /// Restores missing assets on the first call in the process; the flag is set only after a run
    /// that did not throw, so a failed restore is tried again on the next call.
    /// </summary>
    internal static string AssetDirectory() {
        string directory=Path.Combine(Path.GetDirectoryName(Application.ExecutablePath),"assets");
        lock(assetRepairGate) if(!assetsChecked) {
            int restored=RestoreMissingAssets(directory);
            if(restored>0) Program.GameLog("capture-state",new{ state="bundled-assets-restored",count=restored });
            assetsChecked=true;
        }
        return directory;
    }
    /// <summary>
    /// Guarded by assetRepairGate and set once the first restore completes.
    /// </summary>
    private static bool assetsChecked;
}
