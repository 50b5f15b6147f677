/*
 * Exercises a folder icon tool that takes one JSON request on standard input, apply, read or
 * restore on a temporary folder, and answers with JSON on standard output. Apply writes an icon
 * file and points desktop.ini at it; read reports the present reference, its index and whether it
 * is supported; restore writes a given reference back or, when it is empty, removes the icon keys.
 * Exit code 2 marks a refused request and 3 a failure with its exception on standard error.
 */
using System.Text;
using System.Text.Json;
using Xunit;

public class FolderIconTests {
    readonly string folder = Programs.TempFolder();
    /// <summary>
    /// The name keeps a fixed dot-prefixed pattern around a fresh GUID, so each test object gets
    /// its own icon file name.
    /// </summary>
    readonly string icon = ".melsatra-folder-" + Guid.NewGuid().ToString("D") + ".ico";

    (int Code, JsonElement Result, string Error) Request(object request) {
        var (code, output, error) = Programs.Run("MelsaTra.FolderIcon.exe", folder, JsonSerializer.Serialize(request));
        // Output is parsed only on exit code 0; on other codes Result is a default JsonElement and
        // must not be read.
        return (code, code == 0 ? JsonDocument.Parse(output).RootElement : default, error);
    }

    JsonElement Apply() {
        File.WriteAllBytes(Path.Combine(folder, icon), new byte[] { 0, 0, 1, 0 });
        var (code, result, _) = Request(new { action = "apply", folder, iconFile = icon });
        Assert.Equal(0, code);
        return result;
    }

    bool ReadOnly => (File.GetAttributes(folder) & FileAttributes.ReadOnly) != 0;

    [Fact]
    public void ApplyThenReadGivesTheIcon() {
        Apply();
        var bytes = File.ReadAllBytes(Path.Combine(folder, "desktop.ini"));
        // desktop.ini must start with the little-endian UTF-16 byte order mark, the encoding the
        // restore test decodes it with.
        Assert.Equal(new byte[] { 0xff, 0xfe }, bytes[..2]);
        var (code, read, _) = Request(new { action = "read", folder });
        Assert.Equal(0, code);
        Assert.Equal(icon, read.GetProperty("present").GetString());
        Assert.Equal(0, read.GetProperty("index").GetInt32());
        Assert.True(read.GetProperty("supported").GetBoolean());
    }

    [Fact]
    public void RestoreWithoutReferenceRemovesTheIconKeysAndReadOnly() {
        Apply();
        // An empty iconFile with originalReadOnly false asks for the icon keys to go and the
        // folder not to stay read-only.
        var (code, result, _) = Request(new { action = "restore", folder, iconFile = "", index = 0, originalReadOnly = false });
        Assert.Equal(0, code);
        Assert.Equal("", result.GetProperty("present").GetString());
        Assert.False(result.GetProperty("supported").GetBoolean());
        Assert.DoesNotContain("Icon", Encoding.Unicode.GetString(File.ReadAllBytes(Path.Combine(folder, "desktop.ini"))));
        Assert.False(ReadOnly);
    }

    [Fact]
    public void RestoreWritesTheOriginalReferenceBack() {
        Apply();
        var original = @"%SystemRoot%\system32\shell32.dll";
        Assert.Equal(0, Request(new { action = "restore", folder, iconFile = original, index = 4, originalReadOnly = false }).Code);
        var (_, read, _) = Request(new { action = "read", folder });
        Assert.Equal(original, read.GetProperty("present").GetString());
        Assert.Equal(4, read.GetProperty("index").GetInt32());
    }

    [Fact]
    public void PlainDesktopIniWithOtherSettingsKeepsTheFolderReadOnly() {
        var ini = Path.Combine(folder, "desktop.ini");
        // Latin-1 text, a second section and spaces around the equals sign check that read copes
        // with them and that restore keeps the other lines; the folder stays read-only because
        // desktop.ini still holds other settings.
        File.WriteAllText(ini, "[ViewState]\r\nMode=4\r\n[.ShellClassInfo]\r\nIconFile = old.ico\r\nIconIndex=3\r\n", Encoding.Latin1);
        var (_, read, _) = Request(new { action = "read", folder });
        Assert.Equal("old.ico", read.GetProperty("present").GetString());
        Assert.Equal(3, read.GetProperty("index").GetInt32());
        Assert.Equal(0, Request(new { action = "restore", folder, iconFile = "", index = 0, originalReadOnly = false }).Code);
        Assert.Equal("[ViewState]\r\nMode=4\r\n[.ShellClassInfo]\r\n", File.ReadAllText(ini, Encoding.Latin1));
        Assert.True(ReadOnly);
    }

    [Fact]
    public void RefusedRequestExits2AndFailureExits3() {
        // An icon file of four zero bytes is refused with exit 2, while a missing folder fails
        // with exit 3.
        File.WriteAllBytes(Path.Combine(folder, "icon.ico"), new byte[4]);
        Assert.Equal(2, Request(new { action = "apply", folder, iconFile = "icon.ico" }).Code);
        var (code, _, error) = Request(new { action = "read", folder = Path.Combine(folder, "missing") });
        Assert.Equal(3, code);
        Assert.StartsWith("Exception:", error);
    }
}
