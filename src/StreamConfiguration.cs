/*
 * Keeps which stream overlay parts are enabled and an optional custom layout of eight boxes on a
 * 1920 x 1080 canvas, both read from JSON files in one directory. Refresh reloads both under the
 * lock, Save validates and writes a layout through a temporary file, Reset deletes it, and State
 * merges default boxes, native positions in mirror mode and custom boxes into one snapshot. Every
 * access to settings and custom happens inside gate.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

partial class StreamConfiguration
{
    readonly object gate = new object();
    readonly string directory;
    Dictionary<string, double[]> custom;
    /// <summary>
    /// Default enabled list; it stays in effect when directory is null, because Refresh then
    /// returns before reading anything.
    /// </summary>
    string settings = "player,projections,rounds,mirror";
    internal StreamConfiguration(string directory) { this.directory = directory; Refresh(); }
    /// <summary>
    /// Exact matches on comma-separated names, so an empty settings string splits to one empty
    /// entry and reports false.
    /// </summary>
    internal bool RoundsEnabled { get { lock (gate) return settings.Split(',').Contains("rounds"); } }
    internal void Refresh()
    {
        if (directory == null) return;
        lock (gate)
        {
            // Settings are assigned before the layout is read, so a layout that fails Validate
            // leaves the new settings in place with the previous custom layout.
            settings = ReadSettings(directory);
            string file = Path.Combine(directory, "obs-layout-v1.json");
            custom = File.Exists(file) ? Validate(File.ReadAllText(file)) : null;
        }
    }
    static string ReadSettings(string directory)
    {
        string file = Path.Combine(directory, "stream-settings-v1.json");
        // A missing settings file enables all four parts.
        if (!File.Exists(file)) return "player,projections,rounds,mirror";
        Dictionary<string, bool> values = new JavaScriptSerializer().Deserialize<Dictionary<string, bool>>(File.ReadAllText(file));
        // Names come out in this fixed order, and only those whose value is true; a missing key
        // disables its part and unknown keys are ignored. For example,
        // {"rounds":true,"player":false} yields "rounds".
        return string.Join(",", new[] { "player", "projections", "rounds", "mirror" }.Where(name => values.ContainsKey(name) && values[name]).ToArray());
    }
    static Dictionary<string, double[]> Validate(string json)
    {
        Dictionary<string, double[]> value = new JavaScriptSerializer().Deserialize<Dictionary<string, double[]>>(json);
        string[] ids = new[] { "player", "projections", "round0", "round1", "round2", "round3", "round4", "round5" };
        // Exactly eight entries plus the presence of every id means no extra keys are accepted.
        if (value == null || value.Count != 8 || ids.Any(key => !value.ContainsKey(key))) throw new InvalidDataException("Expected all eight overlay boxes");
        // Each box is [x, y, scale] with base sizes of 440x360 for player, 420x150 for projections
        // and 236x126 for each round. The scale must be 0.5 to 2, and the scaled box must fit the
        // canvas within 0.01. For example, a player box at x 1592 with scale 0.7 reaches 1592 +
        // 440 * 0.7 = 1900, which passes.
        foreach (string id in ids) { double[] box = value[id]; double width = id == "player" ? 440 : id == "projections" ? 420 : 236; double height = id == "player" ? 360 : id == "projections" ? 150 : 126; if (box == null || box.Length != 3 || box.Any(v => double.IsNaN(v) || double.IsInfinity(v)) || box[0] < 0 || box[1] < 0 || box[2] < .5 || box[2] > 2 || box[0] + width * box[2] > 1920.01 || box[1] + height * box[2] > 1080.01) throw new InvalidDataException("Overlay box is outside the 1920 x 1080 canvas"); }
        return value;
    }
    internal void Save(string json)
    {
        // Validation runs before the lock and before any file is touched, so invalid input throws
        // and leaves the stored layout unchanged.
        Dictionary<string, double[]> incoming = Validate(json);
        lock (gate)
        {
            // Hardware shares no coordinate system with a 16:9 OBS source, so mirror mode must not
            // replace an existing native safe-region calibration with canvas rectangles.
            if (settings.Split(',').Contains("mirror") && custom != null) foreach (string id in custom.Keys) if (id != "player") incoming[id] = custom[id];
            string file = Path.Combine(directory, "obs-layout-v1.json");
            // Writing to a .tmp file and then replacing or moving it means readers never see a
            // half-written layout; the encoding omits the byte order mark.
            File.WriteAllText(file + ".tmp", new JavaScriptSerializer().Serialize(incoming), new UTF8Encoding(false));
            if (File.Exists(file)) File.Replace(file + ".tmp", file, null); else File.Move(file + ".tmp", file);
            custom = incoming;
        }
    }
    internal void Reset()
    {
        lock (gate) { File.Delete(Path.Combine(directory, "obs-layout-v1.json")); custom = null; }
    }

    internal object State()
    {
        lock (gate)
        {
        // Default boxes at scale 1, with player at 0.7.
        var boxes = new Dictionary<string, double[]> { { "player", new double[] { 1592, 20, .7 } }, { "projections", new double[] { 20, 910, 1 } } };
        // Rounds form two columns of three: x is 0 or 1684 (1920 - 236), and y steps by 126 from
        // 357. For example, index 4 gives x 1684 and y 357 + 1 * 126 = 483.
        for (int index = 0; index < 6; index++) boxes.Add("round" + index, new double[] { index < 3 ? 0 : 1684, 357 + index % 3 * 126.0, 1 });
        bool mirror = settings.Split(',').Contains("mirror");
        string native = directory == null ? null : Path.Combine(directory, "in-game-overlay-positions-v1.json");
        if (mirror && native != null && File.Exists(native))
        {
            double[][] positions;
            // The share flags let another process keep writing or deleting the file while it is
            // read here.
            using (FileStream stream = new FileStream(native, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader reader = new StreamReader(stream))
                positions = new JavaScriptSerializer().Deserialize<double[][]>(reader.ReadToEnd());
            // Seven entries are expected: indexes 0 to 5 are the round boxes and index 6 is
            // projections, and a null entry keeps its default box.
            if (positions == null || positions.Length != 7) throw new InvalidDataException("Invalid native layout");
            for (int index = 0; index < 7; index++)
            {
                if (positions[index] == null) continue;
                if (positions[index].Length != 2 || positions[index].Any(v => double.IsNaN(v) || double.IsInfinity(v) || v < 0 || v > 1)) throw new InvalidDataException("Invalid native position");
                // Fractions from 0 to 1 are spread over the free space left by the box's base
                // size, at scale 1. For example, 0.5 for a round gives x = 0.5 * 1684 = 842.
                boxes[index == 6 ? "projections" : "round" + index] = new[] { positions[index][0] * (1920 - (index == 6 ? 420 : 236.0)), positions[index][1] * (1080 - (index == 6 ? 150 : 126.0)), 1.0 };
            }
        }
        // In mirror mode only the custom player box overrides; otherwise every custom box replaces
        // its default or native position.
        if (custom != null) foreach (string id in custom.Keys) if (!mirror || id == "player") boxes[id] = custom[id];
            return new { available = true, player = settings.Split(',').Contains("player"), projections = settings.Split(',').Contains("projections"), rounds = settings.Split(',').Contains("rounds"), mirror, boxes, width = 1920, height = 1080 };
        }
    }
}
