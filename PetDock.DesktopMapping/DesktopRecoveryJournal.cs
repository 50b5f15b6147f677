/*
 * Installs a finished temporary file as the journal, replacing an existing one or moving it into
 * place, and deletes files ignoring IO and access errors.
 */
using System;
using System.IO;

internal static class DesktopRecoveryJournal {
    internal static void Commit(string temporary, string journal) {
        if (File.Exists(journal)) File.Replace(temporary, journal, null);
        else File.Move(temporary, journal);
    }

    internal static void CleanTemporary(string path) {
        try { File.Delete(path); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
