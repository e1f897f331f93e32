/*
 * Lists the kinds of programmer event a record can carry, from adapter insertion, faults and
 * validation through programming stages, connection, metrics, audit data, downloads and
 * keep-alive.
 */
namespace AlbeRo.LumenX.LxEvents.Enumerations
{
    /// <summary>
    /// Members have no explicit values, so they are numbered by position from zero (RemoveAdapter
    /// is 0, ConnectionKeepAliveEvent is 27), and reordering changes every later number.
    /// </summary>
    public enum LumenXEventTypes
    {
        RemoveAdapter,
        InsertAdapter,
        OverCurrent,
        AdapterPowerFault,
        AdapterValidationStarted,
        SingleAdapterValidationComplete,
        AllAdapterValidationCompleted,
        ProgrammingCompleteEvent,
        CacheProgrammingCompleteEvent,
        DeviceProgrammingCompleteEvent,
        TerminateDataTransfer,
        BlankCheckStartEvent,
        BlankCheckCompleteEvent,
        EraseStartEvent,
        EraseCompleteEvent,
        ProgramDataStartEvent,
        ProgramDataCompleteEvent,
        SecureVerifyStartEvent,
        SecureVerifyCompleteEvent,
        PostRegionCompleteEvent,
        ProgrammerConnectEvent,
        ProgrammerDisconnectEvent,
        ProgrammerMetricUpdate,
        AuditDataAvailable,
        DownloadCompleteEvent,
        DownloadFailEvent,
        DownloadCrcFailEvent,
        ConnectionKeepAliveEvent,
    }
}
