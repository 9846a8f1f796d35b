/*
 * Groups several enums: commands, action status, launch kind, direction and range display options.
 */
using System;

namespace MiteFen
{
    #region Enums
    /// <summary>
    /// Unknown is zero, so an unset Command value reads as Unknown.
    /// </summary>
    enum Command {
        Unknown,
        GoBack,
        Settings,
        Help,
        About,
        Activate,
        ExploreDependents,
        ExplorePrecedents,
        ApplyShortcuts,
        CheckForUpdates,
        FormulaMap,
        MapColors
        
    }

    /// <summary>
    /// ActionStatus is the only public enum here; the others default to internal visibility.
    /// </summary>
    public enum ActionStatus
    {
        NotStarted,
        Running,
        Finished,
        Stopped,
        Cancelled,
        Exception,
    }

    enum LaunchType
    {
        Precedents,
        Dependents,
    }

    enum Direction
    {
        Up,
        Down,
        Right,
        Left
    }

    enum RangeDisplayOption
    {
        LocalToSheet,
        LocalToBook,
        ExternalWithDots,
        ExternalWithBookName,
    }
    #endregion
}
