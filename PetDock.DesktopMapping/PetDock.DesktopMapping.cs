/*
 * Hides chosen items that sit directly in a desktop folder by setting their Hidden attribute, and
 * keeps a durable journal so each hidden item can be unhidden later, even by a later run. Requests
 * arrive as JSON lines on standard input ("sync" with the full wanted path set, or "release-drag"
 * for one path), and each request gets exactly one JSON reply line. Before serving anything, Main
 * replays the journal through Recover, so state left by an earlier run is undone first. Items are
 * identified by volume, file index and creation time, so a file that was swapped under the same
 * name is never unhidden or rehidden by mistake. Icon positions and Explorer's hidden-items
 * setting are handled by a sibling layout executable, privileged items go through
 * DesktopAccessWire, and a timer re-audits state and restores everything once the parent process
 * exits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// All state is static, and gate serializes access to it. Only one process per data directory runs
/// at a time, because Main holds guard.lock exclusively.
/// </summary>
internal static class DesktopMapping {
    /// <summary>
    /// Saved desktop icon coordinates. ParsePositions only accepts values within plus or minus
    /// 1,000,000.
    /// </summary>
    private sealed class Position {
        public int x { get; set; }
        public int y { get; set; }
    }
    /// <summary>
    /// One journal record. The lower-case property names become the JSON keys that
    /// JavaScriptSerializer writes to recovery.json. identity has the form
    /// "volumeSerial:indexHigh:indexLow:creationHigh:creationLow". volumeId is only filled for
    /// non-privileged entries.
    /// </summary>
    private sealed class Entry {
        public string path { get; set; }
        public string identity { get; set; }
        public string volumeId { get; set; }
        public bool privileged { get; set; }
        public Position position { get; set; }
    }
    /// <summary>
    /// Shape of one request line read from standard input.
    /// </summary>
    private sealed class Request {
        public string action { get; set; }
        public string[] paths { get; set; }
    }
    /// <summary>
    /// Content of visibility.json: Explorer's Hidden value before this process changed it.
    /// </summary>
    private sealed class Visibility {
        public int original { get; set; }
    }
    /// <summary>
    /// Mirrors the Win32 BY_HANDLE_FILE_INFORMATION layout field for field, so the field order must
    /// not change. volume is the volume serial number, and indexHigh/indexLow form the file index.
    /// </summary>
    private struct Info {
        public uint attributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME creation;
        public System.Runtime.InteropServices.ComTypes.FILETIME access;
        public System.Runtime.InteropServices.ComTypes.FILETIME write;
        public uint volume;
        public uint sizeHigh;
        public uint sizeLow;
        public uint links;
        public uint indexHigh;
        public uint indexLow;
    }

    /// <summary>
    /// Disposition 3 passed by callers is OPEN_EXISTING, so a missing path fails instead of
    /// creating a file.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security,
        uint disposition, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out Info info);

    /// <summary>
    /// Callers pass flags 9, which asks for the opened name with a GUID volume prefix; VolumeId
    /// parses that form.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetFinalPathNameByHandle(SafeFileHandle handle,
        StringBuilder path, uint capacity, uint flags);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern void SHChangeNotify(uint change, uint flags, string first, IntPtr second);

    /// <summary>
    /// Backup semantics allows a directory to be opened as a handle. The reparse flag opens a link
    /// itself rather than its target.
    /// </summary>
    private const uint BackupSemantics = 0x02000000;
    private const uint OpenReparsePoint = 0x00200000;
    /// <summary>
    /// FILE_WRITE_ATTRIBUTES: the only right needed to toggle Hidden, so opening with it tests
    /// whether the attribute can be changed.
    /// </summary>
    private const uint WriteAttributesAccess = 0x100;
    private const uint SHCNE_ATTRIBUTES = 0x800;
    private const uint SHCNF_PATHW = 0x0005;
    /// <summary>
    /// With the flush flag, SHChangeNotify returns only after the shell has processed the
    /// notification.
    /// </summary>
    private const uint SHCNF_FLUSH = 0x1000;

    private static readonly JavaScriptSerializer json = new JavaScriptSerializer();
    /// <summary>
    /// Taken by both the request loop and the timer callback, so a sync and an audit never
    /// interleave.
    /// </summary>
    private static readonly object gate = new object();
    /// <summary>
    /// In-memory copy of the journal. Each add or remove is followed by Persist, and is undone in
    /// memory if persisting throws.
    /// </summary>
    private static List<Entry> entries = new List<Entry>();
    /// <summary>
    /// Counts timer ticks while the parent is alive; every second tick runs the full visibility
    /// audit.
    /// </summary>
    private static int audits;
    /// <summary>
    /// Message of the last failed Recover, shown to the client in the startup failure reply.
    /// </summary>
    private static string recoveryError;
    private static string directory;
    private static string journal;
    private static string desktop;
    private static string commonDesktop;
    /// <summary>
    /// Once set, new requests are rejected and the timer only retries recovery.
    /// </summary>
    private static bool quitting;
    private static StreamReader input;
    private static StreamWriter output;
    /// <summary>
    /// Up to 160 characters of stderr from the last check-hidden probe, used in VerifyHidden's
    /// error text.
    /// </summary>
    private static string visibilityError;

    /// <summary>
    /// Returns a message when a particular third-party desktop organizer is running, matched by
    /// process name and by the company string in its module's version info; otherwise returns null.
    /// Processes whose main module cannot be read are skipped by the empty catch, and each Process
    /// object is disposed.
    /// </summary>
    private static string DesktopConflict() {
        foreach (var process in Process.GetProcessesByName("DesktopMgr64"))
            using (process) {
                try {
                    if ((process.MainModule.FileVersionInfo.CompanyName ?? "").IndexOf("Tencent", StringComparison.OrdinalIgnoreCase) >= 0)
                        return "检测到腾讯桌面整理正在接管桌面图标。请先退出腾讯桌面整理，再启用 PETDOCK 桌面映射；Windows 隐藏设置不能控制腾讯的独立图标层。";
                } catch { }
            }
        return null;
    }

    /// <summary>
    /// Gets the path in \\?\Volume{GUID}\... form. If 512 characters is too small, the call returns
    /// the needed size, so the buffer grows once and the call is retried (only for sizes under
    /// 32768). Returns the GUID in "D" format, or null when the call fails or the name is in
    /// another form.
    /// </summary>
    private static string VolumeId(SafeFileHandle handle) {
        var path = new StringBuilder(512);
        var length = GetFinalPathNameByHandle(handle, path, (uint)path.Capacity, 9);
        if (length >= path.Capacity && length < 32768) {
            path.EnsureCapacity((int)length + 1);
            length = GetFinalPathNameByHandle(handle, path, (uint)path.Capacity, 9);
        }
        if (length == 0 || length >= path.Capacity) return null;
        var value = path.ToString();
        // The prefix "\\?\Volume{" is 11 characters and a "D" GUID is 36, so prefixLength is 47.
        // The value must have '}' at index 47 and '\' at index 48, and the GUID is the 36
        // characters starting at index 11.
        var prefixLength = @"\\?\Volume{".Length + Guid.Empty.ToString("D").Length;
        Guid id;
        if (value.Length > prefixLength + 1 && value.StartsWith(@"\\?\Volume{", StringComparison.OrdinalIgnoreCase) &&
            value[prefixLength] == '}' && value[prefixLength + 1] == '\\' &&
            Guid.TryParseExact(value.Substring(@"\\?\Volume{".Length, prefixLength - @"\\?\Volume{".Length), "D", out id))
            return id.ToString("D");
        return null;
    }

    /// <summary>
    /// Opens with zero access rights, since only metadata is read, and opens a link itself rather
    /// than its target. Throws IOException when the item cannot be opened or queried. The volume
    /// GUID is read only on request, because it costs another API call.
    /// </summary>
    private static string ReadIdentity(string path, bool readVolumeId, out string volumeId) {
        using (var handle = CreateFile(path, 0, (uint)(FileShare.ReadWrite | FileShare.Delete),
                   IntPtr.Zero, 3, BackupSemantics | OpenReparsePoint, IntPtr.Zero)) {
            Info info;
            if (handle.IsInvalid || !GetFileInformationByHandle(handle, out info)) throw new IOException("Cannot identify desktop entry");
            volumeId = readVolumeId ? VolumeId(handle) : null;
            return info.volume + ":" + info.indexHigh + ":" + info.indexLow + ":" +
                   info.creation.dwHighDateTime + ":" + info.creation.dwLowDateTime;
        }
    }

    private static string Identity(string path) {
        string ignored;
        return ReadIdentity(path, false, out ignored);
    }

    /// <summary>
    /// Only non-privileged entries that recorded a volume GUID are compared by GUID; all others are
    /// compared by the exact identity string.
    /// </summary>
    private static bool HasStableVolume(Entry entry) {
        return !entry.privileged && !string.IsNullOrEmpty(entry.volumeId);
    }

    /// <summary>
    /// Compares everything from the first colon on (file index and creation time) and ignores the
    /// volume serial. For example, "7:0:5:1:2" and "9:0:5:1:2" match. A null or malformed saved
    /// value never matches.
    /// </summary>
    private static bool SameFileRecord(string saved, string current) {
        var savedFileSeparator = (saved ?? "").IndexOf(':');
        var currentFileSeparator = current.IndexOf(':');
        return savedFileSeparator > 0 && currentFileSeparator > 0 &&
               string.Equals(saved.Substring(savedFileSeparator), current.Substring(currentFileSeparator),
                   StringComparison.Ordinal);
    }

    /// <summary>
    /// For stable-volume entries the volume GUID stands in for the serial number, so a changed
    /// serial on the same GUID still matches. Otherwise the full identity string must be equal.
    /// </summary>
    private static bool MatchesIdentity(Entry entry, string current, string volumeId) {
        if (!HasStableVolume(entry)) return entry.identity == current;
        return string.Equals(volumeId, entry.volumeId, StringComparison.OrdinalIgnoreCase) &&
               SameFileRecord(entry.identity, current);
    }

    /// <summary>
    /// Reads the current identity itself, so it throws IOException when the path no longer opens.
    /// </summary>
    private static bool MatchesIdentity(Entry entry) {
        if (!HasStableVolume(entry)) return Identity(entry.path) == entry.identity;
        string volumeId;
        return MatchesIdentity(entry, ReadIdentity(entry.path, true, out volumeId), volumeId);
    }

    /// <summary>
    /// A plain case-insensitive string comparison, so callers must pass a full path for the parent
    /// folder. The common desktop is only checked when the system reports one.
    /// </summary>
    private static bool DesktopParent(string parent) {
        return string.Equals(parent, desktop, StringComparison.OrdinalIgnoreCase) ||
               (!string.IsNullOrEmpty(commonDesktop) &&
                string.Equals(parent, commonDesktop, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Accepts only rooted paths whose parent is a desktop folder and that contain no line breaks,
    /// because paths are later written one per line into files for the layout helper. It then walks
    /// every ancestor up to the root and rejects any reparse point. GetAttributes throws if any
    /// part of the path is missing.
    /// </summary>
    private static void Validate(string path) {
        if (!Path.IsPathRooted(path) ||
            !DesktopParent(Path.GetDirectoryName(Path.GetFullPath(path))) ||
            path.IndexOfAny(new[] { '\r', '\n' }) >= 0)
            throw new IOException("Only direct desktop items can be mapped");
        for (var current = path; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Linked paths are not supported");
    }

    /// <summary>
    /// Probes write-attribute access. Error 5 (access denied) gets a message about needing
    /// administrator rights; any other error code is included in the message.
    /// </summary>
    private static void RequireWritable(string path) {
        using (var handle = CreateFile(path, WriteAttributesAccess,
                   (uint)(FileShare.ReadWrite | FileShare.Delete), IntPtr.Zero, 3,
                   BackupSemantics | OpenReparsePoint, IntPtr.Zero)) {
            if (handle.IsInvalid) {
                var error = Marshal.GetLastWin32Error();
                if (error == 5)
                    throw new IOException("没有修改桌面原项隐藏属性的权限；公共桌面项目可能需要管理员授权，原文件未移动");
                throw new IOException("无法修改桌面原项属性（Windows " + error + "），原文件未移动");
            }
        }
    }

    private static bool IsCommonDesktop(string path) {
        return !string.IsNullOrEmpty(commonDesktop) &&
               string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)), commonDesktop,
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when the current token is in the local Administrators role.
    /// </summary>
    private static bool IsElevated() {
        using (var identity = WindowsIdentity.GetCurrent())
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Decides whether hiding must go through the privileged service. Common-desktop items are
    /// always routed to it when this process is elevated. Otherwise a write-attribute open is
    /// tried: success means no service is needed, access denied means the service is needed, and
    /// any other error throws. The service is pinged before true is returned, so it is contacted
    /// before an entry is recorded as privileged.
    /// </summary>
    private static bool NeedsService(string path) {
        if (IsCommonDesktop(path) && IsElevated()) {
            DesktopAccessWire.Call("ping", null, null);
            return true;
        }
        using (var handle = CreateFile(path, WriteAttributesAccess,
                   (uint)(FileShare.ReadWrite | FileShare.Delete), IntPtr.Zero, 3,
                   BackupSemantics | OpenReparsePoint, IntPtr.Zero)) {
            if (!handle.IsInvalid) return false;
            var error = Marshal.GetLastWin32Error();
            if (error != 5) throw new IOException("无法修改桌面原项属性（Windows " + error + "），原文件未移动");
        }
        DesktopAccessWire.Call("ping", null, null);
        return true;
    }

    /// <summary>
    /// Serializes the whole entry list into a uniquely named temporary file, writes it through and
    /// flushes it to disk, then passes it to DesktopRecoveryJournal.Commit to take the journal's
    /// place. The temporary file is cleaned up in finally whether or not the commit succeeded.
    /// </summary>
    private static void Persist() {
        var temporary = journal + ".tmp-" + Guid.NewGuid().ToString("N");
        var data = Encoding.UTF8.GetBytes(json.Serialize(entries));
        try {
            using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) {
                output.Write(data, 0, data.Length);
                output.Flush(true);
            }
            DesktopRecoveryJournal.Commit(temporary, journal);
        } finally {
            DesktopRecoveryJournal.CleanTemporary(temporary);
        }
    }

    /// <summary>
    /// If persisting fails, the entry is put back so memory matches the journal. It is re-added at
    /// the end of the list, not at its old position.
    /// </summary>
    private static void RemoveEntry(Entry entry) {
        entries.Remove(entry);
        try { Persist(); }
        catch { entries.Add(entry); throw; }
    }

    private static void Notify(string path) {
        SHChangeNotify(SHCNE_ATTRIBUTES, SHCNF_PATHW | SHCNF_FLUSH, path, IntPtr.Zero);
    }

    /// <summary>
    /// Runs the layout helper up to 5 times, pausing 400 ms after each non-zero exit. A run that
    /// takes longer than 30 s is killed and throws at once, without a retry. The fifth non-zero
    /// exit throws. The argument is always quoted, even when empty.
    /// </summary>
    private static void Layout(string action, string argument = "") {
        for (var attempt = 0; attempt < 5; attempt++) {
            var psi = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PetDock.DesktopLayout.exe"), action + " \"" + argument + "\"") {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using (var process = Process.Start(psi)) {
                if (!process.WaitForExit(30000)) {
                    process.Kill();
                    process.WaitForExit();
                    throw new IOException("Desktop layout timeout (" + action + ")");
                }
                if (process.ExitCode == 0) break;
                if (attempt == 4) throw new IOException("Desktop layout operation failed (" + action + ", " + process.ExitCode + ")");
            }
            Thread.Sleep(400);
        }
    }

    /// <summary>
    /// Returns the helper's stdout, or "" on a 3 s timeout, a non-zero exit, or a failure to start;
    /// callers treat "" as "no data". Stdout is read asynchronously before waiting, so a full
    /// output pipe cannot stall the child.
    /// </summary>
    private static string ReadLayout(string action, string argument = "") {
        var psi = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PetDock.DesktopLayout.exe"),
            action + (argument.Length == 0 ? "" : " \"" + argument + "\"")) {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
            StandardOutputEncoding = new UTF8Encoding(false)
        };
        try {
            using (var process = Process.Start(psi)) {
                var output = process.StandardOutput.ReadToEndAsync();
                if (!process.WaitForExit(3000)) { process.Kill(); process.WaitForExit(); return ""; }
                return process.ExitCode == 0 ? output.Result : "";
            }
        } catch (IOException) { return ""; } catch (Win32Exception) { return ""; } catch (UnauthorizedAccessException) { return ""; }
    }

    /// <summary>
    /// Writes the rows to a uniquely named UTF-8 file without a BOM, passes that file's path to the
    /// helper, and deletes the file in finally. File or launch errors yield "".
    /// </summary>
    private static string PositionCommand(string action, IEnumerable<string> rows) {
        var file = Path.Combine(directory, "positions-" + Guid.NewGuid().ToString("N") + ".txt");
        try {
            using (var stream = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                foreach (var row in rows) writer.WriteLine(row);
            return ReadLayout(action, file);
        } catch (IOException) {
            return "";
        } catch (Win32Exception) {
            return "";
        } catch (UnauthorizedAccessException) {
            return "";
        } finally {
            DesktopRecoveryJournal.CleanTemporary(file);
        }
    }

    /// <summary>
    /// Each row is "index\tx\ty", where index points into paths. Malformed rows, indexes out of
    /// range and coordinates beyond plus or minus 1,000,000 are dropped, and a later row for the
    /// same index overwrites an earlier one. Example: for paths [a, b], the row "1\t120\t-40" maps
    /// b to (120, -40).
    /// </summary>
    private static Dictionary<string, Position> ParsePositions(string[] paths, string response) {
        var result = new Dictionary<string, Position>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in response.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
            var parts = row.Split('\t');
            int index, x, y;
            if (parts.Length == 3 && int.TryParse(parts[0], out index) && index >= 0 && index < paths.Length &&
                int.TryParse(parts[1], out x) && int.TryParse(parts[2], out y) &&
                x >= -1000000 && x <= 1000000 && y >= -1000000 && y <= 1000000)
                result[paths[index]] = new Position { x = x, y = y };
        }
        return result;
    }

    private static Dictionary<string, Position> CapturePositions(string[] paths) {
        // Skips the helper entirely when there is nothing to capture.
        return ParsePositions(paths, paths.Length == 0 ? "" : PositionCommand("get-positions", paths));
    }

    /// <summary>
    /// Puts just-unhidden items back at their saved coordinates. Each row is "x\ty\tpath", or
    /// "\t\tpath" when no position was saved. A blank line follows, then the layout captured before
    /// the restore. Items that fail validation, were replaced, or are still hidden are left out,
    /// and per-item IO or access errors are swallowed so one bad item does not block the others.
    /// The helper's reply is ignored.
    /// </summary>
    private static void RepositionRestored(List<Entry> restored, string before) {
        if (restored.Count == 0) return;
        var rows = new List<string>();
        foreach (var entry in restored) {
            try {
                Validate(entry.path);
                if (!MatchesIdentity(entry) || (File.GetAttributes(entry.path) & FileAttributes.Hidden) != 0) continue;
                rows.Add(entry.position == null ? "\t\t" + entry.path :
                    string.Format(CultureInfo.InvariantCulture, "{0}\t{1}\t{2}", entry.position.x, entry.position.y, entry.path));
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        if (rows.Count > 0) PositionCommand("restore-positions", rows.Concat(new[] { "" })
            .Concat(before.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)));
    }

    /// <summary>
    /// Reads Explorer's Hidden value, where 1 shows hidden items and 2 hides them. A missing key or
    /// value reads as 1.
    /// </summary>
    private static int HiddenSetting() {
        using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                   @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced"))
            return Convert.ToInt32(key == null ? 1 : key.GetValue("Hidden", 1));
    }

    private static string VisibilityFile {
        get { return Path.Combine(directory, "visibility.json"); }
    }

    /// <summary>
    /// Makes Explorer hide hidden items, which is what turns the Hidden attribute into invisibility
    /// on the desktop. Values other than 1 or 2 are refused rather than changed. When the value is
    /// 1, visibility.json is written only if it does not exist yet, so the first original value
    /// survives repeated calls. The helper then sets the value, and the result is re-read to
    /// confirm it is now 2.
    /// </summary>
    private static void EnsureVisibility() {
        var original = HiddenSetting();
        if (original != 1 && original != 2) throw new IOException("Windows 隐藏项目设置异常，未自动更改");
        if (original == 2) return;
        if (original == 1 && !File.Exists(VisibilityFile)) {
            var data = Encoding.UTF8.GetBytes(json.Serialize(new Visibility { original = original }));
            using (var output = new FileStream(VisibilityFile, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) {
                output.Write(data, 0, data.Length);
                output.Flush(true);
            }
        }
        Layout("hidden", "0");
        if (HiddenSetting() != 2) throw new IOException("Windows 隐藏项目设置未更新，已保留恢复记录");
    }

    /// <summary>
    /// Writes every mapped path to visible-targets.txt and runs the helper's check-hidden action;
    /// its exit code is the result. VerifyHidden treats 0 as all hidden, 1 as still visible, and
    /// anything else as unreadable. A probe that exceeds 10 s is killed and reported as 2 with
    /// "probe-timeout".
    /// </summary>
    private static int ReadVisibility() {
        var targets = Path.Combine(directory, "visible-targets.txt");
        File.WriteAllLines(targets, entries.Select(entry => entry.path), new UTF8Encoding(false));
        var psi = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PetDock.DesktopLayout.exe"),
            "check-hidden \"" + targets + "\"") {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true
        };
        using (var process = Process.Start(psi)) {
            if (!process.WaitForExit(10000)) {
                process.Kill();
                process.WaitForExit();
                visibilityError = "probe-timeout";
                return 2;
            }
            var error = process.StandardError.ReadToEnd().Trim();
            visibilityError = error.Length > 160 ? error.Substring(0, 160) : error;
            return process.ExitCode;
        }
    }

    private static bool ActuallyHidden() {
        return ReadVisibility() == 0;
    }

    /// <summary>
    /// Probes up to four times after pauses of 200, 400, 600 and 800 ms. A result of 0 succeeds at
    /// once. A result of 1 triggers repair on the first three attempts only. After the loop, a
    /// final 1 throws a still-visible error, and any other value throws an unreadable-state error
    /// carrying visibilityError or "probe-exit-N". The probe, repair and pause are passed in as
    /// delegates.
    /// </summary>
    private static void VerifyHidden(Func<int> probe, Action repair, Action<int> pause) {
        var state = 2;
        for (var attempt = 0; attempt < 4; attempt++) {
            pause((attempt + 1) * 200);
            state = probe();
            if (state == 0) return;
            if (state == 1 && attempt < 3) repair();
        }
        if (state == 1) throw new IOException("原项仍在桌面显示，映射未确认；请关闭映射恢复后重试");
        throw new IOException("Windows 桌面状态暂不可读，请等待桌面加载完成后重试（" +
            (string.IsNullOrEmpty(visibilityError) ? "probe-exit-" + state : visibilityError) +
            "）；未确认的项目将恢复显示");
    }

    /// <summary>
    /// Does nothing without a record. A record larger than 1024 bytes, one that is a reparse point,
    /// or one holding a value other than 1 or 2 throws. The setting is changed back only when it is
    /// currently 2 and the record says 1, so a value the user has since set to 1 is left alone. The
    /// record is deleted only after success, so a failure leaves it for the next attempt.
    /// </summary>
    private static void RestoreVisibility() {
        if (!File.Exists(VisibilityFile)) return;
        var file = new FileInfo(VisibilityFile);
        if (file.Length > 1024 || (file.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new IOException("隐藏项目设置恢复记录异常");
        var original = json.Deserialize<Visibility>(File.ReadAllText(VisibilityFile));
        if (original == null || (original.original != 1 && original.original != 2))
            throw new IOException("隐藏项目设置恢复记录异常");
        var current = HiddenSetting();
        if (current == 2 && original.original != current) {
            Layout("hidden", original.original == 1 ? "1" : "0");
            if (HiddenSetting() != original.original) throw new IOException("Windows 隐藏项目设置恢复未完成");
        }
        File.Delete(VisibilityFile);
    }

    /// <summary>
    /// Returns true when the path still holds the recorded file. If it does not and the item is
    /// hidden, it throws: either the file record matches but the volume could not be verified, or
    /// the item was replaced. A replaced item that is visible is left untouched: the stale entry's
    /// JSON is kept under superseded as visible-replacement-&lt;64 hex SHA-256&gt;.json, and false
    /// tells the caller to forget the entry.
    /// </summary>
    private static bool OwnsEntry(Entry entry) {
        Validate(entry.path);
        string volumeId;
        var current = ReadIdentity(entry.path, HasStableVolume(entry), out volumeId);
        if (MatchesIdentity(entry, current, volumeId)) return true;
        if ((File.GetAttributes(entry.path) & FileAttributes.Hidden) != 0) {
            var name = Path.GetFileName(entry.path);
            if (SameFileRecord(entry.identity, current))
                throw new IOException("无法核验磁盘卷标识，未修改项目属性：" + name);
            throw new IOException("项目已被替换且仍隐藏，未修改其属性：" + name);
        }
        var data = Encoding.UTF8.GetBytes(json.Serialize(entry));
        string hash;
        using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
        var backupDirectory = Path.Combine(directory, "superseded");
        Directory.CreateDirectory(backupDirectory);
        if ((File.GetAttributes(backupDirectory) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("映射恢复备份目录异常");
        var replacement = Path.Combine(backupDirectory, "visible-replacement-" + hash + ".json");
        // The name is derived from the content, so an existing backup must be byte-identical;
        // otherwise the backup directory is treated as inconsistent.
        if (File.Exists(replacement)) {
            var existing = new FileInfo(replacement);
            if (existing.Length != data.Length ||
                (existing.Attributes & FileAttributes.ReparsePoint) != 0 ||
                !File.ReadAllBytes(replacement).SequenceEqual(data))
                throw new IOException("映射恢复备份记录异常");
        } else {
            using (var output = new FileStream(replacement, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096,
                       FileOptions.WriteThrough)) {
                output.Write(data, 0, data.Length);
                output.Flush(true);
            }
        }
        return false;
    }

    /// <summary>
    /// Returns true only when this call actually unhid the item. Returns false when the item is
    /// gone, replaced, or already visible.
    /// </summary>
    private static bool Restore(Entry entry) {
        var parent = Path.GetDirectoryName(entry.path);
        // A missing item counts as gone only while its parent is still a desktop folder that can
        // be read. If the desktop folder itself is missing, GetAttributes throws, so the entry is
        // not dropped silently.
        try { File.GetAttributes(entry.path); }
        catch (FileNotFoundException) { if (!DesktopParent(parent)) throw; File.GetAttributes(parent); return false; }
        catch (DirectoryNotFoundException) { if (!DesktopParent(parent)) throw; File.GetAttributes(parent); return false; }
        if (!OwnsEntry(entry)) return false;
        var attributes = File.GetAttributes(entry.path);
        if ((attributes & FileAttributes.Hidden) == 0) return false;
        // Privileged entries go to the service with the recorded identity, so the service can
        // check it is the same item.
        if (entry.privileged) DesktopAccessWire.Call("restore", entry.path, entry.identity);
        else {
            try { File.SetAttributes(entry.path, attributes & ~FileAttributes.Hidden); }
            catch (UnauthorizedAccessException) {
                // Retry the single restore through the service before surfacing the denial.
                if (DesktopAccessWire.ServicePid() != 0) {
                    // Falls back to the service only when one is running; a failure there is
                    // reported as the original access denial.
                    try { DesktopAccessWire.Call("restore", entry.path, entry.identity); }
                    catch { throw new UnauthorizedAccessException("对路径“" + entry.path + "”的访问被拒绝。"); }
                } else throw;
            }
        }
        Notify(entry.path);
        return true;
    }

    /// <summary>
    /// Takes exactly one path, matched case-insensitively. It unhides the item and forgets it
    /// without repositioning, so the item stays wherever it is dragged.
    /// </summary>
    private static void ReleaseForDrag(string[] paths) {
        if (paths == null || paths.Length != 1) throw new IOException("Invalid drag release");
        var entry = entries.Find(item => string.Equals(item.path, paths[0], StringComparison.OrdinalIgnoreCase));
        if (entry == null) throw new IOException("Mapping is not active");
        Restore(entry);
        RemoveEntry(entry);
    }

    /// <summary>
    /// The wanted set removes duplicate paths that differ only in case and is capped at 200. The
    /// conflict check runs only when something will be mapped. The pre-restore layout is captured
    /// only when some current entry is about to be dropped. RepositionRestored runs in finally, so
    /// items restored before a failure are still repositioned.
    /// </summary>
    private static void Sync(string[] paths) {
        var wanted = new HashSet<string>(paths ?? new string[0], StringComparer.OrdinalIgnoreCase);
        if (wanted.Count > 200) throw new IOException("Too many mappings");
        if (wanted.Count > 0) {
            var conflict = DesktopConflict();
            if (conflict != null) throw new IOException(conflict);
        }
        var restored = new List<Entry>();
        var before = entries.Any(entry => !wanted.Contains(entry.path)) ? ReadLayout("capture-drop-layout") : "";
        try { Sync(wanted, restored); }
        finally { RepositionRestored(restored, before); }
    }

    /// <summary>
    /// Works in phases. First it restores and forgets unwanted entries. Then it drops wanted
    /// entries whose path now holds another file. Next it checks every wanted path before changing
    /// anything, and then records and hides new items. Finally it verifies the items are hidden, or
    /// puts Explorer's setting back when no mappings remain.
    /// </summary>
    private static void Sync(HashSet<string> wanted, List<Entry> restored) {
        Exception failure = null;
        foreach (var entry in entries.ToArray()) if (!wanted.Contains(entry.path)) {
            // A failed restore skips RemoveEntry, so the entry stays in the journal for the next
            // attempt. The loop keeps going, and the last error is rethrown after it.
            try { if (Restore(entry)) restored.Add(entry); RemoveEntry(entry); }
            catch (Exception error) { failure = error; }
        }
        if (failure != null) throw failure;
        // OwnsEntry throws for a replaced item that is still hidden, which aborts the whole sync
        // before anything new is hidden.
        foreach (var entry in entries.ToArray()) if (wanted.Contains(entry.path) && !OwnsEntry(entry)) RemoveEntry(entry);
        var unmapped = wanted.Where(path => !entries.Any(entry => string.Equals(entry.path, path, StringComparison.OrdinalIgnoreCase))).ToArray();
        var positions = new Dictionary<string, Position>(StringComparer.OrdinalIgnoreCase);
        if (wanted.Count > 0) {
            foreach (var path in wanted) {
                Validate(path);
                // Run in the pre-pass so permission or service problems surface before any item is
                // hidden; the result is discarded here.
                NeedsService(path);
                if (!entries.Any(entry => string.Equals(entry.path, path, StringComparison.OrdinalIgnoreCase)) &&
                    (File.GetAttributes(path) & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.Offline)) != 0)
                    throw new IOException("不能映射已隐藏、系统或离线项目");
            }
            // Positions are captured while the new items are still visible, and only for paths not
            // mapped yet.
            positions = CapturePositions(unmapped);
            EnsureVisibility();
        }
        foreach (var path in wanted) {
            Validate(path);
            var attributes = File.GetAttributes(path);
            var entry = entries.Find(e => string.Equals(e.path, path, StringComparison.OrdinalIgnoreCase));
            if (entry == null) {
                if ((attributes & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.Offline)) != 0)
                    throw new IOException("不能映射已隐藏、系统或离线项目");
                Position position;
                // Stays null when the helper reported no position for this path.
                positions.TryGetValue(path, out position);
                var privileged = NeedsService(path);
                string volumeId;
                // The volume GUID is read only for non-privileged entries, so privileged entries
                // always compare the exact identity string.
                entry = new Entry { path = path, identity = ReadIdentity(path, !privileged, out volumeId),
                    volumeId = volumeId, privileged = privileged, position = position };
                entries.Add(entry);
                // Journaled before hiding, so an interrupted run always leaves a record of
                // anything it hid. If persisting fails, the item stays visible and unrecorded.
                try { Persist(); } catch { entries.Remove(entry); throw; }
            }
            // Checked again right before hiding, for existing entries as well.
            if (!MatchesIdentity(entry)) throw new IOException("Desktop item changed");
            // Privileged entries always send hide, even if already hidden; local entries change
            // attributes only when the Hidden bit is clear.
            if (entry.privileged) DesktopAccessWire.Call("hide", path, entry.identity);
            else if ((attributes & FileAttributes.Hidden) == 0) File.SetAttributes(path, attributes | FileAttributes.Hidden);
            // The shell is only notified when the item goes from visible to hidden.
            if ((attributes & FileAttributes.Hidden) == 0) Notify(path);
        }
        if (entries.Count > 0) VerifyHidden(ReadVisibility, () => Layout("hidden", "0"), Thread.Sleep);
        // With no mappings left, Explorer's hidden-items setting is returned to its recorded
        // value.
        if (entries.Count == 0) RestoreVisibility();
    }

    private static bool Recover() {
        // Syncing to an empty set restores every entry. Failure is recorded and reported as false
        // instead of thrown.
        try { Sync(new string[0]); recoveryError = null; return true; }
        catch (Exception error) { recoveryError = error.Message; return false; }
    }

    /// <summary>
    /// Exit codes: 2 for wrong arguments, 3 for an oversized or invalid journal, 4 when recovery
    /// did not finish, 5 for any setup exception (including guard.lock being held), and 6 when
    /// elevated recovery runs without admin rights.
    /// </summary>
    private static int Main(string[] args) {
        if (args.Length == 1 && args[0] == "desktop-roots") {
            using (var writer = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)))
                writer.Write(json.Serialize(new {
                    current = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    common = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)
                }));
            return 0;
        }
        if (args.Length == 1 && args[0] == "compatibility") {
            using (var writer = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false))) {
                var conflict = DesktopConflict();
                writer.Write(json.Serialize(new { ok = conflict == null, message = conflict }));
            }
            return 0;
        }
        // Relaunches this executable elevated and waits up to two minutes. Native error 1223 means
        // the elevation prompt was cancelled; that is reported with cancelled = true and exit code
        // 0.
        if (args.Length == 2 && args[0] == "--elevate-recover") {
            using (var writer = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)))
                try {
                    var info = new ProcessStartInfo(typeof(DesktopMapping).Assembly.Location,
                        "--recover-elevated \"" + Path.GetFullPath(args[1]) + "\"") {
                        UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden
                    };
                    using (var process = Process.Start(info)) {
                        if (!process.WaitForExit(120000)) {
                            writer.Write(json.Serialize(new { ok = false, message = "管理员恢复超时" }));
                            return 1;
                        }
                        writer.Write(json.Serialize(new { ok = process.ExitCode == 0,
                            message = process.ExitCode == 0 ? null : "管理员恢复未完成（错误码 " + process.ExitCode + "）" }));
                        return process.ExitCode == 0 ? 0 : 1;
                    }
                } catch (Win32Exception error) {
                    var cancelled = error.NativeErrorCode == 1223;
                    writer.Write(json.Serialize(new { ok = false, cancelled = cancelled,
                        message = cancelled ? "已取消管理员授权" : error.Message }));
                    return cancelled ? 0 : 1;
                } catch (Exception error) {
                    writer.Write(json.Serialize(new { ok = false, message = error.Message }));
                    return 1;
                }
        }
        // Elevated one-shot recovery: loads the journal under the same lock and limits as normal
        // mode, then restores everything and exits.
        if (args.Length == 2 && args[0] == "--recover-elevated") {
            if (!IsElevated()) return 6;
            desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            commonDesktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
            directory = Path.GetFullPath(args[1]);
            Directory.CreateDirectory(directory);
            journal = Path.Combine(directory, "recovery.json");
            try {
                using (new FileStream(Path.Combine(directory, "guard.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
                    if (File.Exists(journal)) {
                        if (new FileInfo(journal).Length > 1048576) return 3;
                        entries = json.Deserialize<List<Entry>>(File.ReadAllText(journal));
                        if (entries == null || entries.Count > 200) return 3;
                    }
                    return Recover() ? 0 : 4;
                }
            } catch { return 5; }
        }
        // Normal mode: args[0] is the parent's process ID and args[1] is the data directory.
        if (args.Length != 2) return 2;
        input = new StreamReader(Console.OpenStandardInput(), Encoding.UTF8);
        output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        commonDesktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
        directory = Path.GetFullPath(args[1]);
        Directory.CreateDirectory(directory);
        journal = Path.Combine(directory, "recovery.json");
        try {
            // The lock is held for the whole session. A second instance on the same directory
            // fails to open it and exits with 5.
            using (new FileStream(Path.Combine(directory, "guard.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            using (var parent = Process.GetProcessById(int.Parse(args[0]))) {
                // The journal is capped at 1 MiB and 200 entries, matching the limit Sync
                // enforces.
                if (File.Exists(journal)) {
                    if (new FileInfo(journal).Length > 1048576) return 3;
                    entries = json.Deserialize<List<Entry>>(File.ReadAllText(journal));
                    if (entries == null || entries.Count > 200) return 3;
                }
                // Leftover state must be fully restored before the client is told the helper is
                // ready.
                if (!Recover()) {
                    output.WriteLine(json.Serialize(new { ok = false, message = "上次映射恢复未完成，已保留恢复记录：" + recoveryError }));
                    return 4;
                }
                output.WriteLine("{\"ok\":true}");
                // While the parent is alive, each tick pings the service if any entry is
                // privileged. Every second tick re-syncs the same paths when Explorer's setting is
                // not 2 or the probe finds an item visible. Once the parent is gone, quitting is
                // set and Recover is retried on every tick until it succeeds and the process
                // exits. Exceptions are swallowed so the timer keeps running.
                TimerCallback timerCallback = _ => {
                    try {
                        lock (gate) {
                            if (!quitting && !parent.HasExited) {
                                if (entries.Any(entry => entry.privileged)) DesktopAccessWire.Call("ping", null, null);
                                if (++audits % 2 == 0 && entries.Count > 0 &&
                                    (HiddenSetting() != 2 || !ActuallyHidden()))
                                    Sync(entries.Select(entry => entry.path).ToArray());
                                return;
                            }
                            quitting = true;
                            if (Recover()) Environment.Exit(0);
                        }
                    } catch { }
                };
                // The first tick comes after 500 ms, then one tick every second.
                using (var timer = new Timer(timerCallback, null, 500, 1000)) {
                    string request;
                    try {
                        // Each request is handled under gate, and every request gets exactly one
                        // reply line, even on failure.
                        while ((request = input.ReadLine()) != null) lock (gate) {
                            try {
                                if (quitting) throw new IOException("Recovery in progress");
                                // Requests longer than 262,144 characters are rejected before
                                // deserializing.
                                if (request.Length > 262144) throw new IOException("Invalid request");
                                var value = json.Deserialize<Request>(request);
                                if (value.action == "sync") Sync(value.paths);
                                else if (value.action == "release-drag") ReleaseForDrag(value.paths);
                                else throw new IOException("Invalid action");
                                output.WriteLine("{\"ok\":true}");
                            } catch (Exception error) { output.WriteLine(json.Serialize(new { ok = false, message = error.Message })); }
                        }
                    } catch (IOException) { }
                    // If recovery fails here, the main thread waits forever while the timer keeps
                    // retrying Recover and exits the process once it succeeds.
                    lock (gate) { quitting = true; if (Recover()) return 0; }
                    while (true) Thread.Sleep(1000);
                }
            }
        } catch {
            // Also covers a held lock, a non-numeric process ID, and a parent process that no
            // longer exists.
            return 5;
        }
    }
}
