using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;

/// <summary>
/// Stores one captured loading-screen image per region:gameId key in a single file under local app
/// data. Write produces the file, and Read accepts it while it is fresh, within the size cap and
/// still passes the readiness check.
/// </summary>
internal static class LoadingImageCache {
  internal static string CachePath = Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
    "VelneRel Desktop",
    "loading-image-cache.bin"
  );

  /// <summary>
  /// Returns the cached bytes or null. Null covers a missing file, a file over 20 MiB (20971520
  /// bytes), a file last written more than 90 minutes ago, a different key, and IO, access or
  /// format failures, which are logged as cache-unavailable or cache-invalid instead of being
  /// thrown.
  /// </summary>
  internal static byte[] Read(string region, string gameId) {
    if (!File.Exists(CachePath)) return null;
    try {
      if (new FileInfo(CachePath).Length > 20971520 ||
          DateTime.UtcNow - File.GetLastWriteTimeUtc(CachePath) > TimeSpan.FromMinutes(90)) return null;
      using (var reader = new BinaryReader(File.OpenRead(CachePath))) {
        // The header mirrors Write: an Int32 version of 2, then the length-prefixed key string. A
        // mismatch is treated as a plain miss rather than corruption, so it is not logged.
        if (reader.ReadInt32() != 2 || reader.ReadString() != region + ":" + gameId) return null;
        var length = reader.ReadInt32();
        // The stored length must equal exactly the bytes left after the header, so a truncated or
        // padded file is rejected rather than partially read.
        if (length < 1 || length > 20971520 || reader.BaseStream.Length - reader.BaseStream.Position != length)
          throw new InvalidDataException("Invalid capture cache length");
        var bytes = reader.ReadBytes(length);
        // Decoding into a Bitmap checks that the bytes form an image, since an invalid stream
        // throws ArgumentException, which is caught below. It also lets the readiness check run
        // again on the cached frame.
        using (var stream = new MemoryStream(bytes))
        using (var bitmap = new Bitmap(stream)) {
          if (!LoadingReadiness.IsReady(bitmap, new Dictionary<string, object>()))
            throw new InvalidDataException("Cached frame is not a loading screen");
        }
        return bytes;
      }
    } catch (IOException e) {
      Program.GameLog("capture-state", new Pair<string, string>("cache-unavailable", e.GetType().Name));
      return null;
    } catch (UnauthorizedAccessException e) {
      Program.GameLog("capture-state", new Pair<string, string>("cache-unavailable", e.GetType().Name));
      return null;
    } catch (Exception e) when (e is ArgumentException || e is InvalidDataException || e is FormatException) {
      Program.GameLog("capture-state", new Pair<string, string>("cache-invalid", e.GetType().Name));
      return null;
    }
  }

  /// <summary>
  /// The data goes to a .tmp sibling first, so partly written bytes exist only there until the
  /// writer is closed and the file is swapped in.
  /// </summary>
  internal static void Write(string region, string gameId, byte[] image) {
    if (image.Length > 20971520) throw new InvalidDataException("Capture cache size exceeded");
    Directory.CreateDirectory(Path.GetDirectoryName(CachePath));
    using (var writer = new BinaryWriter(File.Create(CachePath + ".tmp"))) {
      writer.Write(2);
      writer.Write(region + ":" + gameId);
      writer.Write(image.Length);
      writer.Write(image);
    }
    // File.Replace needs an existing destination, hence the Move branch on the first write.
    if (File.Exists(CachePath)) {
      File.Replace(CachePath + ".tmp", CachePath, null);
    } else {
      File.Move(CachePath + ".tmp", CachePath);
    }
  }
}

/// <summary>
/// Decides whether a window's process matches the process listening on local port 2999, caching the
/// answer for one second per window process. It records both processes in the evidence dictionary.
/// </summary>
internal sealed class CaptureProcessBinding {
  private readonly object gate = new object();
  /// <summary>
  /// checkedUtc, checkedProcess, last and compatible form one cached result, read and written only
  /// inside lock(gate).
  /// </summary>
  private DateTime checkedUtc;
  private uint checkedProcess;
  private Dictionary<string, object> last;
  private bool compatible;
  [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);
  [DllImport("iphlpapi.dll")]
  private static extern uint GetExtendedTcpTable(
    IntPtr table, ref int size, bool sort, int family, int tableClass, uint reserved
  );
  [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr OpenProcess(uint access, bool inherit, uint process);
  [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
  private static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder name, ref uint length);
  [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
  [DllImport("kernel32.dll", SetLastError = true)]
  private static extern bool GetProcessTimes(
    IntPtr process, out long created, out long exited, out long kernel, out long user
  );
  [DllImport("advapi32.dll", SetLastError = true)]
  private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
  [DllImport("advapi32.dll", SetLastError = true)]
  private static extern bool GetTokenInformation(IntPtr token, int kind, IntPtr buffer, int length, out int needed);
  [DllImport("advapi32.dll")] private static extern IntPtr GetSidSubAuthorityCount(IntPtr sid);
  [DllImport("advapi32.dll")] private static extern IntPtr GetSidSubAuthority(IntPtr sid, uint index);

  /// <summary>
  /// A window process is required, and an unknown API owner (0) is tolerated, but a known owner
  /// must match. For example, (1200, 0) gives true, (1200, 1300) gives false, and (0, 5) gives
  /// false.
  /// </summary>
  internal static bool Compatible(uint windowProcess, uint apiProcess) {
    return windowProcess != 0 && (apiProcess == 0 || windowProcess == apiProcess);
  }

  internal bool Matches(IntPtr window, Dictionary<string, object> evidence) {
    uint windowProcess = 0;
    // A zero window or failed lookup leaves windowProcess at 0, which Compatible rejects.
    if (window != IntPtr.Zero) GetWindowThreadProcessId(window, out windowProcess);
    lock (gate) {
      // Recomputes when nothing is cached, the window's process changed, or the cached result is
      // one second old or more.
      if (last == null || checkedProcess != windowProcess || DateTime.UtcNow - checkedUtc >= TimeSpan.FromSeconds(1)) {
        checkedUtc = DateTime.UtcNow;
        checkedProcess = windowProcess;
        int apiError;
        uint apiProcess = ApiOwner(2999, out apiError);
        // Error 183 from ApiOwner means two different PIDs listen on the port; the check then
        // fails even though apiProcess is 0.
        compatible = apiError != 183 && Compatible(windowProcess, apiProcess);
        last = new Dictionary<string, object> {
          { "windowProcessId", windowProcess }, { "apiProcessId", apiProcess }, { "apiOwnerError", apiError },
          { "apiOwnerVerified", apiProcess != 0 && apiProcess == windowProcess },
          { "compatible", compatible },
          { "windowProcess", Describe(windowProcess) },
          { "helperProcess", Describe((uint)Process.GetCurrentProcess().Id) }
        };
      }
      // The same dictionary instance is handed out on every call until the next refresh.
      if (evidence != null) evidence["processBinding"] = last;
      return compatible;
    }
  }

  internal static uint ApiOwner(int targetPort, out int error) {
    int size = 0;
    // This first call with a null buffer only asks for the size, using family 2 (AF_INET) and
    // class 3 (owner-PID listener table). Anything but ERROR_INSUFFICIENT_BUFFER (122), or a size
    // outside 4 bytes to 4 MiB, ends the search.
    error = (int)GetExtendedTcpTable(IntPtr.Zero, ref size, false, 2, 3, 0);
    if (error != 122 || size < 4 || size > 4194304) return 0;
    IntPtr table = Marshal.AllocHGlobal(size);
    try {
      error = (int)GetExtendedTcpTable(table, ref size, false, 2, 3, 0);
      if (error != 0) return 0;
      int count = Marshal.ReadInt32(table);
      // The table is a 4-byte count followed by 24-byte rows, so the count may not exceed what the
      // buffer holds. For example, a size of 52 allows (52-4)/24 = 2 rows.
      if (count < 0 || count > (size - 4) / 24) { error = 13; return 0; }
      uint ownerProcess = 0;
      for (int i = 0; i < count; i++) {
        IntPtr row = IntPtr.Add(table, 4 + i * 24);
        // Row offsets are 4 for the local address, 8 for the local port and 20 for the owning PID.
        int local = Marshal.ReadInt32(row, 4);
        int port = Marshal.ReadInt32(row, 8);
        // The port sits in network byte order in the low 16 bits. For example, 2999 is read as
        // 0xB70B and swapped back to 0x0BB7.
        port = ((port & 0xff) << 8) | ((port >> 8) & 0xff);
        if (port != targetPort || (local != 0 && local != 0x0100007f)) continue;
        uint pid = (uint)Marshal.ReadInt32(row, 20);
        if (ownerProcess != 0 && ownerProcess != pid) { error = 183; return 0; }
        ownerProcess = pid;
      }
      return ownerProcess;
    } finally { Marshal.FreeHGlobal(table); }
  }

  /// <summary>
  /// Builds a best-effort description with the image name, the round-trip start time and the
  /// integrity RID. A failed step stores its Win32 error under its own key, and later steps still
  /// run unless the token cannot be opened.
  /// </summary>
  internal static Dictionary<string, object> Describe(uint processId) {
    var result = new Dictionary<string, object> { { "id", processId } };
    if (processId == 0) return result;
    // 0x1000 is PROCESS_QUERY_LIMITED_INFORMATION, which is sufficient for the name, times and
    // token queries.
    IntPtr process = OpenProcess(0x1000, false, processId);
    if (process == IntPtr.Zero) {
      result["queryError"] = Marshal.GetLastWin32Error();
      return result;
    }
    try {
      // length counts characters and is updated in place to the length of the returned name.
      uint length = 1024;
      var name = new StringBuilder((int)length);
      if (QueryFullProcessImageName(process, 0, name, ref length)) result["imageName"] = Path.GetFileName(name.ToString());
      else result["imageNameError"] = Marshal.GetLastWin32Error();
      long created;
      long exited;
      long kernel;
      long user;
      if (GetProcessTimes(process, out created, out exited, out kernel, out user)) result["startedUtc"] = DateTime.FromFileTimeUtc(created).ToString("O");
      else result["timeError"] = Marshal.GetLastWin32Error();
      IntPtr token;
      if (!OpenProcessToken(process, 0x0008, out token)) { result["tokenError"] = Marshal.GetLastWin32Error(); return result; }
      try {
        int needed;
        // This size probe with class 25 (TokenIntegrityLevel) is expected to fail and only fill
        // needed, which is then capped at 64 KiB.
        GetTokenInformation(token, 25, IntPtr.Zero, 0, out needed);
        if (needed <= 0 || needed > 65536) { result["integrityError"] = Marshal.GetLastWin32Error(); return result; }
        IntPtr buffer = Marshal.AllocHGlobal(needed);
        try {
          if (!GetTokenInformation(token, 25, buffer, needed, out needed)) { result["integrityError"] = Marshal.GetLastWin32Error(); return result; }
          // TOKEN_MANDATORY_LABEL begins with a SID pointer, and the last sub-authority of that
          // SID is the integrity level RID.
          IntPtr sid = Marshal.ReadIntPtr(buffer);
          byte count = Marshal.ReadByte(GetSidSubAuthorityCount(sid));
          if (count > 0) result["integrityLevel"] = Marshal.ReadInt32(GetSidSubAuthority(sid, count - 1u));
        } finally { Marshal.FreeHGlobal(buffer); }
      } finally { CloseHandle(token); }
    } finally { CloseHandle(process); }
    return result;
  }
}
