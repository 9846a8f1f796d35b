/*
 * Lists progress stages, each carrying display text in a Description attribute that can be read
 * through reflection.
 */
using System.ComponentModel;

namespace MiteFen.Dependents
{
    enum FinderStatus
    {
        /// <summary>
        /// NotStarted is zero, so an unset field of this type starts here.
        /// </summary>
        [Description("Not started.")]
        NotStarted,
        [Description("Preparing...")]
        Preparing,
        [Description("Looking for cells...")]
        LookingForCells,
        [Description("Processing results...")]
        ProcessingResults,
        [Description("Stopping...")]
        Stopping,
        [Description("Cancelling...")]
        Cancelling,
    }
}
