namespace BusinessIntelligenceCollection.Collection
{
    /// <summary>What the user or the program did: sent as EventAction.</summary>
    public enum BI_BEHAVIOR
    {
        BI_BEHAVIOR_ENTER = 1,
        BI_BEHAVIOR_ENTER_PAGE,
        BI_BEHAVIOR_LEAVE_PAGE,
        BI_BEHAVIOR_STATUS_UPDATE,
        BI_BEHAVIOR_LOGS,
        BI_BEHAVIOR_EXIT_SXUPGRADE
    }

    /// <summary>Where it happened: sent as EventPage.</summary>
    public enum BI_PAGES
    {
        PAGE_CLIENT = 1,
        BI_PAGE_CONSULIST_BASE,
        BI_PAGE_CHECK,
        CONSOLE_MAIN_PAGE,
        CONSOLE_PROGRESS_PAGE,
        CONSOLE_PROGRESS_STEP3_PAGE,
        CONSOLE_ERROR_PAGE
    }
}
