/*
 * Starts the built executables from the out folder four levels above the test binaries, under mono
 * with all standard streams redirected and HOME set to a per-test temporary folder. Run feeds the
 * given input, closes it and returns exit code, output and error; Start and ReadLine serve the
 * long-lived sessions the tests talk to line by line.
 */
using System.Diagnostics;
using Xunit;

// Starts the built programs under mono, as the parent app starts them, with HOME a temp folder.
static class Programs {
    static readonly string Folder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../out"));

    public static string TempFolder() {
        var path = Path.Combine(Path.GetTempPath(), "petdock-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static Process Start(string exe, string home, IDictionary<string, string> environment, params string[] arguments) {
        var info = new ProcessStartInfo("mono") {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        info.ArgumentList.Add(Path.Combine(Folder, exe));
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        info.Environment["HOME"] = home;
        foreach (var pair in environment) info.Environment[pair.Key] = pair.Value;
        return Process.Start(info)!;
    }

    public static (int Code, string Output, string Error) Run(string exe, string home, string input, params string[] arguments) {
        using var process = Start(exe, home, new Dictionary<string, string>(), arguments);
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        // Both streams are read concurrently before waiting, so a child that fills one pipe cannot
        // stall while the test waits for its exit.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        Assert.True(process.WaitForExit(60000), exe + " did not exit");
        return (process.ExitCode, output.Result, error.Result);
    }

    public static string ReadLine(Process process) {
        // Waits 60 seconds at most; a timeout throws from Result, and end of stream yields null.
        return process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60)).Result!;
    }
}
