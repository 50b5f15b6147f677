// Stand-in for PetDock.DesktopLayout.exe, the product's part that drives Explorer's desktop view on
// Windows. Explorer is the host here, so this keeps a plain desktop view of its own: the items shown on
// the desktop and their icon positions, which persist in the user's registry hive as Explorer keeps
// them. Only the commands PetDock.DesktopMapping runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

internal static class DesktopLayout {
    private const string Advanced = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";
    private const string Bag = @"Software\PetDock\DesktopLayout";
    private const int Cell = 100, Rows = 8;

    private static int HiddenSetting() {
        using (var key = Registry.CurrentUser.OpenSubKey(Advanced))
            return Convert.ToInt32(key == null ? 1 : key.GetValue("Hidden", 1));
    }

    // An item is shown when it is in the user's or the common desktop folder and lacks the Hidden
    // attribute, or when hidden items are shown.
    private static List<string> Shown() {
        var showHidden = HiddenSetting() == 1;
        var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
        return Directory.EnumerateFileSystemEntries(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory))
            .Concat(common.Length > 0 && Directory.Exists(common) ? Directory.EnumerateFileSystemEntries(common) : new string[0])
            .Where(path => showHidden || (File.GetAttributes(path) & FileAttributes.Hidden) == 0).ToList();
    }

    // The position of every shown item; one with no stored position takes the next free cell of the grid.
    private static Dictionary<string, int[]> Positions() {
        var result = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
        using (var key = Registry.CurrentUser.CreateSubKey(Bag)) {
            var shown = Shown();
            foreach (var path in shown) {
                var value = key.GetValue(path) as string;
                if (value != null) result[path] = value.Split(',').Select(int.Parse).ToArray();
            }
            var cell = 0;
            foreach (var path in shown.Where(path => !result.ContainsKey(path))) {
                while (result.Values.Any(p => p[0] == cell / Rows * Cell && p[1] == cell % Rows * Cell)) cell++;
                result[path] = new[] { cell / Rows * Cell, cell % Rows * Cell };
                key.SetValue(path, result[path][0] + "," + result[path][1]);
            }
        }
        return result;
    }

    private static int Main(string[] args) {
        try {
            var command = args.Length > 0 ? args[0] : "";
            if (command == "hidden" && args.Length == 2) {
                using (var key = Registry.CurrentUser.CreateSubKey(Advanced))
                    key.SetValue("Hidden", args[1] == "0" ? 2 : 1, RegistryValueKind.DWord);
                return 0;
            }
            if (command == "capture-drop-layout") {
                foreach (var item in Positions()) Console.WriteLine("{0}\t{1}\t{2}", item.Value[0], item.Value[1], item.Key);
                return 0;
            }
            if (args.Length != 2) return 2;
            var rows = File.ReadAllLines(args[1]);
            if (command == "get-positions") {
                var positions = Positions();
                int[] position;
                for (var index = 0; index < rows.Length; index++)
                    if (positions.TryGetValue(Path.GetFullPath(rows[index]), out position))
                        Console.WriteLine("{0}\t{1}\t{2}", index, position[0], position[1]);
                return 0;
            }
            if (command == "check-hidden") {
                var shown = new HashSet<string>(Shown(), StringComparer.OrdinalIgnoreCase);
                var visible = rows.FirstOrDefault(path => shown.Contains(Path.GetFullPath(path)));
                if (visible == null) return 0;
                Console.Error.WriteLine(Path.GetFileName(visible) + " is shown");
                return 1;
            }
            if (command == "restore-positions") {
                // Rows x, y, path of the restored items (x and y empty: no saved position), a blank line,
                // then the layout captured before the drop, which the other items go back to.
                var blank = Array.IndexOf(rows, "");
                var restored = rows.Take(blank < 0 ? rows.Length : blank).Select(row => row.Split(new[] { '\t' }, 3)).ToList();
                var captured = rows.Skip(blank < 0 ? rows.Length : blank + 1).Select(row => row.Split(new[] { '\t' }, 3));
                using (var key = Registry.CurrentUser.CreateSubKey(Bag)) {
                    foreach (var row in captured.Where(row => row.Length == 3 && !restored.Any(item => item.Length == 3 && item[2] == row[2])))
                        key.SetValue(row[2], row[0] + "," + row[1]);
                    foreach (var row in restored.Where(row => row.Length == 3)) {
                        if (row[0].Length == 0) key.DeleteValue(row[2], false);
                        else key.SetValue(row[2], row[0] + "," + row[1]);
                    }
                }
                Positions();
                return 0;
            }
            return 2;
        } catch (IOException) {
            return 2;
        } catch (UnauthorizedAccessException) {
            return 2;
        }
    }
}
