/*
 * Drives the desktop mapping program under mono against a throwaway home whose Desktop folder
 * holds one file, checking its one-shot commands and a line-based session over standard input and
 * output. A session is started with this test process's id and a state folder, must answer a ready
 * line, then takes one JSON request per line. Closing its input, or a later elevated recovery run
 * after a kill, must leave the recovery journal empty and the registry Hidden setting back at 1.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

public class DesktopMappingTests {
    readonly string home = Programs.TempFolder();
    readonly string state;
    readonly string item;

    public DesktopMappingTests() {
        state = Path.Combine(home, "state");
        item = Path.Combine(home, "Desktop", "note.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(item)!);
        File.WriteAllText(item, "note");
    }

    // Explorer's "Hidden" setting as the stand-in keeps it in the user's registry hive under mono.
    int HiddenSetting() {
        // Mono keeps the current user's hive under HOME in lowercased folders; the regex takes the
        // Hidden value's integer, and int.Parse throws if no such value is found, since the group
        // is then empty.
        var values = Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/explorer/advanced/values.xml");
        return int.Parse(Regex.Match(File.ReadAllText(values), @"name=""Hidden""\s+type=""int"">(\d+)<").Groups[1].Value);
    }

    string Journal() => File.ReadAllText(Path.Combine(state, "recovery.json"));

    Process StartSession() {
        var session = Programs.Start("PetDock.DesktopMapping.exe", home, new Dictionary<string, string>(),
            Environment.ProcessId.ToString(), state);
        // The first output line must be exactly this ready reply before any request is sent.
        Assert.Equal("{\"ok\":true}", Programs.ReadLine(session));
        return session;
    }

    /// <summary>
    /// Each request is one serialized line and gets one reply line, which ReadLine waits up to 60
    /// seconds for.
    /// </summary>
    static string Send(Process session, object request) {
        session.StandardInput.WriteLine(JsonSerializer.Serialize(request));
        return Programs.ReadLine(session);
    }

    // A sync of a desktop item journals it and switches hidden items off; Mono cannot set the Hidden
    // attribute on Linux, so the item is still shown and the sync answers so.
    void SyncItem(Process session) {
        Assert.Contains("原项仍在桌面显示", Send(session, new { action = "sync", paths = new[] { item } }));
        Assert.Contains("\"path\":\"" + item + "\"", Journal());
        // A setting of 2 means hidden items are switched off, so the sync has changed it from its
        // default of 1.
        Assert.Equal(2, HiddenSetting());
    }

    [Fact]
    public void DesktopRootsNamesTheUsersDesktop() {
        var (code, output, _) = Programs.Run("PetDock.DesktopMapping.exe", home, "", "desktop-roots");
        Assert.Equal(0, code);
        Assert.Equal(Path.Combine(home, "Desktop"), JsonDocument.Parse(output).RootElement.GetProperty("current").GetString());
    }

    [Fact]
    public void CompatibilityFindsNoConflict() {
        var (code, output, _) = Programs.Run("PetDock.DesktopMapping.exe", home, "", "compatibility");
        Assert.Equal(0, code);
        Assert.Equal("{\"ok\":true,\"message\":null}", output);
    }

    [Fact]
    public void SessionRefusesRequestsOutsideItsRules() {
        using var session = StartSession();
        // This path lies directly in home, not in its Desktop folder, so it is refused;
        // release-drag is refused because no sync has started mapping in this session.
        Assert.Contains("Only direct desktop items can be mapped", Send(session, new { action = "sync", paths = new[] { Path.Combine(home, "note.txt") } }));
        Assert.Contains("Invalid action", Send(session, new { action = "move", paths = new[] { item } }));
        Assert.Contains("Mapping is not active", Send(session, new { action = "release-drag", paths = new[] { item } }));
        session.StandardInput.Close();
        Assert.True(session.WaitForExit(30000));
    }

    [Fact]
    public void ClosingTheSessionRestoresEverything() {
        using var session = StartSession();
        SyncItem(session);
        session.StandardInput.Close();
        Assert.True(session.WaitForExit(60000));
        Assert.Equal(0, session.ExitCode);
        // An emptied journal is the JSON empty array, and the Hidden setting is back at its
        // default.
        Assert.Equal("[]", Journal());
        Assert.Equal(1, HiddenSetting());
    }

    [Fact]
    public void ElevatedRecoveryRestoresAJournalLeftBehind() {
        using (var session = StartSession()) {
            SyncItem(session);
            // Killing the session skips its normal restore, so the journal still lists the item
            // and the Hidden setting stays at 2 until recovery runs.
            session.Kill();
            session.WaitForExit();
        }
        var (code, _, _) = Programs.Run("PetDock.DesktopMapping.exe", home, "", "--recover-elevated", state);
        Assert.Equal(0, code);
        Assert.Equal("[]", Journal());
        Assert.Equal(1, HiddenSetting());
    }
}
