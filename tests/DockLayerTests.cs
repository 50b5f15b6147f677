/*
 * Runs the dock layer program against a window list file named by STUB_WINDOWS, one line per
 * window from the top: handle, owning process id, title and flags, where f marks the foreground
 * window and t a topmost one. The tests rewrite and poll that file to check that window 100 is
 * placed above the desktop window 300, becomes topmost while 300 has the focus, and drops back
 * under 200 once 200 takes it.
 */
using Xunit;

public class DockLayerTests {
    readonly string home = Programs.TempFolder();
    readonly string windows;
    readonly string owner = Environment.ProcessId.ToString();

    public DockLayerTests() {
        windows = Path.Combine(home, "windows.txt");
        // Window 100 belongs to this test process, the owner passed to the program; 200 and 300
        // are listed as owned by process 1.
        File.WriteAllText(windows, $"100 {owner} PetDock v\n200 1 Notepad vf\n300 1 Progman v\n");
    }

    // The windows top first, each as its handle, with "t" when topmost.
    string Order() {
        return string.Join(",", File.ReadAllLines(windows).Select(line => line.Split(' '))
            .Select(parts => parts[0] + (parts[3].Contains('t') ? "t" : "")));
    }

    void WaitFor(string order) {
        // Polls up to 50 times at 100 ms, about five seconds, then asserts so a failure shows the
        // last order seen.
        for (var attempt = 0; attempt < 50 && Order() != order; attempt++) Thread.Sleep(100);
        Assert.Equal(order, Order());
    }

    void Foreground(string handle) {
        var lines = File.ReadAllLines(windows).Select(line => line.Split(' ')).Select(parts => {
            parts[3] = parts[3].Replace("f", "") + (parts[0] == handle ? "f" : "");
            return string.Join(' ', parts);
        });
        // Writes a sibling file and moves it over the list, so the program never reads a
        // half-written list.
        File.WriteAllLines(windows + ".new", lines);
        File.Move(windows + ".new", windows, true);
    }

    [Fact]
    public void KeepsTheWindowAboveTheDesktopAndLiftsItWhileTheDesktopHasTheFocus() {
        using var process = Programs.Start("DockLayer.exe", home, new Dictionary<string, string> { ["STUB_WINDOWS"] = windows }, "100", owner);
        Assert.StartsWith("READY POLL", Programs.ReadLine(process));
        Assert.Equal("200,100,300", Order());
        Assert.Contains("PetDock.DesktopSurface=" + owner, File.ReadAllText(windows));
        Foreground("300");
        WaitFor("100t,200,300");
        Foreground("200");
        WaitFor("200,100,300");
        process.StandardInput.Close();
        Assert.True(process.WaitForExit(10000));
        Assert.Equal(0, process.ExitCode);
    }

    [Fact]
    public void RefusesBadArgumentsAndWindowsOfAnotherProcess() {
        var environment = new Dictionary<string, string> { ["STUB_WINDOWS"] = windows };
        // Exit 2 for a non-numeric handle or a missing owner argument, 3 for window 200, whose
        // listed owner is process 1 rather than the given owner.
        foreach (var (arguments, code) in new[] { (new[] { "window", owner }, 2), (new[] { "100" }, 2), (new[] { "200", owner }, 3) }) {
            using var process = Programs.Start("DockLayer.exe", home, environment, arguments);
            Assert.True(process.WaitForExit(30000));
            Assert.Equal(code, process.ExitCode);
        }
    }
}
