// Stand-in for the PetDock desktop access service, which on Windows runs elevated as a system service and
// hides or shows the desktop items the user may not change. Started by hand (mono PetDock.DesktopAccess.exe,
// as root), it serves the named pipe that DesktopAccessWire connects to, one JSON request a connection:
// ping answers with its pid; hide and restore set or clear the Hidden attribute of a direct desktop item.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;

internal static class DesktopAccess {
    private sealed class Request {
        public string action { get; set; }
        public string path { get; set; }
        public string identity { get; set; }
    }

    private const string PipeName = "PetDock.DesktopAccess";

    [DllImport("libc")]
    private static extern int chmod(string path, int mode);

    private static void Apply(Request request) {
        if (request.action != "hide" && request.action != "restore") throw new IOException("Invalid action");
        if (string.IsNullOrEmpty(request.path) || !Path.IsPathRooted(request.path) ||
            Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(request.path))) != "Desktop")
            throw new IOException("Only direct desktop items can be changed");
        var attributes = File.GetAttributes(request.path);
        File.SetAttributes(request.path, request.action == "hide"
            ? attributes | FileAttributes.Hidden : attributes & ~FileAttributes.Hidden);
    }

    private static void Main() {
        var json = new JavaScriptSerializer();
        var pid = Process.GetCurrentProcess().Id;
        while (true) {
            try {
                using (var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut)) {
                    // The service's pipe is open to every user: so is the socket that stands for it here.
                    chmod(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + PipeName), 0x1ff);
                    pipe.WaitForConnection();
                    object reply;
                    try {
                        var request = json.Deserialize<Request>(new StreamReader(pipe, Encoding.UTF8).ReadLine() ?? "");
                        if (request.action != "ping") Apply(request);
                        reply = new { ok = true, message = (string)null, pid = pid };
                    } catch (Exception error) {
                        reply = new { ok = false, message = error.Message, pid = pid };
                    }
                    var writer = new StreamWriter(pipe, new UTF8Encoding(false));
                    writer.WriteLine(json.Serialize(reply));
                    writer.Flush();
                }
            } catch (IOException) { }
        }
    }
}
