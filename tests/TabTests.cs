/*
 * Tests the scoreboard scan: reading the two team colours from a screenshot, settling close calls
 * with a learnt scoreboard position, and storing moved overlay boxes per viewport.
 * TabLocationTracker changes the scan results passed to its Observe method. OverlayLayout reads
 * and writes its positions file at the given path.
 */
using System.Drawing;
using System.IO;
using Xunit;

public class TabTests
{
    // The scanned part of a 1920 x 1080 client: a dark scoreboard with one pair of team-colour marks.
    static Bitmap Scoreboard(Color left, Color right)
    {
        // The bitmap covers the client area from (384, 54) to (1536, 540), which matches the
        // offset passed to ScanTeamColours below.
        var image = new Bitmap(1152, 486);
        using (Graphics graphics = Graphics.FromImage(image))
        using (var leftMark = new SolidBrush(left))
        using (var rightMark = new SolidBrush(right))
        {
            graphics.Clear(Color.FromArgb(14, 18, 24));
            graphics.FillRectangle(leftMark, 540, 146, 30, 24);
            graphics.FillRectangle(rightMark, 582, 146, 30, 24);
        }
        return image;
    }

    [Fact]
    public void TheScoreboardMarksNameTheTwoTeamsOfTheRound()
    {
        using (Bitmap image = Scoreboard(Color.FromArgb(141, 76, 26), Color.FromArgb(144, 42, 117)))
        {
            TabScanResult scan = OverlayForm.ScanTeamColours(image, new Point(384, 54), new Size(1920, 1080));
            Assert.True(scan.Accepted);
            Assert.Equal("KRUG", scan.Left);
            Assert.Equal("PORO", scan.Right);
        }
        // A left mark painted in the background colour leaves only one team mark, and the scan is
        // refused.
        using (Bitmap image = Scoreboard(Color.FromArgb(14, 18, 24), Color.FromArgb(144, 42, 117)))
            Assert.False(OverlayForm.ScanTeamColours(image, new Point(384, 54), new Size(1920, 1080)).Accepted);
    }

    static TabScanResult Scan(bool accepted, int score, Rectangle bounds, params TabCandidate[] candidates)
    {
        return new TabScanResult { Accepted = accepted, Score = score, Bounds = bounds, Left = "KRUG", Right = "PORO", Candidates = candidates };
    }

    [Fact]
    public void ACloseCallIsSettledByTheLearntScoreboardPlace()
    {
        var tracker = new TabLocationTracker();
        var place = new Rectangle(933, 201, 54, 9);
        var elsewhere = new Rectangle(400, 700, 54, 9);
        var near = new TabCandidate { Left = "RAPTOR", Right = "MINION", Score = 90, Bounds = place };
        var far = new TabCandidate { Left = "KRUG", Right = "PORO", Score = 95, Bounds = elsewhere };
        // The far candidate scores higher, but with no place learnt yet, the close call stays
        // unaccepted.
        TabScanResult early = Scan(false, 95, elsewhere, far, near);
        tracker.Observe(early);
        Assert.False(early.Accepted);
        // Four accepted scans at the same rectangle teach the tracker that place.
        for (int scan = 0; scan < 4; scan++) tracker.Observe(Scan(true, 100, place));
        TabScanResult close = Scan(false, 95, elsewhere, far, near);
        tracker.Observe(close);
        // Once the place is known, the lower-scored candidate sitting there wins, and the
        // higher-scored one is kept as runner-up.
        Assert.True(close.Accepted && close.UsedLocation);
        Assert.Equal("RAPTOR", close.Left);
        Assert.Equal("KRUG", close.RunnerLeft);
    }

    [Fact]
    public void MovedBoxesKeepTheirPlaceUntilThePositionsFileIsDeleted()
    {
        string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        var viewport = new Size(1920, 1080);
        var layout = new OverlayLayout(path);
        layout.Save(2, new Rectangle(842, 477, 236, 126), viewport);
        Assert.Equal(new Rectangle(842, 477, 236, 126), new OverlayLayout(path).Place(2, new Rectangle(0, 609, 236, 126), viewport));
        // At half the viewport every value halves, and 477 / 2 = 238.5 lands on 238.
        Assert.Equal(new Rectangle(421, 238, 118, 63), new OverlayLayout(path).Place(2, new Rectangle(0, 304, 118, 63), new Size(960, 540)));
        Assert.Equal(new Rectangle(0, 357, 236, 126), layout.Place(0, new Rectangle(0, 357, 236, 126), viewport));
        File.Delete(path);
        // ObserveReset notices that the file was deleted, after which the default rectangle comes
        // back.
        Assert.True(layout.ObserveReset());
        Assert.Equal(new Rectangle(0, 609, 236, 126), layout.Place(2, new Rectangle(0, 609, 236, 126), viewport));
        // A malformed positions file makes the constructor throw InvalidDataException.
        File.WriteAllText(path, "[[2,0],null,null,null,null,null,null]");
        Assert.Throws<InvalidDataException>(() => new OverlayLayout(path));
    }
}
