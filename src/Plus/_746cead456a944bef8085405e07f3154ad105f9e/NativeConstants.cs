/*
 * Turns native error codes into short readable text for messages. Each named code has a fixed
 * phrase. Any value without a case, such as a new or raw cast number, falls to the discard arm and
 * reads "Unknown Error". The method is pure and has no state.
 */
using System;

namespace FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e
{
    /// <summary>
    /// Native library error code helpers
    /// </summary>
    public static class NativeConstants
    {
        /// <summary>
        /// Get error code description
        /// </summary>
        public static string GetErrorCodeDescription(ElApiErrorCode errorCode)
        {
            return errorCode switch
            {
                ElApiErrorCode.Success => "Success",
                ElApiErrorCode.InvalidStatus => "Invalid Status",
                ElApiErrorCode.BufferShortage => "Buffer Shortage",
                ElApiErrorCode.TransmissionIdNotAvailable => "Transmission ID Not Available",
                ElApiErrorCode.ProfileIdNotAvailable => "Profile ID Not Available",
                ElApiErrorCode.ThreadLockTimeout => "Thread Lock Timeout",
                ElApiErrorCode.InitializeFailed => "Initialize Failed",
                ElApiErrorCode.InvalidId => "Invalid ID",
                ElApiErrorCode.OtaDataUncomplete => "OTA Data Incomplete (Invalid file path or file access issue)",
                ElApiErrorCode.OtaSaveFailed => "OTA Save Failed",
                ElApiErrorCode.InvalidParameter => "Invalid Parameter",
                _ => "Unknown Error",
            };
        }
    }
}
