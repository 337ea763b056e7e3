/*
 * Outcomes of the upload manager's send calls and of report parsing.
 */
namespace BusinessIntelligenceTransfer
{
    public enum BIUploadStatus
    {
        Success,
        Fail,
        PathFail,
        NoRecords
    }
}
