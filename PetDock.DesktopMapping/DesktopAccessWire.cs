/*
 * Sends one JSON request line over a local named pipe and reads one JSON reply line back, turning
 * no reply or a reply without ok into an IOException and otherwise returning the reply's pid.
 * ServicePid builds on Call with a ping and maps any IOException to 0, so callers can test whether
 * the service answers.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Web.Script.Serialization;

internal static class DesktopAccessWire {
    private sealed class Reply {
        public bool ok { get; set; }
        public string message { get; set; }
        public int pid { get; set; }
    }

    private const string PipeName = "PetDock.DesktopAccess";

    internal static int Call(string action, string path, string identity) {
        var json = new JavaScriptSerializer();
        Reply reply;
        try {
            using (var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut)) {
                // Connect waits at most 3000 ms; a timeout, like refused access, surfaces as the
                // general not-available IOException rather than its own type.
                pipe.Connect(3000);
                var writer = new StreamWriter(pipe, new UTF8Encoding(false));
                writer.WriteLine(json.Serialize(new { action = action, path = path, identity = identity }));
                writer.Flush();
                var line = new StreamReader(pipe, Encoding.UTF8).ReadLine();
                reply = line == null ? null : json.Deserialize<Reply>(line);
            }
        } catch (Exception error) when (error is TimeoutException || error is UnauthorizedAccessException) {
            throw new IOException("Desktop access service is not available");
        }
        if (reply == null || !reply.ok) throw new IOException(reply == null ? "Desktop access service gave no answer" : reply.message);
        return reply.pid;
    }

    internal static int ServicePid() {
        try { return Call("ping", null, null); }
        catch (IOException) { return 0; }
    }
}
