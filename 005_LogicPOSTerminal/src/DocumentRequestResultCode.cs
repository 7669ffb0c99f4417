/*
 * Outcome codes of a fiscal document request, as carried in ResponseCheckExt.ResultCode.
 */
namespace Logic.POSTerminal
{
    public enum DocumentRequestResultCode
    {
        Ok = 0,

        OnlineDocumentAbsent = 1,

        OfflineNumberReserved = 2,

        OfflineNumberNotReserved = 3,

        TransactionsRegistrarNotRegistered = 4
    }
}
