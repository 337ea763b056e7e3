/*
 * Two enums for the upgrade console. SXUpdateStatus lists the upgrade's progress in order, with an
 * -ING and -ED pair for each step, and ends with success and then error. SXCriticalElement says
 * whether the upgrade can start, or which precondition stopped it.
 */
namespace ScreenXpertUpgradeConsole
{
    /// <summary>
    /// The upgrade states that GetCurrentUpdateState returns. 0 is no state.
    /// </summary>
    public enum SXUpdateStatus
    {
        /// <summary>
        /// Later members take consecutive values, so this runs 1 to 25. Inserting a member in the
        /// middle renumbers every member after it.
        /// </summary>
        SXUpdateStatus_G2UPGRADE_INIT = 1,
        SXUpdateStatus_G2UPGRADE_PREREQUISTS,
        SXUpdateStatus_G2UPGRADE_START,
        SXUpdateStatus_BIOS_UPDATING,
        SXUpdateStatus_BIOS_UPDATED,
        SXUpdateStatus_GOODIX_UPDATING,
        SXUpdateStatus_GOODIX_UPDATED,
        SXUpdateStatus_G1UWP_REMOVING,
        SXUpdateStatus_G1UWP_REMOVED,
        SXUpdateStatus_G1DRIVER_REMOVING,
        SXUpdateStatus_G1DRIVER_REMOVED,
        SXUpdateStatus_NVRAM_ADDING,
        SXUpdateStatus_NVRAM_ADDED,
        SXUpdateStatus_FACTORYTOOL_SETTING,
        SXUpdateStatus_FACTORYTOOL_SET,
        SXUpdateStatus_ATKINF_UPDATING,
        SXUpdateStatus_ATKINF_UPDATED,
        SXUpdateStatus_G2INF_INSTALLING,
        SXUpdateStatus_G2INF_INSTALLED,
        SXUpdateStatus_G2VIDEO_COPYING,
        SXUpdateStatus_G2VIDEO_COPIED,
        SXUpdateStatus_NETWORK_RESTORING,
        SXUpdateStatus_NETWORK_RESTORED,
        /// <summary>
        /// SUCCESS is 24 and ERROR is 25.
        /// </summary>
        SXUpdateStatus_G2UPGRADE_SUCCESS,
        SXUpdateStatus_ERROR
    }

    /// <summary>
    /// The upgrade's preconditions as GetCriticalElementState returns them.
    /// </summary>
    public enum SXCriticalElement
    {
        /// <summary>
        /// Ready is 0, the enum's default, so a value that was never assigned reads as Ready.
        /// </summary>
        SXCriticalElement_Ready,
        SXCriticalElement_NoAC,
        SXCriticalElement_BatteryNotEnough,
        SXCriticalElement_NetworkFail,
        SXCriticalElement_DownloadFail
    }
}
