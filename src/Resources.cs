/*
 * Holds fixed message texts as constants. Most end in a separator such as ": " and have an update
 * id, a count or a path appended by concatenation. The ones with names in braces are written as
 * Serilog message templates: each name in braces is filled, in order, by one argument passed with
 * the template.
 */
namespace JaldeMex.SoftwareUpdate
{
    /// <summary>
    /// Texts of the messages that <see cref="UpdateManagerPersistent"/> logs and throws.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// These two hold bare identifiers, not sentences, so they read as the name of the argument
        /// involved rather than as a message.
        /// </summary>
        internal const string argumentNull = "update";
        internal const string productDescription = "productDescription";

        /// <summary>
        /// Each of these prefixes ends in ": " so the appended value follows directly, e.g. "Added
        /// to update history: " plus an id.
        /// </summary>
        internal const string AddedToList = "Added to update history: ";
        internal const string RemovedFromHistory = "Removed from update history: ";
        internal const string ClearUpdateHistories = "ClearUpdateHistories: number of update histories: ";
        internal const string RefreshUpdateHistories_number_of_UpdateHistories = "RefreshUpdateHistories: number of update histories: ";
        internal const string SetAllUpdatesToAlreadySeen_number_of_UpdateHistories = "SetAllUpdatesToAlreadySeen: number of update histories: ";
        internal const string UnHideAllUpdates_number_of_UpdateHistories = "UnHideAllUpdates: number of update histories: ";
        internal const string GetHiddenUpdatesIds_number_of_UpdateHistories = "GetHiddenUpdateIds: number of update histories: ";
        internal const string GetHiddenUpdatesIds_numberOfIds = "GetHiddenUpdateIds: number of hidden update ids: ";
        /// <summary>
        /// Starts with ", " to continue a line begun by the text above it: the text above, then 3,
        /// then this text, then 5 gives "GetHiddenUpdateIds: number of hidden update ids: 3, number
        /// of update histories: 5".
        /// </summary>
        internal const string GetHiddenUpdatesIds_numberOfUpdateHistories = ", number of update histories: ";

        /// <summary>
        /// Prefixes for the case where no history exists for the given update; the update is
        /// appended after the colon.
        /// </summary>
        internal const string IsNew_didnt_find_History = "IsNew didn't find a history for update: ";
        internal const string SetToAlreadySeen_didnt_find_History = "SetToAlreadySeen didn't find a history for update: ";
        internal const string IsHidden_didnt_find_History = "IsHidden didn't find a history for update: ";
        internal const string SetHiddenState_didnt_find_History = "SetHiddenState didn't find a history for update: ";
        internal const string GetLastSuccessfulDownloadPath_didnt_find_History = "GetLastSuccessfulDownloadPath didn't find a history for update: ";
        internal const string IsDownloadPausedOrCanceled_not_found = "IsDownloadPausedOrCanceled: history not found for update: ";
        internal const string IsAllowedForImplicitDownload_not_found = "IsAllowedForImplicitDownload: history not found for update: ";
        internal const string IncreaseImplicitDownloadErrors_not_found = "IncreaseImplicitDownloadErrors: history not found for update: ";
        internal const string SetDownloadProgress_not_found = "SetDownloadProgress: history not found for update: ";
        internal const string MarkDownloadAsCancelledOrPausedByUser_not_found = "MarkDownloadAsCancelledOrPausedByUser: history not found for update: ";
        internal const string SetLastSuccessfulDownloadPath_not_found = "SetLastSuccessfulDownloadPath: history not found for update: ";

        /// <summary>
        /// Six named holes, so six arguments follow in this order: the result, the update id,
        /// IsPaused, IsCancelledOrPausedByUser, the error count and the time level 1 was last
        /// reached.
        /// </summary>
        internal const string IsDownloadPausedOrCanceled_summary = "IsDownloadPausedOrCanceled: {IsPausedOrCanceled} for update {UpdateId} (IsPaused: {IsPaused}, IsCancelledOrPausedByUser: {IsCancelledOrPausedByUser}, NumberImplicitDownloadErrors: {NumberImplicitDownloadErrors}, ImplicitDownloadErrorLevel1LastReached: {ImplicitDownloadErrorLevel1LastReached})";
        internal const string IsAllowedForImplicitDownload_summary = "IsAllowedForImplicitDownload: {IsAllowed} for update {UpdateId} (IsPaused: {IsPaused}, IsCancelledOrPausedByUser: {IsCancelledOrPausedByUser}, NumberImplicitDownloadErrors: {NumberImplicitDownloadErrors}, ImplicitDownloadErrorLevel1LastReached: {ImplicitDownloadErrorLevel1LastReached})";
        internal const string IsAllowedForImplicitDownload_undefined = "IsAllowedForImplicitDownload: update type is undefined, not allowed: ";
        internal const string IsAllowedForImplicitDownload_size = "IsAllowedForImplicitDownload: download size over the limit, not allowed: ";
        /// <summary>
        /// Joined with the next text as "Download size: " plus size plus ", limit: " plus limit,
        /// e.g. "Download size: 2048, limit: 1024".
        /// </summary>
        internal const string summary = "Download size: ";
        internal const string limit = ", limit: ";
        /// <summary>
        /// Two holes, filled by the error count and then the update id.
        /// </summary>
        internal const string IncreaseImplicitDownloadErrors_count = "IncreaseImplicitDownloadErrors: {NumberImplicitDownloadErrors} errors for update {UpdateId}";

        internal const string DeleteDownloadedFiles_failed = "DeleteDownloadedFiles failed at {Path}";

        /// <summary>
        /// The path that was looked for is appended.
        /// </summary>
        internal const string XmlFilePath = "No persistency file found: ";
        internal const string NumberOfUpdateHistories = "Number of update histories: ";
        /// <summary>
        /// Complete sentences: nothing is appended to these two.
        /// </summary>
        internal const string UpdateManagerPersistent_Load_failed = "Loading the persistency data failed.";
        internal const string UpdateManagerPersistent_Save_failed = "Saving the persistency data failed.";
    }
}
