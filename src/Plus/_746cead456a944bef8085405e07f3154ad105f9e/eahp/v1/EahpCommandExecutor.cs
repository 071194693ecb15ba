using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e.eahp.v1
{
    /// <summary>
    /// Outcome of one protocol command. OutputPayload holds exactly the reply bytes and is null on
    /// failure.
    /// </summary>
    public sealed class EahpCommandResult
    {
        private EahpCommandResult(bool isSuccess, byte[] outputPayload, string errorMessage)
        {
            IsSuccess = isSuccess;
            OutputPayload = outputPayload;
            ErrorMessage = errorMessage;
        }

        public bool IsSuccess { get; }

        public byte[] OutputPayload { get; }

        public string ErrorMessage { get; }

        /// <summary>
        /// code is an ElApiErrorCode value, or -1 for a failure found before anything was sent.
        /// </summary>
        public static EahpCommandResult Error(int code, string message)
        {
            return new EahpCommandResult(false, null, $"{message} ({code})");
        }

        public static EahpCommandResult Success()
        {
            return Success(Array.Empty<byte>());
        }

        internal static EahpCommandResult Success(byte[] outputPayload)
        {
            return new EahpCommandResult(true, outputPayload, string.Empty);
        }
    }

    /// <summary>
    /// Request fields of one command; those a command does not set travel as zero.
    /// </summary>
    public sealed class EahpCommandParameters
    {
        public EahpAccessMode AccessMode { get; set; }
        public uint SessionId { get; set; }
        public byte TgtPort { get; set; }
        public byte ConnectionNo { get; set; }
        public EahpBufferRequestType BufferRequestType { get; set; }
        public ushort SizeValue { get; set; }
        public byte[] InputPayload { get; set; }
        public byte Definition { get; set; }
        public byte[] MacAddress { get; set; }
        public byte AddressType { get; set; }
        public ushort FunctionId { get; set; }
        public byte ProfilePosition { get; set; }
        public EahpProfileRequestType ProfileRequestType { get; set; }
    }

    /// <summary>
    /// Frames each command, sends it through the function library's OperateCmd (function None:
    /// the data is a protocol frame, not a dongle function) under the shared I/O lock, and parses
    /// the reply written back into the same buffer.
    /// Request, little-endian: command u16, access mode u8, session id u32, target port u8,
    /// connection no u8, buffer request type u8, size value u16, definition u8, function id u16,
    /// profile position u8, profile request type u8, then the addressed Bridge E child (address
    /// type u8, MAC 6 bytes, zero for the linked device itself), the parameters' own address
    /// type u8 and MAC 6 bytes, input length u16 and the input bytes.
    /// Reply: status u8 (EahpErrorCode), payload length u16, payload.
    /// </summary>
    public abstract class EahpCommandExecutor : IDisposable
    {
        internal const int RequestHeaderSize = 33;
        internal const int ReplyHeaderSize = 3;

        private readonly string _devicePath;
        private readonly uint _transmissionId;
        private readonly IoLock _ioLock;
        private readonly byte[] _targetMacAddress = new byte[6];
        private byte _targetAddressType;
        private ushort[] _filter;

        protected EahpCommandExecutor(string devicePath, uint transmissionId, ReaderWriterLockSlim lockSlim, EahpConnectionMode connectionMode)
        {
            _devicePath = devicePath;
            _transmissionId = transmissionId;
            _ioLock = new IoLock(lockSlim);
            ConnectionMode = connectionMode;
        }

        /// <summary>
        /// A BLE link is found by its transmission id alone, so no device path is sent.
        /// </summary>
        protected EahpCommandExecutor(byte[] macAddress, uint transmissionId, ReaderWriterLockSlim lockSlim)
            : this((string)null, transmissionId, lockSlim, EahpConnectionMode.BleService)
        {
        }

        public uint SessionId { get; protected set; }

        public EahpConnectionMode ConnectionMode { get; }

        /// <summary>
        /// Limits later commands to those listed; any other is refused without being sent.
        /// </summary>
        public void SetFilter(ushort[] availableCommands)
        {
            _filter = availableCommands;
        }

        /// <summary>
        /// Addresses later commands to the Bridge E child with this MAC; a null or short MAC
        /// addresses the linked device itself.
        /// </summary>
        public void SwitchBridgeETarget(byte[] macAddress, byte addressType)
        {
            Array.Clear(_targetMacAddress, 0, _targetMacAddress.Length);
            if (macAddress != null && macAddress.Length == _targetMacAddress.Length)
            {
                Array.Copy(macAddress, _targetMacAddress, _targetMacAddress.Length);
            }

            _targetAddressType = addressType;
        }

        /// <summary>
        /// expectedSize is the largest reply the command may bring.
        /// </summary>
        protected EahpCommandResult Execute(EahpCommand command, EahpCommandParameters parameters, int expectedSize)
        {
            if (_filter != null && Array.IndexOf(_filter, (ushort)command) < 0)
            {
                return EahpCommandResult.Error(-1, $"Command 0x{(ushort)command:X4} is not available on this device");
            }

            byte[] input = parameters.InputPayload ?? Array.Empty<byte>();
            byte[] frame = new byte[Math.Max(RequestHeaderSize + input.Length, ReplyHeaderSize + expectedSize)];
            int offset = 0;
            WriteUInt16(frame, ref offset, (ushort)command);
            frame[offset++] = (byte)parameters.AccessMode;
            Array.Copy(BitConverter.GetBytes(parameters.SessionId), 0, frame, offset, 4);
            offset += 4;
            frame[offset++] = parameters.TgtPort;
            frame[offset++] = parameters.ConnectionNo;
            frame[offset++] = (byte)parameters.BufferRequestType;
            WriteUInt16(frame, ref offset, parameters.SizeValue);
            frame[offset++] = parameters.Definition;
            WriteUInt16(frame, ref offset, parameters.FunctionId);
            frame[offset++] = parameters.ProfilePosition;
            frame[offset++] = (byte)parameters.ProfileRequestType;
            frame[offset++] = _targetAddressType;
            Array.Copy(_targetMacAddress, 0, frame, offset, 6);
            offset += 6;
            frame[offset++] = parameters.AddressType;
            if (parameters.MacAddress != null)
            {
                Array.Copy(parameters.MacAddress, 0, frame, offset, Math.Min(6, parameters.MacAddress.Length));
            }

            offset += 6;
            WriteUInt16(frame, ref offset, (ushort)input.Length);
            Array.Copy(input, 0, frame, offset, input.Length);

            ElApiErrorCode errorCode = _ioLock.WriteAction(ElApiErrorCode.ThreadLockTimeout, () => Send(command, frame));
            if (errorCode != ElApiErrorCode.Success)
            {
                return EahpCommandResult.Error((int)errorCode, NativeConstants.GetErrorCodeDescription(errorCode));
            }

            var status = (EahpErrorCode)frame[0];
            if (status != EahpErrorCode.Success)
            {
                ElApiErrorCode mapped = ToElApiErrorCode(status);
                return EahpCommandResult.Error((int)mapped, mapped.ToString());
            }

            int length = BitConverter.ToUInt16(frame, 1);
            if (ReplyHeaderSize + length > frame.Length)
            {
                return EahpCommandResult.Error((int)ElApiErrorCode.BufferShortage, NativeConstants.GetErrorCodeDescription(ElApiErrorCode.BufferShortage));
            }

            byte[] output = new byte[length];
            Array.Copy(frame, ReplyHeaderSize, output, 0, length);
            return EahpCommandResult.Success(output);
        }

        private ElApiErrorCode Send(EahpCommand command, byte[] frame)
        {
            IntPtr devicePtr = _devicePath == null ? IntPtr.Zero : Marshal.StringToHGlobalUni(_devicePath);
            GCHandle pinnedFrame = GCHandle.Alloc(frame, GCHandleType.Pinned);
            try
            {
                return NativeApiFunction.Delegate.Instance.OperateCmd(devicePtr, _transmissionId, (ushort)NativeApiFunction.Function.None, pinnedFrame.AddrOfPinnedObject(), (uint)frame.Length);
            }
            finally
            {
                pinnedFrame.Free();
                if (devicePtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(devicePtr);
                }
            }
        }

        /// <summary>
        /// The device statuses stand in ElApiErrorCode as the AppHub members of the same name;
        /// InvalidConnectionDestination is named InvalidIoPort there.
        /// </summary>
        internal static ElApiErrorCode ToElApiErrorCode(EahpErrorCode status)
        {
            string name = status == EahpErrorCode.InvalidConnectionDestination ? "InvalidIoPort" : status.ToString();
            return Enum.TryParse("AppHub" + name, out ElApiErrorCode code) ? code : ElApiErrorCode.InvalidStatus;
        }

        private static void WriteUInt16(byte[] frame, ref int offset, ushort value)
        {
            frame[offset++] = (byte)value;
            frame[offset++] = (byte)(value >> 8);
        }

        /// <summary>
        /// Nothing is held between commands: each one marshals its own buffers.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
