/*
 * Wraps a device command protocol as one typed method per operation, each building an
 * EahpCommandParameters, sending it through the inherited Execute, and turning the reply's
 * OutputPayload into a byte, ushort, string, byte array or marshalled struct. Read methods return
 * a tuple of the raw EahpCommandResult and the decoded value, which is null or an empty array when
 * the command fails or the payload is too short. Write methods pass the SessionId held in the base
 * class, which AcquireSession and SetSession set, so a session is normally set up before writes.
 * Long UTF-16 names are written in two phases: a size announcement, then even-length chunks no
 * larger than the packet size for the current ConnectionMode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.eahp.v1
{
    /// <summary>
    /// All device traffic goes through the base Execute; the class itself keeps no fields and only
    /// reads ConnectionMode and reads or writes SessionId from the base.
    /// </summary>
    public sealed class EahpApi : EahpCommandExecutor, IEahpApi
    {
        /// <summary>
        /// Opens the device by path, so ConnectionMode is known up front and ResolveMaxPacketBytes
        /// can pick the chunk size for name writes.
        /// </summary>
        public EahpApi(string devicePath, uint transmissionId, ReaderWriterLockSlim lockSlim, EahpConnectionMode connectionMode) : base(devicePath, transmissionId, lockSlim, connectionMode)
        {
        }

        /// <summary>
        /// Opens the device by MAC address; no connection mode is passed here, so whatever
        /// ConnectionMode the base sets decides the chunk size for name writes.
        /// </summary>
        public EahpApi(byte[] macAddress, uint transmissionId, ReaderWriterLockSlim lockSlim) : base(macAddress, transmissionId, lockSlim)
        {
        }

        /// <summary>
        /// Turns the first Marshal.SizeOf&lt;T&gt;() bytes of a reply into a struct by copying them
        /// to unmanaged memory and marshalling back; extra trailing bytes are ignored.
        /// </summary>
        private static T BytesToStruct<T>(byte[] data) where T : struct
        {
            int size = Marshal.SizeOf<T>();
            // Callers in this class check the payload length before calling, so this throw only
            // fires if a new caller skips that check.
            if (data.Length < size)
            {
                throw new ArgumentException($"Data length {data.Length} is less than struct size {size}");
            }

            // The try/finally frees the unmanaged buffer even when PtrToStructure throws, so no
            // memory is leaked on a bad layout.
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                // Only size bytes are copied, so a longer payload, such as a 40-byte reply for a
                // 16-byte struct, yields a struct built from bytes 0 to 15.
                Marshal.Copy(data, 0, ptr, size);
                return Marshal.PtrToStructure<T>(ptr);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        /// <summary>
        /// Gives the largest payload one name chunk may carry: 64 bytes for HidOrHogp and 64 - 11 =
        /// 53 for BridgeE, BleService and any other mode.
        /// </summary>
        private int ResolveMaxPacketBytes()
        {
            // The discard arm also covers modes not listed, so a newly added ConnectionMode value
            // gets 53 bytes unless it is given its own arm here.
            return ConnectionMode switch
            {
                EahpConnectionMode.HidOrHogp => 64,
                EahpConnectionMode.BridgeE => 64 - 11,
                EahpConnectionMode.BleService => 64 - 11,
                _ => 64 - 11
            };
        }

        // GENERAL

        public (EahpCommandResult Result, uint? SessionId) AcquireSession()
        {
            // Reads four bytes from the general command with no session id, since none exists yet;
            // a successful reply becomes the SessionId that later write methods send.
            EahpCommandResult result = Execute(
                (EahpCommand)EahpCommands.eCmd_general, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read
                }, 4
            );

            // A short or missing payload is treated like failure: the result is returned with a
            // null id and SessionId is left unchanged.
            if (result.IsSuccess && result.OutputPayload != null && result.OutputPayload.Length >= 4)
            {
                // BitConverter reads the four bytes in the host's byte order; on a little-endian
                // host bytes 01 00 00 00 give session id 1.
                SessionId = BitConverter.ToUInt32(result.OutputPayload, 0);
                return (result, SessionId);
            }

            return (result, null);
        }

        /// <summary>
        /// Writes a known session id to the device rather than asking for a new one; the write
        /// carries the id being set, not the stored one.
        /// </summary>
        public EahpCommandResult SetSession(uint sessionId)
        {
            EahpCommandResult result = Execute(
                (EahpCommand)EahpCommands.eCmd_general, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Write, SessionId = sessionId
                }, 1024
            );

            // SessionId is only replaced after the device accepts it, so a failed call leaves the
            // earlier session in place for later writes.
            if (result.IsSuccess)
            {
                SessionId = sessionId;
            }

            return result;
        }

        public (EahpCommandResult Result, byte? HostCount) GetHostCount(byte tgtPort = 0)
        {
            // Single-byte reads such as this one ask for 1 byte and return the first payload byte,
            // so a longer reply is cut to its first byte.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_getHostCount, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read, TgtPort = tgtPort
                }, 1
            );

            // Null is returned both for a failed command and for a successful one with an empty
            // payload; callers must check Result to tell the two apart.
            if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < 1)
            {
                return (result, null);
            }

            return (result, result.OutputPayload[0]);
        }

        public (EahpCommandResult Result, byte? PortStatus) GetPortStatus(byte tgtPort = 0, byte connectionNo = 0)
        {
            // ConnectionNo selects which connection's status is read; it defaults to 0 like
            // TgtPort.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_getPortStatus, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read, TgtPort = tgtPort, ConnectionNo = connectionNo
                }, 1
            );

            if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < 1)
            {
                return (result, null);
            }

            return (result, result.OutputPayload[0]);
        }

        public (EahpCommandResult Result, EahpCsCPortDeviceIdentifier? PortDeviceIdentifier) GetDeviceIdentifier(
            byte tgtPort = 0)
        {
            // The struct size is used both as the last Execute argument and as the minimum reply
            // length, so a change to the struct layout changes both.
            var structSize = Marshal.SizeOf<EahpCsCPortDeviceIdentifier>();
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_getDeviceIdentifier, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read, TgtPort = tgtPort
                }, structSize
            );

            // A reply shorter than the struct gives a null identifier instead of the exception
            // BytesToStruct would throw.
            if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < structSize)
            {
                return (result, null);
            }

            // Fields are decoded according to the struct's marshalling layout, which must match
            // the byte order the device sends.
            var identifier = BytesToStruct<EahpCsCPortDeviceIdentifier>(result.OutputPayload);
            return (result, identifier);
        }

        public (EahpCommandResult Result, ushort[] Commands) GetAvailableCommands(byte tgtPort = 0)
        {
            // The reply is a flat list of 16-bit command codes; 512 is passed as the last Execute
            // argument, cast to ushort here unlike the other calls.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_getAvailableCommand, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read, TgtPort = tgtPort
                }, (ushort)512
            );

            if (!result.IsSuccess || result.OutputPayload == null)
            {
                return (result, null);
            }

            // Integer division drops an odd trailing byte: a 7-byte payload yields three codes
            // from bytes 0–5 and byte 6 is ignored.
            int commandCount = result.OutputPayload.Length / 2;
            ushort[] commands = new ushort[commandCount];

            for (int i = 0; i < commandCount; i++)
            {
                // Each code is read in host byte order; on a little-endian host bytes 0x10 0x20
                // give 0x2010.
                commands[i] = BitConverter.ToUInt16(result.OutputPayload, i * 2);
            }

            return (result, commands);
        }

        public (EahpCommandResult Result, EahpCsCPortPowerStatus? PowerStatus) GetPowerStatus(byte tgtPort = 0)
        {
            var structSize = Marshal.SizeOf<EahpCsCPortPowerStatus>();
            // Same fixed-size struct read as GetDeviceIdentifier, here decoding
            // EahpCsCPortPowerStatus.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_getPowerStatus, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read, TgtPort = tgtPort
                }, structSize
            );

            if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < structSize)
            {
                return (result, null);
            }

            var powerStatus = BytesToStruct<EahpCsCPortPowerStatus>(result.OutputPayload);
            return (result, powerStatus);
        }

        public (EahpCommandResult Result, byte? DestinationCount) GetRecordMax(byte tgtPort = 0)
        {
            // Returns the single reply byte under the name DestinationCount.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_getRecordMax, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read, TgtPort = tgtPort
                }, 1
            );

            if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < 1)
            {
                return (result, null);
            }

            return (result, result.OutputPayload[0]);
        }

        public (EahpCommandResult Result, EahpCsCSetRecordTarget? RecordTarget) GetRecordTarget(byte tgtPort = 0)
        {
            var structSize = Marshal.SizeOf<EahpCsCSetRecordTarget>();
            // Reads the record target back in the EahpCsCSetRecordTarget layout; the write side,
            // SetRecordTarget, builds its payload by hand instead of marshalling this struct.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_getRecordTarget, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read, TgtPort = tgtPort
                }, structSize
            );

            if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < structSize)
            {
                return (result, null);
            }

            var recordTarget = BytesToStruct<EahpCsCSetRecordTarget>(result.OutputPayload);
            return (result, recordTarget);
        }

        public (EahpCommandResult Result, byte[] RecordIds) GetAvailableRecordIds(byte tgtPort = 0)
        {
            // The ArrayBuffer reply is returned as raw bytes with no decoding; an empty payload
            // gives an empty array, not null.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_getAvailableRecordIDs, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read, TgtPort = tgtPort,
                    BufferRequestType = EahpBufferRequestType.ArrayBuffer
                }, 512
            );

            if (!result.IsSuccess || result.OutputPayload == null)
            {
                return (result, null);
            }

            return (result, result.OutputPayload);
        }

        public (EahpCommandResult Result, string DeviceName) GetDeviceName(byte tgtPort = 0)
        {
            // Reads up to 64 bytes holding a UTF-16 little-endian name, which is
            // Encoding.Unicode's byte order.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_getDeviceName, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read, TgtPort = tgtPort
                }, 64
            );

            // Fewer than two bytes cannot hold one UTF-16 code unit, so such replies return a null
            // name.
            if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < 2)
            {
                return (result, null);
            }

            // Trailing NUL characters are trimmed, so a padded reply 'A',0,'B',0,0,0,0,0 decodes
            // to "AB".
            string deviceName = System.Text.Encoding.Unicode.GetString(result.OutputPayload).TrimEnd('\0');
            return (result, deviceName);
        }

        public EahpCommandResult SetDeviceName(string deviceName, byte tgtPort = 0)
        {
            // ResolveMaxPacketBytes sets the chunk size: 64 for HidOrHogp, 53 otherwise, which
            // becomes 52 after the even rounding below.
            int maxPacketBytes = ResolveMaxPacketBytes();
            // 128 bytes is 64 UTF-16 code units, so with the terminator added below the longest
            // accepted name is 63 code units.
            const int maxNameBytes = 128;

            // A null name is sent as just the terminator, two zero bytes; the appended '\0' is
            // counted in the size announced to the device.
            byte[] nameBytes = System.Text.Encoding.Unicode.GetBytes((deviceName ?? string.Empty) + '\0');
            // The limit is checked before anything is sent, so an oversized name changes nothing
            // on the device.
            if (nameBytes.Length > maxNameBytes)
            {
                return EahpCommandResult.Error(-1,
                    $"Device name is too large ({nameBytes.Length} bytes). Max is {maxNameBytes} bytes.");
            }

            // Keeps the payload a whole number of two-byte UTF-16 units, which the chunking below
            // relies on.
            if ((nameBytes.Length & 1) != 0)
            {
                return EahpCommandResult.Error(-1, "UTF-16 payload length must be even.");
            }

            // First phase: announces the total byte count with BufferRequestType.Size before any
            // data goes out; for "Mouse" that is 6 code units, so SizeValue 12.
            var resultSize = Execute(
                (EahpCommand)EahpCommands.eCmd_setDeviceName, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Write,
                    TgtPort = tgtPort,
                    SessionId = SessionId,
                    BufferRequestType = EahpBufferRequestType.Size,
                    SizeValue = (ushort)nameBytes.Length
                }, 1024);
            // If the announcement fails, no chunks are sent and the device's own failure result is
            // returned unchanged.
            if (!resultSize.IsSuccess)
            {
                return resultSize;
            }

            // Rounds the packet size down to even so no chunk splits a UTF-16 code unit: 53
            // becomes 52, while 64 stays 64.
            int chunkMax = (maxPacketBytes & 1) == 0 ? maxPacketBytes : maxPacketBytes - 1;
            // Guards against a packet size of 0 or 1, which would otherwise give a zero or
            // negative chunk and a loop that never advances.
            if (chunkMax <= 0)
            {
                chunkMax = 2;
            }

            int offset = 0;
            // Second phase: sends the name in order; an 82-byte name in BridgeE mode goes as
            // chunks of 52 and 30 bytes, in HidOrHogp mode as 64 and 18.
            while (offset < nameBytes.Length)
            {
                int remaining = nameBytes.Length - offset;
                int chunk = Math.Min(chunkMax, remaining);
                // Since the total and every earlier chunk are even, remaining stays even; this and
                // the next guard keep chunks even and positive if that ever changes.
                if ((chunk & 1) != 0)
                {
                    chunk -= 1;
                }

                if (chunk <= 0)
                {
                    chunk = Math.Min(2, remaining);
                }

                var chunkBytes = new byte[chunk];
                Array.Copy(nameBytes, offset, chunkBytes, 0, chunk);

                EahpCommandResult lastResult = null;
                // Each chunk is tried up to three times and the first success moves on; a retry
                // resends the same chunk, so earlier chunks are not repeated.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    lastResult = Execute(
                        (EahpCommand)EahpCommands.eCmd_setDeviceName, new EahpCommandParameters
                        {
                            AccessMode = EahpAccessMode.Write,
                            TgtPort = tgtPort,
                            SessionId = SessionId,
                            BufferRequestType = EahpBufferRequestType.ArrayBuffer,
                            InputPayload = chunkBytes
                        }, 1024);

                    if (lastResult.IsSuccess)
                    {
                        break;
                    }
                }

                // A chunk that fails all three attempts ends the write with its last result;
                // chunks already sent stay on the device.
                if (lastResult == null || !lastResult.IsSuccess)
                {
                    return lastResult ?? EahpCommandResult.Error(-1, "Unknown write error");
                }

                // offset only advances after a chunk succeeds, so the loop ends exactly when every
                // byte has been accepted.
                offset += chunk;
            }

            // A fresh Success is returned rather than the last chunk's result, so payload data
            // from the chunk replies is not passed back.
            return EahpCommandResult.Success();
        }

        public EahpCommandResult SetRecordTarget(byte tgtPort, byte index, byte[] targetList)
        {
            // The payload is [count, index, targets...]; for index 1 and targets {4, 7} the bytes
            // are {2, 1, 4, 7}. The count byte keeps only the low 8 bits of targetList.Length.
            byte[] targetListBytes = new byte[2 + targetList.Length];
            targetListBytes[0] = (byte)targetList.Length;
            targetListBytes[1] = index;
            Array.Copy(targetList, 0, targetListBytes, 2, targetList.Length);

            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_setRecordTarget, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Write,
                    TgtPort = tgtPort,
                    SessionId = SessionId,
                    InputPayload = targetListBytes
                }, 1024);

            return result;
        }

        public EahpCommandResult Reboot(byte tgtPort = 0)
        {
            // Sends the reboot as a session write with no payload and returns the device's result
            // unchanged.
            return Execute(
                (EahpCommand)EahpCommands.eCmd_reboot, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Write, TgtPort = tgtPort, SessionId = SessionId
                }, 1024
            );
        }

        public (EahpCommandResult Result, List<EahpDataParsers.PhysicalInputDefinition> InputDefinitions)
            GetPhysicalInputList(byte tgtPort = 0)
        {
            // Reads the physical input list as an ArrayBuffer of up to 256 bytes; decoding is left
            // to EahpDataParsers.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_getPhysicalInputList, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read, TgtPort = tgtPort,
                    BufferRequestType = EahpBufferRequestType.ArrayBuffer
                }, 256
            );

            if (!result.IsSuccess || result.OutputPayload == null)
            {
                return (result, null);
            }

            // ParsePhysicalInputData gets the whole payload, including an empty one from a
            // successful command.
            var inputList = EahpDataParsers.ParsePhysicalInputData(result.OutputPayload);
            return (result, inputList);
        }

        public (EahpCommandResult Result, byte? VendorDefined) GetButtonToVendorDefined(byte tgtPort = 0,
            byte physicalInputId = 0)
        {
            // The physical input id travels in the Definition parameter, not in the payload; the
            // reply is one mapping byte.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_getButtonToVendorDefined, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read, TgtPort = tgtPort, Definition = physicalInputId
                }, 1
            );

            if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < 1)
            {
                return (result, null);
            }

            return (result, result.OutputPayload[0]);
        }

        public EahpCommandResult SetButtonToVendorDefined(byte tgtPort, byte physicalInputId, byte vendorDefined)
        {
            // Same addressing as the getter, with the new mapping as a one-byte payload.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_setButtonToVendorDefined, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Write, TgtPort = tgtPort, SessionId = SessionId,
                    Definition = physicalInputId, InputPayload = new[] { vendorDefined }
                }, 1024
            );

            return result;
        }

        public (EahpCommandResult Result, EahpCsHStorageInfo? StorageInfo) GetStorageInfo(byte tgtPort = 0)
        {
            var structSize = Marshal.SizeOf<EahpCsHStorageInfo>();
            // Same fixed-size struct read, decoding EahpCsHStorageInfo.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_getStorageInfo, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read, TgtPort = tgtPort
                }, structSize
            );

            if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < structSize)
            {
                return (result, null);
            }

            var storageInfo = BytesToStruct<EahpCsHStorageInfo>(result.OutputPayload);
            return (result, storageInfo);
        }

        public EahpCommandResult ResetData(byte tgtPort = 0,
            EahpResetType resetType = EahpResetType.UserData)
        {
            // The reset kind goes as one payload byte taken from the enum value; UserData is the
            // default.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_resetData, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Write, TgtPort = tgtPort, SessionId = SessionId,
                    InputPayload = new[] { (byte)resetType }
                }, 1024
            );
            return result;
        }

        public (EahpCommandResult Result, EahpCsPListPairedState? PairedState) GetPairedStateList(byte tgtPort = 0)
        {
            var structSize = Marshal.SizeOf<EahpCsPListPairedState>();
            // Reads the paired state as one fixed-size EahpCsPListPairedState struct, not as a
            // variable-length list.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_getPairedStateList, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read, TgtPort = tgtPort
                }, structSize
            );

            if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < structSize)
            {
                return (result, null);
            }

            var pairedState = BytesToStruct<EahpCsPListPairedState>(result.OutputPayload);
            return (result, pairedState);
        }

        public (EahpCommandResult Result, byte[] PairedInfo) GetPairedInfo(byte tgtPort = 0, byte connectionNo = 0)
        {
            // Returns up to 16 raw bytes for the chosen connection without decoding them.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_getPairedInfo, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read, TgtPort = tgtPort, ConnectionNo = connectionNo
                }, 16
            );

            if (!result.IsSuccess || result.OutputPayload == null)
            {
                return (result, null);
            }

            return (result, result.OutputPayload);
        }

        public (EahpCommandResult Result, byte? DonglePairedState) GetDonglePairedState(byte tgtPort = 0,
            byte connectionNo = 0)
        {
            // One state byte for the dongle connection chosen by ConnectionNo.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_getDonglePairedState, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read, TgtPort = tgtPort, ConnectionNo = connectionNo
                }, 1
            );

            if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < 1)
            {
                return (result, null);
            }

            return (result, result.OutputPayload[0]);
        }

        public EahpCommandResult StartDiscovery(byte tgtPort = 0)
        {
            // Starts discovery with no payload; the results are read later with
            // GetDiscoveredDeviceList.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_startDiscovery, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Write, TgtPort = tgtPort, SessionId = SessionId
                }, 1024
            );

            return result;
        }

        public (EahpCommandResult Result, byte[] DiscoveredDeviceList) GetDiscoveredDeviceList(byte tgtPort = 0)
        {
            // Raw discovery list of up to 256 bytes, returned without parsing.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_getDiscoveredDeviceList, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read, TgtPort = tgtPort,
                    BufferRequestType = EahpBufferRequestType.ArrayBuffer
                }, 256
            );

            if (!result.IsSuccess || result.OutputPayload == null)
            {
                return (result, null);
            }

            return (result, result.OutputPayload);
        }

        public EahpCommandResult CancelDiscovery(byte tgtPort = 0)
        {
            // Stops a discovery begun by StartDiscovery; carries only port and session.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_cancelDiscovery, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Write, TgtPort = tgtPort, SessionId = SessionId
                }, 1024
            );

            return result;
        }

        public EahpCommandResult CancelDonglePairingMode(byte tgtPort = 0)
        {
            // Cancels dongle pairing mode for the port as a whole; no connection number is sent.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_cancelDonglePairingMode, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Write, TgtPort = tgtPort, SessionId = SessionId
                }, 1024
            );

            return result;
        }

        public EahpCommandResult StartDonglePairing(byte tgtPort, byte connectionNo, byte[] macAddress,
            byte addressType = 0)
        {
            // The peer's address and address type go in their own MacAddress and AddressType
            // parameters rather than in InputPayload.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_startDonglePairing, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Write, TgtPort = tgtPort, SessionId = SessionId,
                    ConnectionNo = connectionNo, MacAddress = macAddress, AddressType = addressType
                }, 1024
            );

            return result;
        }

        public EahpCommandResult RemoveDonglePairedDevice(byte tgtPort, byte connectionNo)
        {
            // Removes the dongle pairing held in the given connection slot.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_removeDonglePairedDevice, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Write, TgtPort = tgtPort, SessionId = SessionId,
                    ConnectionNo = connectionNo
                }, 1024
            );

            return result;
        }

        public EahpCommandResult StartDonglePairingMode(byte tgtPort, byte connectionNo)
        {
            // Enters dongle pairing mode for one connection slot, unlike the cancel call, which
            // takes no slot.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_startDonglePairingMode, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Write, TgtPort = tgtPort, SessionId = SessionId,
                    ConnectionNo = connectionNo
                }, 1024
            );

            return result;
        }

        public (EahpCommandResult Result, byte? BluetoothPairedState) GetBluetoothPairedState(byte tgtPort = 0,
            byte connectionNo = 0)
        {
            // The Bluetooth counterpart of GetDonglePairedState, with the same one-byte reply.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_getBluetoothPairedState, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read, TgtPort = tgtPort, ConnectionNo = connectionNo
                }, 1
            );

            if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < 1)
            {
                return (result, null);
            }

            return (result, result.OutputPayload[0]);
        }

        public EahpCommandResult CancelBluetoothPairingMode(byte tgtPort = 0)
        {
            // Cancels Bluetooth pairing mode for the port; like the dongle cancel it takes no
            // connection number.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_cancelBluetoothPairingMode, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Write, TgtPort = tgtPort, SessionId = SessionId
                }, 1024
            );

            return result;
        }

        public EahpCommandResult StartBluetoothPairingMode(byte tgtPort, byte connectionNo)
        {
            // Enters Bluetooth pairing mode for one connection slot.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_startBluetoothPairingMode, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Write, TgtPort = tgtPort, SessionId = SessionId,
                    ConnectionNo = connectionNo
                }, 1024
            );

            return result;
        }

        public EahpCommandResult RemoveBluetoothPairedDevice(byte tgtPort, byte connectionNo)
        {
            // Removes the Bluetooth pairing in the given slot.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_removeBluetoothPairedDevice, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Write, TgtPort = tgtPort, SessionId = SessionId,
                    ConnectionNo = connectionNo
                }, 1024
            );

            return result;
        }

        public EahpCommandResult ResetRecordTarget(byte tgtPort = 0)
        {
            // Sends the reset with no payload; GetRecordTarget shows the state afterwards.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_resetRecordTarget, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Write, TgtPort = tgtPort, SessionId = SessionId
                }, 1024
            );

            return result;
        }

        // FeatureId

        public (EahpCommandResult Result, ushort[] FunctionIds) GetFunctionIdList(byte tgtPort = 0)
        {
            // The function id list is a flat array of 16-bit ids read in host byte order, decoded
            // like GetAvailableCommands.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_getFunctionIDList, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read, TgtPort = tgtPort,
                    BufferRequestType = EahpBufferRequestType.ArrayBuffer
                }, 512
            );

            if (!result.IsSuccess || result.OutputPayload == null)
            {
                return (result, null);
            }

            // An odd trailing byte is dropped: 5 bytes give 2 ids.
            int functionCount = result.OutputPayload.Length / 2;
            ushort[] functionIds = new ushort[functionCount];

            for (int i = 0; i < functionCount; i++)
            {
                functionIds[i] = BitConverter.ToUInt16(result.OutputPayload, i * 2);
            }

            return (result, functionIds);
        }

        public (EahpCommandResult Result, EahpCsFIdInfo FunctionInfo) GetFunctionIdInfo(byte tgtPort,
            ushort functionId)
        {
            // The reply is a header struct followed by DataSize data bytes and then NameSize bytes
            // of UTF-16 name.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_getFunctionIDInfo, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read, TgtPort = tgtPort, FunctionId = functionId
                }, 256
            );

            // Only the header has to be present; data and name are each read only if the payload
            // is long enough for them.
            if (!result.IsSuccess || result.OutputPayload == null ||
                result.OutputPayload.Length < Marshal.SizeOf<EahpCsFIdInfoHeader>())
            {
                return (result, null);
            }

            var header = BytesToStruct<EahpCsFIdInfoHeader>(result.OutputPayload);

            // Data is always sized from the header, so when the payload is too short to copy it,
            // it stays an array of zeros of the announced length.
            EahpCsFIdInfo functionInfo = new EahpCsFIdInfo
            {
                FunctionId = header.FunctionId, Data = new byte[header.DataSize], Name = string.Empty
            };
            int offset = Marshal.SizeOf<EahpCsFIdInfoHeader>();
            // With a 6-byte header, DataSize 4 and NameSize 6, the data is bytes 6–9 and the name
            // is bytes 10–15 of the payload.
            if (header.DataSize > 0 && (result.OutputPayload.Length >= offset + header.DataSize))
            {
                Array.Copy(result.OutputPayload, offset, functionInfo.Data, 0, header.DataSize);
            }

            // The name is only decoded when the whole of header, data and name fits; otherwise
            // Name stays the empty string set above.
            if (header.NameSize > 0 && result.OutputPayload.Length >= offset + header.DataSize + header.NameSize)
            {
                functionInfo.Name = System.Text.Encoding.Unicode
                    .GetString(result.OutputPayload, offset + header.DataSize, header.NameSize)
                    .TrimEnd('\0');
            }

            return (result, functionInfo);
        }

        public (EahpCommandResult Result, EahpCsFCustomIdStorageInfo? CustomStorageInfo) GetCustomIdStorageInfo(
            byte tgtPort = 0)
        {
            var structSize = Marshal.SizeOf<EahpCsFCustomIdStorageInfo>();
            // Same fixed-size struct read, decoding EahpCsFCustomIdStorageInfo.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_getCustomIDStorageInfo, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read, TgtPort = tgtPort
                }, structSize
            );

            if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < structSize)
            {
                return (result, null);
            }

            var customStorageInfo = BytesToStruct<EahpCsFCustomIdStorageInfo>(result.OutputPayload);
            return (result, customStorageInfo);
        }

        public (EahpCommandResult Result, ushort[] MacroIds) GetMacroIdList(byte tgtPort = 0)
        {
            // Macro ids are decoded like function ids, two bytes each in host order, with an odd
            // trailing byte dropped.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_getMacroIDList, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read, TgtPort = tgtPort,
                    BufferRequestType = EahpBufferRequestType.ArrayBuffer
                }, 512
            );

            if (!result.IsSuccess || result.OutputPayload == null)
            {
                return (result, null);
            }

            int macroCount = result.OutputPayload.Length / 2;
            ushort[] macroIds = new ushort[macroCount];

            for (int i = 0; i < macroCount; i++)
            {
                macroIds[i] = BitConverter.ToUInt16(result.OutputPayload, i * 2);
            }

            return (result, macroIds);
        }

        public (EahpCommandResult Result, byte[] ExecuteMethodIds) GetExecuteMethodIdList(byte tgtPort = 0)
        {
            // Execute-method ids come back one byte each, so the raw payload is returned as is.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_getExecuteMethodIDList, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read, TgtPort = tgtPort,
                    BufferRequestType = EahpBufferRequestType.ArrayBuffer
                }, 512
            );

            if (!result.IsSuccess || result.OutputPayload == null)
            {
                return (result, null);
            }

            return (result, result.OutputPayload);
        }

        public (EahpCommandResult Result, ushort? FunctionInfo) AddCustomId(byte tgtPort, byte[] data, string name)
        {
            // The name is encoded as UTF-16 with no terminator added, unlike SetDeviceName and
            // SetProfileName.
            byte[] nameBytes = System.Text.Encoding.Unicode.GetBytes(name);
            // The payload is a 6-byte header, then the data, then the name; data of 3 bytes and
            // name "ab" give 6 + 3 + 4 = 13 bytes.
            byte[] payload = new byte[6 + data.Length + nameBytes.Length];
            // Bytes 0–1 stay zero; bytes 2–3 hold the data length and 4–5 the name length, each
            // written in host byte order.
            BitConverter.GetBytes((ushort)data.Length).CopyTo(payload, 2);
            BitConverter.GetBytes((ushort)nameBytes.Length).CopyTo(payload, 4);
            Array.Copy(data, 0, payload, 6, data.Length);
            Array.Copy(nameBytes, 0, payload, 6 + data.Length, nameBytes.Length);
            return AddCustomId(tgtPort, payload);
        }

        public (EahpCommandResult Result, ushort? FunctionInfo) AddCustomId(byte tgtPort, byte[] payload)
        {
            // The device answers with a two-byte value, returned as the FunctionInfo ushort, which
            // callers can pass as functionId to EditCustomId or RemoveCustomId.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_addCustomID, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Write, TgtPort = tgtPort, SessionId = SessionId, InputPayload = payload
                }, 2
            );

            // Without two reply bytes the new id cannot be read, so null is returned even when the
            // command itself succeeded.
            if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < 2)
            {
                return (result, null);
            }

            return (result, BitConverter.ToUInt16(result.OutputPayload, 0));
        }

        public EahpCommandResult EditCustomId(byte tgtPort, ushort functionId, byte[] data, string name)
        {
            // The name is encoded without a terminator, as in AddCustomId.
            byte[] nameBytes = System.Text.Encoding.Unicode.GetBytes(name);
            // The header is 4 bytes rather than AddCustomId's 6, because the target id travels in
            // the FunctionId parameter; data of 3 bytes and name "ab" give 11 bytes.
            byte[] payload = new byte[4 + data.Length + nameBytes.Length];
            BitConverter.GetBytes((ushort)data.Length).CopyTo(payload, 0);
            BitConverter.GetBytes((ushort)nameBytes.Length).CopyTo(payload, 2);
            Array.Copy(data, 0, payload, 4, data.Length);
            Array.Copy(nameBytes, 0, payload, 4 + data.Length, nameBytes.Length);
            return EditCustomId(tgtPort, functionId, payload);
        }

        public EahpCommandResult EditCustomId(byte tgtPort, ushort functionId, byte[] payload)
        {
            // The payload is sent as given, so callers using this overload must build the 4-byte
            // length header themselves.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_editCustomID, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Write, TgtPort = tgtPort, SessionId = SessionId,
                    FunctionId = functionId, InputPayload = payload
                }, 1024
            );

            return result;
        }

        public EahpCommandResult RemoveCustomId(byte tgtPort, ushort functionId)
        {
            // Removes the custom id named by FunctionId; no payload is sent.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_removeCustomID, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Write, TgtPort = tgtPort, SessionId = SessionId,
                    FunctionId = functionId
                }, 1024
            );

            return result;
        }

        public (EahpCommandResult Result, EahpCsFpEventOperation[] EventOperations) GetEventOperationList(byte tgtPort,
            byte profilePosition)
        {
            // Reads one profile's event operations as an array of fixed-size
            // EahpCsFpEventOperation records.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_getEventOperationList, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read, TgtPort = tgtPort, ProfilePosition = profilePosition,
                    ProfileRequestType = EahpProfileRequestType.ProfileId,
                    BufferRequestType = EahpBufferRequestType.ArrayBuffer
                }, 512
            );

            if (!result.IsSuccess || result.OutputPayload == null)
            {
                return (result, null);
            }

            int structSize = Marshal.SizeOf<EahpCsFpEventOperation>();
            // A trailing partial record is dropped: with 8-byte records, a 20-byte payload gives 2
            // operations.
            int operationCount = result.OutputPayload.Length / structSize;
            EahpCsFpEventOperation[] eventOperations = new EahpCsFpEventOperation[operationCount];

            for (int i = 0; i < operationCount; i++)
            {
                // Each record is copied to its own buffer so BytesToStruct reads from offset 0 of
                // exactly one record.
                var operationData = new byte[structSize];
                Array.Copy(result.OutputPayload, i * structSize, operationData, 0, structSize);
                eventOperations[i] = BytesToStruct<EahpCsFpEventOperation>(operationData);
            }

            return (result, eventOperations);
        }

        public (EahpCommandResult Result, EahpCsFpEventOperation[] EventOperations) GetAllEventOperationList(
            byte tgtPort)
        {
            // Same command as GetEventOperationList but with AllProfiles and position 0, so the
            // reply covers every profile and may be larger.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_getEventOperationList, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read, TgtPort = tgtPort, ProfilePosition = 0,
                    ProfileRequestType = EahpProfileRequestType.AllProfiles,
                    BufferRequestType = EahpBufferRequestType.ArrayBuffer
                }, 1024
            );

            if (!result.IsSuccess || result.OutputPayload == null)
            {
                return (result, null);
            }

            int structSize = Marshal.SizeOf<EahpCsFpEventOperation>();
            int operationCount = result.OutputPayload.Length / structSize;
            EahpCsFpEventOperation[] eventOperations = new EahpCsFpEventOperation[operationCount];

            for (int i = 0; i < operationCount; i++)
            {
                var operationData = new byte[structSize];
                Array.Copy(result.OutputPayload, i * structSize, operationData, 0, structSize);
                eventOperations[i] = BytesToStruct<EahpCsFpEventOperation>(operationData);
            }

            return (result, eventOperations);
        }

        public (EahpCommandResult Result, byte? EventOperationMax) GetEventOperationMax(byte tgtPort = 0)
        {
            // One-byte reply returned as the maximum number of event operations.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_getEventOperationMax, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read, TgtPort = tgtPort
                }, 1
            );

            if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < 1)
            {
                return (result, null);
            }

            return (result, result.OutputPayload[0]);
        }

        public EahpCommandResult SetEventOperation(byte tgtPort, byte profilePosition, byte physicalInputId,
            byte executeMethod, ushort functionId)
        {
            // The condition mask and profile target mask are always sent as zero by this overload.
            byte byteConditionMask = 0;
            ushort profileTargetMask = 0;
            // Layout: [0] input id, [1] condition mask, [2–3] target mask, [4] execute method,
            // [5–6] function id, both 16-bit fields low byte first.
            byte[] outputPayload = new byte[7];
            outputPayload[0] = physicalInputId;
            outputPayload[1] = byteConditionMask;
            outputPayload[2] = (byte)(profileTargetMask & 0xFF);
            outputPayload[3] = (byte)((profileTargetMask >> 8) & 0xFF);
            outputPayload[4] = executeMethod;
            // Function id 0x1234 is written as 0x34 then 0x12, whatever the host's byte order.
            outputPayload[5] = (byte)(functionId & 0xFF);
            outputPayload[6] = (byte)((functionId >> 8) & 0xFF);

            return SetEventOperation(tgtPort, profilePosition, outputPayload);
        }

        public EahpCommandResult SetEventOperation(byte tgtPort, byte profilePosition, byte[] payload)
        {
            // Sends a 7-byte event record built by the overload above, or any payload a caller
            // supplies, for the profile given by position.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_setEventOperation, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Write, TgtPort = tgtPort, SessionId = SessionId,
                    ProfilePosition = profilePosition,
                    ProfileRequestType = EahpProfileRequestType.ProfileId, InputPayload = payload
                }, 1024
            );

            return result;
        }

        public EahpCommandResult ResetEventOperation(byte tgtPort, byte profilePosition, byte physicalInputId)
        {
            // Resets a single input's event: the input id goes as a one-byte payload with the
            // ProfileId request type.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_resetEventOperation, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Write, TgtPort = tgtPort, SessionId = SessionId,
                    ProfilePosition = profilePosition,
                    ProfileRequestType = EahpProfileRequestType.ProfileId, InputPayload = new[] { physicalInputId }
                }, 1024
            );

            return result;
        }

        public EahpCommandResult ResetEventOperation(byte tgtPort, byte profilePosition)
        {
            // With no input id this sends no payload and uses the Profile request type instead of
            // ProfileId.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_resetEventOperation, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Write, TgtPort = tgtPort, SessionId = SessionId,
                    ProfilePosition = profilePosition,
                    ProfileRequestType = EahpProfileRequestType.Profile
                }, 1024
            );

            return result;
        }

        public EahpCommandResult SetProfileName(
            byte tgtPort,
            byte profilePosition,
            string profileName,
            int maxPacketBytes = 0,
            int maxNameBytes = 128,
            int maxRetry = 1)
        {
            // A value of 0 or less means the connection mode's default from ResolveMaxPacketBytes.
            if (maxPacketBytes <= 0)
            {
                maxPacketBytes = ResolveMaxPacketBytes();
            }

            // Encoded and terminated as in SetDeviceName; the 128-byte default limit allows 63
            // code units plus the terminator.
            byte[] nameBytes = System.Text.Encoding.Unicode.GetBytes((profileName ?? string.Empty) + '\0');
            if (nameBytes.Length > maxNameBytes)
            {
                return EahpCommandResult.Error(-1,
                    $"Profile name is too large ({nameBytes.Length} bytes). Max is {maxNameBytes} bytes.");
            }

            if ((nameBytes.Length & 1) != 0)
            {
                return EahpCommandResult.Error(-1, "UTF-16 payload length must be even.");
            }

            // Announces the total size first; a failure here stops the write before any chunk is
            // sent.
            var resultSize = Execute(
                (EahpCommand)EahpCommands.eCmd_setProfileName, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Write,
                    TgtPort = tgtPort,
                    SessionId = SessionId,
                    ProfilePosition = profilePosition,
                    ProfileRequestType = EahpProfileRequestType.Profile,
                    BufferRequestType = EahpBufferRequestType.Size,
                    SizeValue = (ushort)nameBytes.Length
                }, 1024);
            if (!resultSize.IsSuccess)
            {
                return resultSize;
            }

            // Rounds down to an even chunk as in SetDeviceName; a caller passing 1 gets chunkMax
            // 0, which the guard below raises to 2.
            int chunkMax = (maxPacketBytes & 1) == 0 ? maxPacketBytes : maxPacketBytes - 1;
            if (chunkMax <= 0)
            {
                chunkMax = 2;
            }

            int offset = 0;
            while (offset < nameBytes.Length)
            {
                int remaining = nameBytes.Length - offset;
                int chunk = Math.Min(chunkMax, remaining);
                if ((chunk & 1) != 0)
                {
                    chunk -= 1;
                }

                if (chunk <= 0)
                {
                    chunk = Math.Min(2, remaining);
                }

                var chunkBytes = new byte[chunk];
                Array.Copy(nameBytes, offset, chunkBytes, 0, chunk);

                EahpCommandResult lastResult = null;
                // Tries each chunk up to maxRetry times; the default 1 means no retry, and 0 or
                // less makes no attempt, so the first chunk returns the "Unknown write error"
                // result.
                for (int attempt = 0; attempt < maxRetry; attempt++)
                {
                    lastResult = Execute(
                        (EahpCommand)EahpCommands.eCmd_setProfileName, new EahpCommandParameters
                        {
                            AccessMode = EahpAccessMode.Write,
                            TgtPort = tgtPort,
                            SessionId = SessionId,
                            ProfilePosition = profilePosition,
                            ProfileRequestType = EahpProfileRequestType.Profile,
                            BufferRequestType = EahpBufferRequestType.ArrayBuffer,
                            InputPayload = chunkBytes
                        }, 1024);

                    if (lastResult.IsSuccess)
                    {
                        break;
                    }
                }

                // lastResult is null only when maxRetry is 0 or less; any other failure returns
                // the device's last result.
                if (lastResult == null || !lastResult.IsSuccess)
                {
                    return lastResult ?? EahpCommandResult.Error(-1, "Unknown write error");
                }

                offset += chunk;
            }

            return EahpCommandResult.Success();
        }

        public (EahpCommandResult Result, string ProfileName) GetProfileName(byte tgtPort, byte profilePosition, int maxReadBytes = 128)
        {
            // A read size of 0 or less falls back to 128 bytes.
            if (maxReadBytes <= 0)
            {
                maxReadBytes = 128;
            }

            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_getProfileName, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read,
                    TgtPort = tgtPort,
                    ProfilePosition = profilePosition,
                    ProfileRequestType = EahpProfileRequestType.Profile,
                    BufferRequestType = EahpBufferRequestType.ArrayBuffer
                }, maxReadBytes);

            // A one-byte payload is accepted here, unlike GetDeviceName, which requires at least
            // two bytes.
            if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < 1)
            {
                return (result, null);
            }

            // Trailing NULs are trimmed, so a 128-byte buffer holding "P1" and zero padding
            // returns "P1".
            var str = System.Text.Encoding.Unicode.GetString(result.OutputPayload).TrimEnd('\0');
            return (result, str);
        }
// BUTTON

        public (EahpCommandResult Result, byte? GeneralMapping) GetButtonToGeneral(byte tgtPort = 0,
            byte physicalInputId = 0)
        {
            // The physical input id goes in Definition and the reply is one mapping byte.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_getButtonToGeneral, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read, TgtPort = tgtPort, Definition = physicalInputId
                }, 1
            );

            if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < 1)
            {
                return (result, null);
            }

            return (result, result.OutputPayload[0]);
        }

        public EahpCommandResult SetButtonToGeneral(byte tgtPort, byte physicalInputId, byte generalMapping)
        {
            // Maps one physical input, given by Definition, to a general mapping byte.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_setButtonToGeneral, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Write, TgtPort = tgtPort, SessionId = SessionId,
                    Definition = physicalInputId, InputPayload = new[] { generalMapping }
                }, 1024
            );

            return result;
        }

        public EahpCommandResult SetButtonToGeneral(byte tgtPort, byte generalMapping)
        {
            // This overload sets no Definition, so whichever default EahpCommandParameters gives
            // that field is sent.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_setButtonToGeneral, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Write, TgtPort = tgtPort, SessionId = SessionId,
                    InputPayload = new[] { generalMapping }
                }, 1024
            );

            return result;
        }

        // CURSOR

        public (EahpCommandResult Result, EahpCmScrollByCursor? Settings) GetScrollByCursor(byte tgtPort = 0)
        {
            // Same fixed-size struct read, decoding EahpCmScrollByCursor.
            var structSize = Marshal.SizeOf<EahpCmScrollByCursor>();
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_getScrollByCursor, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read, TgtPort = tgtPort
                }, structSize
            );

            if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < structSize)
            {
                return (result, null);
            }

            var settings = BytesToStruct<EahpCmScrollByCursor>(result.OutputPayload);
            return (result, settings);
        }

        public EahpCommandResult SetScrollByCursor(byte tgtPort, byte up, byte down, byte left, byte right)
        {
            // The four directions go as one payload in the fixed order up, down, left, right.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_setScrollByCursor, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Write, TgtPort = tgtPort, SessionId = SessionId,
                    InputPayload = new[] { up, down, left, right }
                }, 1024
            );

            return result;
        }

        // DRAM

        public (EahpCommandResult Result, byte? ReportRate) GetReportRate(byte tgtPort = 0)
        {
            // One-byte report rate read with eCmd_getReportRate.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_getReportRate, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read, TgtPort = tgtPort
                }, 1
            );

            if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < 1)
            {
                return (result, null);
            }

            return (result, result.OutputPayload[0]);
        }

        public EahpCommandResult SetReportRateDram(byte tgtPort, byte reportRate)
        {
            // Sends eCmd_setReportRate; SetReportRate below sends the separate
            // eCmd_setReportRateCurrent command.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_setReportRate, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Write, TgtPort = tgtPort, SessionId = SessionId,
                    InputPayload = new[] { reportRate }
                }, 1024
            );

            return result;
        }

        public (EahpCommandResult Result, EahpStepRange[] AvailableDpiList) GetAvailableDpiList(byte tgtPort = 0)
        {
            // The reply is a stack of 6-byte entries, each a start, step and count as 16-bit
            // values in host order.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_getAvailableDpiList, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read, TgtPort = tgtPort,
                    BufferRequestType = EahpBufferRequestType.StepStackBuffer
                }, 256
            );

            // Unlike most readers, failure or a short reply gives an empty array, not null, so
            // callers cannot tell the two apart by the value alone.
            if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < 6)
            {
                return (result, Array.Empty<EahpStepRange>());
            }

            var list = new List<EahpStepRange>();
            // i + 5 < Length requires a full 6-byte entry: 14 bytes give entries at 0 and 6, and
            // the last 2 bytes are ignored.
            for (int i = 0; i + 5 < result.OutputPayload.Length; i += 6)
            {
                ushort start = BitConverter.ToUInt16(result.OutputPayload, i);
                ushort step = BitConverter.ToUInt16(result.OutputPayload, i + 2);
                ushort count = BitConverter.ToUInt16(result.OutputPayload, i + 4);
                list.Add(new EahpStepRange { Start = start, Step = step, Count = count });
            }

            return (result, list.ToArray());
        }

        public (EahpCommandResult Result, ushort? Dpi) GetDpiDram(byte tgtPort)
        {
            // Reads a two-byte DPI value in host byte order.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_getDPIDram, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read, TgtPort = tgtPort
                }, 2
            );

            if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < 2)
            {
                return (result, null);
            }

            return (result, BitConverter.ToUInt16(result.OutputPayload, 0));
        }

        public EahpCommandResult SetDpiDram(byte tgtPort, ushort dpi)
        {
            // BitConverter writes the DPI in host byte order, the same order GetDpiDram reads it
            // in.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_setDPIDram, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Write, TgtPort = tgtPort, SessionId = SessionId,
                    InputPayload = BitConverter.GetBytes(dpi)
                }, 1024
            );

            return result;
        }

        // CURRENT

        public (EahpCommandResult Result, byte? ProfileSelect) GetProfileSelect(byte tgtPort = 0)
        {
            // One-byte reply returned as the selected profile.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_getProfileSelect, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read, TgtPort = tgtPort
                }, 1
            );

            if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < 1)
            {
                return (result, null);
            }

            return (result, result.OutputPayload[0]);
        }

        public EahpCommandResult SetProfileSelect(byte tgtPort, byte profileSelect)
        {
            // Sends the profile selection as a single payload byte.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_setProfileSelect, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Write, TgtPort = tgtPort, SessionId = SessionId,
                    InputPayload = new[] { profileSelect }
                }, 1024
            );

            return result;
        }

        public EahpCommandResult SetReportRate(byte tgtPort, byte reportRate)
        {
            // Uses eCmd_setReportRateCurrent, a different command from SetReportRateDram's
            // eCmd_setReportRate.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_setReportRateCurrent, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Write, TgtPort = tgtPort, SessionId = SessionId,
                    InputPayload = new[] { reportRate }
                }, 1024
            );

            return result;
        }

        public (EahpCommandResult Result, byte? VScrollSetting) GetVScrollSettings(byte tgtPort, byte profilePosition)
        {
            // Reads one profile's vertical scroll byte, addressed by position with the ProfileId
            // request type.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_getVScrollSettings, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read, TgtPort = tgtPort, ProfilePosition = profilePosition,
                    ProfileRequestType = EahpProfileRequestType.ProfileId
                }, 1
            );

            if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < 1)
            {
                return (result, null);
            }

            return (result, result.OutputPayload[0]);
        }

        public EahpCommandResult SetVScrollSettings(byte tgtPort, byte profilePosition, byte vScrollSetting)
        {
            // Writes the vertical scroll byte with the same addressing as the getter.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_setVScrollSettings, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Write, TgtPort = tgtPort, SessionId = SessionId,
                    ProfilePosition = profilePosition, ProfileRequestType = EahpProfileRequestType.ProfileId,
                    InputPayload = new[] { vScrollSetting }
                }, 1024
            );

            return result;
        }

        public (EahpCommandResult Result, byte? HScrollSetting) GetHScrollSettings(byte tgtPort, byte profilePosition)
        {
            // Horizontal counterpart of GetVScrollSettings, with the same addressing and a
            // one-byte reply.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_getHScrollSettings, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read, TgtPort = tgtPort, ProfilePosition = profilePosition,
                    ProfileRequestType = EahpProfileRequestType.ProfileId
                }, 1
            );

            if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < 1)
            {
                return (result, null);
            }

            return (result, result.OutputPayload[0]);
        }

        public EahpCommandResult SetHScrollSettings(byte tgtPort, byte profilePosition, byte hScrollSetting)
        {
            // Writes the horizontal scroll byte for the given profile.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_setHScrollSettings, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Write, TgtPort = tgtPort, SessionId = SessionId,
                    ProfilePosition = profilePosition, ProfileRequestType = EahpProfileRequestType.ProfileId,
                    InputPayload = new[] { hScrollSetting }
                }, 1024
            );

            return result;
        }

        public (EahpCommandResult Result, EahpCmFpDoDpi? DpiSettings) GetDpiSettings(byte tgtPort,
            byte profilePosition)
        {
            // Reads the profile's DPI settings as one fixed-size EahpCmFpDoDpi struct.
            var structSize = Marshal.SizeOf<EahpCmFpDoDpi>();
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_getDPISettings, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read, TgtPort = tgtPort, ProfilePosition = profilePosition,
                    ProfileRequestType = EahpProfileRequestType.ProfileId
                }, structSize
            );

            if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < structSize)
            {
                return (result, null);
            }

            var dpiSettings = BytesToStruct<EahpCmFpDoDpi>(result.OutputPayload);
            return (result, dpiSettings);
        }

        public EahpCommandResult SetDpiSetting(byte tgtPort, byte profilePosition, byte dpiIndex)
        {
            // Sends one payload byte, the DPI index, for the given profile.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_setDPISetting, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Write, TgtPort = tgtPort, SessionId = SessionId,
                    ProfilePosition = profilePosition, ProfileRequestType = EahpProfileRequestType.ProfileId,
                    InputPayload = new[] { dpiIndex }
                }, 1024
            );

            return result;
        }

        public (EahpCommandResult Result, ushort[] DpiSettingList) GetDpiSettingList(byte tgtPort,
            byte profilePosition)
        {
            // The reply is a count byte followed by that many 16-bit DPI values, which is the
            // layout SetDpiSettings writes.
            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_getDPISettingList, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read, TgtPort = tgtPort, ProfilePosition = profilePosition,
                    BufferRequestType = EahpBufferRequestType.ArrayBuffer
                }, 1024
            );

            // At least the count byte and one value are required; shorter replies give an empty
            // array.
            if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < 3)
            {
                return (result, Array.Empty<ushort>());
            }

            // The count byte limits how many values are read, so zero padding after them is
            // ignored.
            var applyCount = result.OutputPayload[0];
            var list = new List<ushort>();
            for (int i = 0; i < applyCount; i++)
            {
                // Stops when a value would run past the payload: count 3 with a 5-byte payload
                // reads values at bytes 1–2 and 3–4, then stops.
                if (1 + i * 2 + 1 >= result.OutputPayload.Length)
                {
                    break;
                }

                ushort val = BitConverter.ToUInt16(result.OutputPayload, 1 + i * 2);
                list.Add(val);
            }

            return (result, list.ToArray());
        }

        public EahpCommandResult SetDpiSettings(byte tgtPort, byte profilePosition, ushort[] dpiList)
        {
            // At most 10 values are sent; with 12 in dpiList, the last 2 are dropped.
            byte count = (byte)Math.Min(dpiList.Length, 10);
            // The payload is always 21 bytes; with 3 values, bytes 1–6 hold them in host byte
            // order and bytes 7–20 stay zero.
            byte[] outPayload = new byte[1 + 10 * 2];
            outPayload[0] = count;
            for (int i = 0; i < count; i++)
            {
                var dpiBytes = BitConverter.GetBytes(dpiList[i]);
                outPayload[1 + i * 2] = dpiBytes[0];
                outPayload[1 + i * 2 + 1] = dpiBytes[1];
            }

            var result = Execute(
                (EahpCommand)EahpCommands.eCmd_setDPISettings, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Write, TgtPort = tgtPort, SessionId = SessionId,
                    ProfilePosition = profilePosition, ProfileRequestType = EahpProfileRequestType.ProfileId,
                    InputPayload = outPayload
                }, 1024
            );

            return result;
        }
    }
}
