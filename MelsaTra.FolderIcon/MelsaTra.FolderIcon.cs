/*
 * Reads one JSON request from standard input, checks the target folder, and then reads, applies or
 * restores that folder's custom icon through the shell's folder-settings call and its desktop.ini.
 * Main picks the action, and Validate runs before any action. Apply and restore then adjust file
 * attributes, notify the shell and re-read the folder, so their output has the same JSON shape as
 * a read. Exit code 0 means success, 2 means rejected input, and 3 means an exception, whose type
 * name and HRESULT go to standard error.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;

internal static class FolderIcon {
    /// <summary>
    /// Sequential Unicode layout that must match the shell's native settings structure field for
    /// field, because it is passed by reference to SHGetSetFolderCustomSettings; reordering or
    /// retyping a field corrupts the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Settings {
        public uint size;
        public uint mask;
        public IntPtr view;
        public IntPtr web;
        public uint webLength;
        public IntPtr webVersion;
        public IntPtr tip;
        public uint tipLength;
        public IntPtr clsid;
        public uint flags;
        public IntPtr icon;
        public uint iconLength;
        public int index;
        public IntPtr logo;
        public uint logoLength;
    }
    /// <summary>
    /// Filled by JavaScriptSerializer from the request JSON; any property that is absent keeps its
    /// default (null, 0 or false).
    /// </summary>
    private sealed class Request {
        public string action { get; set; }
        public string folder { get; set; }
        public string iconFile { get; set; }
        public int index { get; set; }
        public bool originalReadOnly { get; set; }
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetSetFolderCustomSettings(ref Settings settings, string folder, uint mode);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern void SHChangeNotify(uint change, uint flags, string item, string second);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WritePrivateProfileStringW(string section, string key, string value, string file);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern uint GetPrivateProfileStringW(string section, string key, string fallback, StringBuilder value, uint size, string file);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern uint GetPrivateProfileSectionNamesW([Out] char[] buffer, uint size, string file);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern uint GetPrivateProfileSectionW(string section, [Out] char[] buffer, uint size, string file);

    /// <summary>
    /// Rejects empty, relative or UNC paths, paths over 200 characters, drive roots and folders
    /// that do not exist. It then walks every ancestor up to the root, where GetDirectoryName
    /// returns null, and refuses any reparse point along the way.
    /// </summary>
    private static void Validate(string folder) {
        if (string.IsNullOrEmpty(folder) || !Path.IsPathRooted(folder) || folder.StartsWith(@"\\") ||
            folder.Length > 200 || folder == Path.GetPathRoot(folder) || !Directory.Exists(folder)) {
            throw new Exception("Invalid folder");
        }
        for (string path = folder; path != null; path = Path.GetDirectoryName(path)) {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) {
                throw new Exception("Linked folders are not supported");
            }
        }
        // A directory named desktop.ini, or an existing one that is read-only or a link, stops the
        // request before anything is written.
        string ini = Path.Combine(folder, "desktop.ini");
        if (Directory.Exists(ini)) {
            throw new Exception("Invalid desktop.ini");
        }
        if (File.Exists(ini) && (File.GetAttributes(ini) & (FileAttributes.ReadOnly | FileAttributes.ReparsePoint)) != 0) {
            throw new Exception("Protected desktop.ini");
        }
    }

    /// <summary>
    /// Size must hold the struct's marshalled size for the native call to accept it; Read and Set
    /// then fill only the icon, iconLength and index fields.
    /// </summary>
    private static Settings Create() {
        Settings settings = new Settings();
        settings.size = (uint)Marshal.SizeOf(typeof(Settings));
        settings.mask = 0x10;
        return settings;
    }

    /// <summary>
    /// Mode 1 reads the icon reference into a 4096-byte buffer, which is 2048 UTF-16 characters,
    /// matching iconLength.
    /// </summary>
    private static object Read(string folder) {
        Settings settings = Create();
        settings.icon = Marshal.AllocHGlobal(4096);
        settings.iconLength = 2048;
        // Pre-writing a terminator makes an untouched buffer read back as "".
        Marshal.WriteInt16(settings.icon, 0);
        try {
            int hr = SHGetSetFolderCustomSettings(ref settings, folder, 1);
            // A failed read is only an error when desktop.ini really names an icon; otherwise it
            // is reported as no icon with index 0.
            if (hr < 0 && File.Exists(Path.Combine(folder, "desktop.ini"))) {
                StringBuilder text = new StringBuilder(2048);
                string ini = Path.Combine(folder, "desktop.ini");
                bool hasReference = GetPrivateProfileStringW(".ShellClassInfo", "IconResource", "", text, 2048, ini) != 0;
                // The second lookup reuses the builder, so it is cleared first.
                text.Clear();
                hasReference = hasReference || GetPrivateProfileStringW(".ShellClassInfo", "IconFile", "", text, 2048, ini) != 0;
                if (hasReference) {
                    Marshal.ThrowExceptionForHR(hr);
                }
                Marshal.WriteInt16(settings.icon, 0);
                settings.index = 0;
            }
            // The string is copied out before the finally block frees the buffer; supported
            // reports whether the folder carries the read-only attribute.
            return new {
                present = Marshal.PtrToStringUni(settings.icon) ?? "",
                index = settings.index,
                supported = (File.GetAttributes(folder) & FileAttributes.ReadOnly) != 0
            };
        } finally {
            Marshal.FreeHGlobal(settings.icon);
        }
    }

    /// <summary>
    /// Limits the reference to 2047 characters so it fits the 2048-character field with a
    /// terminator, and bars line breaks and NUL, which could inject extra desktop.ini lines.
    /// </summary>
    private static void Set(string folder, string icon, int index) {
        if (icon == null || icon.Length > 2047 || icon.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0) {
            throw new Exception("Invalid icon reference");
        }
        // The expanded, trimmed copy is used only for the network check; the original string is
        // what gets stored. For example, "\"\\\\srv\\a.ico\"" loses its quotes, starts with \\ and
        // is refused.
        string resolved = Environment.ExpandEnvironmentVariables(icon).Trim().Trim('"');
        if (resolved.StartsWith(@"\\") || resolved.StartsWith("//") || resolved.Contains("://")) {
            throw new Exception("Network icons are not supported");
        }
        Settings settings = Create();
        settings.icon = Marshal.StringToHGlobalUni(icon);
        settings.index = index;
        try {
            // Mode 2 writes the reference; a negative HRESULT becomes an exception that Main turns
            // into exit code 3.
            Marshal.ThrowExceptionForHR(SHGetSetFolderCustomSettings(ref settings, folder, 2));
        } finally {
            Marshal.FreeHGlobal(settings.icon);
        }
    }

    /// <summary>
    /// True when desktop.ini still has any section with content, so the folder must stay read-only
    /// for the shell to honour it.
    /// </summary>
    private static bool OtherSettings(string ini) {
        if (!File.Exists(ini)) {
            return false;
        }
        char[] sections = new char[32768];
        uint count = GetPrivateProfileSectionNamesW(sections, (uint)sections.Length, ini);
        // A count near the buffer size means the name list was cut off, so it is treated as having
        // other settings.
        if (count >= sections.Length - 2) {
            return true;
        }
        // Section names come back NUL-separated, and new char[1] is a single NUL separator.
        foreach (string name in new string(sections, 0, (int)count).Split(new char[1])) {
            if (name.Length > 0) {
                char[] buffer = new char[32768];
                if (GetPrivateProfileSectionW(name, buffer, (uint)buffer.Length, ini) > 0) {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Refreshes the folder item itself and also its parent directory, so listings that show the
    /// folder pick up the new icon.
    /// </summary>
    private static void Notify(string folder) {
        const uint SHCNE_UPDATEDIR = 0x00001000;
        const uint SHCNE_UPDATEITEM = 0x00002000;
        const uint SHCNF_PATHW = 0x0005;
        const uint SHCNF_FLUSHNOWAIT = 0x1000;
        SHChangeNotify(SHCNE_UPDATEITEM, SHCNF_PATHW | SHCNF_FLUSHNOWAIT, folder, null);
        SHChangeNotify(SHCNE_UPDATEDIR, SHCNF_PATHW | SHCNF_FLUSHNOWAIT, Path.GetDirectoryName(folder), null);
    }

    [STAThread]
    private static int Main() {
        // UTF-8 without a byte order mark keeps the JSON free of a leading BOM.
        Console.InputEncoding = new UTF8Encoding(false);
        Console.OutputEncoding = new UTF8Encoding(false);
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        try {
            string content = Console.In.ReadToEnd();
            // Inputs over 16384 characters are refused before parsing.
            if (content.Length > 16384) {
                return 2;
            }
            Request request = serializer.Deserialize<Request>(content);
            Validate(request.folder);
            if (request.action == "read") {
                Console.Write(serializer.Serialize(Read(request.folder)));
                return 0;
            }
            if (request.action == "apply") {
                // The name must be a leading-dot file of this exact form, with no path separators,
                // so Path.Combine stays inside the folder.
                if (!System.Text.RegularExpressions.Regex.IsMatch(request.iconFile ?? "", @"^\.melsatra-folder-[a-f0-9-]{36}\.ico$")) {
                    return 2;
                }
                string iconPath = Path.Combine(request.folder, request.iconFile);
                if (!File.Exists(iconPath) || (File.GetAttributes(iconPath) & FileAttributes.ReparsePoint) != 0) {
                    return 2;
                }
                File.SetAttributes(iconPath, File.GetAttributes(iconPath) | FileAttributes.Hidden);
                string ini = Path.Combine(request.folder, "desktop.ini");
                if (!File.Exists(ini)) {
                    // A new desktop.ini starts with the FF FE UTF-16LE mark so later profile
                    // writes store Unicode text. CreateNew throws if the file appeared meanwhile.
                    using (FileStream stream = new FileStream(ini, FileMode.CreateNew, FileAccess.Write, FileShare.Read)) {
                        stream.Write(new byte[] { 0xff, 0xfe }, 0, 2);
                    }
                }
                File.SetAttributes(ini, File.GetAttributes(ini) | FileAttributes.Hidden | FileAttributes.System);
                Set(request.folder, request.iconFile, 0);
                // The shell reads desktop.ini only for folders marked read-only or system, so this
                // flag activates the icon.
                File.SetAttributes(request.folder, File.GetAttributes(request.folder) | FileAttributes.ReadOnly);
            } else if (request.action == "restore") {
                if (string.IsNullOrEmpty(request.iconFile)) {
                    string ini = Path.Combine(request.folder, "desktop.ini");
                    if (File.Exists(ini)) {
                        // Writing a null value deletes the key, and the three deletions remove
                        // every icon entry.
                        foreach (string key in new[] { "IconResource", "IconFile", "IconIndex" }) {
                            if (!WritePrivateProfileStringW(".ShellClassInfo", key, null, ini)) {
                                throw new Win32Exception(Marshal.GetLastWin32Error());
                            }
                        }
                    }
                } else {
                    Set(request.folder, request.iconFile, request.index);
                }
                // Read-only is kept if the folder had it before or if desktop.ini still holds
                // other settings; otherwise it is cleared.
                if (request.originalReadOnly || OtherSettings(Path.Combine(request.folder, "desktop.ini"))) {
                    File.SetAttributes(request.folder, File.GetAttributes(request.folder) | FileAttributes.ReadOnly);
                } else {
                    File.SetAttributes(request.folder, File.GetAttributes(request.folder) & ~FileAttributes.ReadOnly);
                }
            } else {
                return 2;
            }
            Notify(request.folder);
            Console.Write(serializer.Serialize(Read(request.folder)));
            return 0;
        } catch (Exception exception) {
            // Prints the exception type and its HRESULT as eight hex digits, for example
            // "Win32Exception:80004005".
            Console.Error.Write(exception.GetType().Name + ":" + Marshal.GetHRForException(exception).ToString("X8"));
            return 3;
        }
    }
}
