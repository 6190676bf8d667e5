namespace MaintenanceMachine.Core.Cleanup;

/// <summary>
/// The wording for files the cleanup leaves alone. Every one of them is a normal outcome — a cleaner that runs while
/// you use the computer will find programs still holding their own previous-update files — so these read as
/// explanations, never as errors, and every one says what happens next.
/// </summary>
public static class CleanupReasons
{
    /// <summary>A program still has the file open. It can be removed the next time this runs, or after a restart.</summary>
    public const string InUse = "In use by a running program — it can be removed after the program closes or the PC restarts";

    /// <summary>Windows refused the file last time too, which is how the cleanup remembers programs that keep theirs.</summary>
    public const string RefusedLastTime = "Windows refused to remove it last time — usually because a program is still using it";

    /// <summary>Windows permits reading the file but not removing it.</summary>
    public const string AccessDenied = "Windows does not allow this file to be removed";

    /// <summary>A folder the scan could not read.</summary>
    public const string FolderUnreadable = "This folder could not be read";

    /// <summary>The file changed between the scan and the clean, so it was not touched.</summary>
    public const string ChangedSinceScan = "Changed since the scan, so it was left alone";

    /// <summary>Something else removed it while the cleanup was running. Nothing was left to do.</summary>
    public const string AlreadyGone = "Already removed by Windows or another program";

    /// <summary>A defence-in-depth net: nothing is ever removed outside an approved root, whatever a scan once saw.</summary>
    public const string OutsideLocation = "Not inside an approved cleanup folder, so it was left alone";

    /// <summary>Some Recycle Bin items could not be removed; the bin does not always empty completely in one pass.</summary>
    public const string NotEmptied = "Some items could not be removed from the Recycle Bin";

    /// <summary>A re-parse point: following it could take the scan outside the approved tree.</summary>
    public const string LinkedFolder = "This folder is a link to another place on the PC, so it was left alone";

    /// <summary>Whether the file can be removed could not be checked, so the scan would not claim to know.</summary>
    public const string CheckFailed = "Windows could not say whether this file can be removed, so it was left alone";

    /// <summary>The owning program is open; its files are removed once it has closed.</summary>
    public static string CloseProgram(string program) => program + " is open — close it to clean these files";

    /// <summary>The programs could not be checked, so the cleanup errs towards leaving the files alone.</summary>
    public static string CouldNotCheckProgram(string program) =>
        "Could not check whether " + program + " is open, so these files were left alone";

    /// <summary>
    /// Something went wrong removing the file in a way the cleanup did not anticipate — the category is left to
    /// finish, and that file is left for next time.
    /// </summary>
    public static string Unexpected(string detail) => "Something went wrong removing this file (" + detail + ")";
}
