/*
 * Result codes returned by the INativeApi calls ReadAvailableCmd and OperateCmd. Members take
 * implicit values from 0 in declaration order, so Success is 0 and AppHubFailedToPairing is 31.
 */
namespace FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e 
{
    public enum ElApiErrorCode 
    {
        Success,
        InvalidStatus,
        BufferShortage,
        TransmissionIdNotAvailable,
        ProfileIdNotAvailable,
        ThreadLockTimeout,
        InitializeFailed,
        InvalidId,
        OtaDataUncomplete,
        OtaSaveFailed,
        InvalidParameter,
        /// <summary>
        /// AppHubBusy (11) through AppHubFailedToPairing (31) follow EahpErrorCode Busy through
        /// FailedToPairing in the same order, each exactly 10 higher, with AppHubInvalidIoPort (24)
        /// standing opposite InvalidConnectionDestination (14). Inserting a member above this line
        /// shifts all of them.
        /// </summary>
        AppHubBusy,
        AppHubInit,
        AppHubNotInitialized,
        AppHubUnknownCommand,
        AppHubSaveToFlash,
        AppHubInvalidSessionId,
        AppHubInvalidCrc,
        AppHubInvalidOffset,
        AppHubInvalidRequestType,
        AppHubInvalidInputFormat,
        AppHubInvalidProfileId,
        AppHubInvalidPhysicalInputId,
        AppHubInvalidFunctionId,
        AppHubInvalidIoPort,
        AppHubInvalidSizeRequest,
        AppHubInsufficientResources,
        AppHubAddItem,
        AppHubEditItem,
        AppHubRemoveItem,
        AppHubDiscoveryTimeout,
        AppHubFailedToPairing
    }
}
