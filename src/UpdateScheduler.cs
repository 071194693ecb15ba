/*
 * Describes firmware update jobs and tracks which ones have finished. Each UpdateTask is an
 * immutable record for one slot. A task aimed at a child device behind a dongle carries a
 * BridgeEChildUpdateInfo, which also changes how the task reports its transport. UpdateScheduler
 * copies the task list once, looks tasks up by slot number, and records completion by slot so
 * callers can check one slot or the whole run.
 */
using System;
using System.Collections.Generic;

namespace FwUpdateTool
{
    /// <summary>
    /// Immutable addressing data for reaching a child device through a dongle: the dongle path, the
    /// child's MAC address and address type, and separate product codes and report IDs for the
    /// update target and for the dongle.
    /// </summary>
    internal sealed class BridgeEChildUpdateInfo
    {
        public BridgeEChildUpdateInfo(
            string donglePath,
            byte[] macAddress,
            byte addressType,
            ushort updateProductCode,
            byte updateReportId,
            ushort dongleProductCode,
            byte dongleReportId)
        {
            DonglePath = donglePath;
            MacAddress = macAddress;
            AddressType = addressType;
            UpdateProductCode = updateProductCode;
            UpdateReportId = updateReportId;
            DongleProductCode = dongleProductCode;
            DongleReportId = dongleReportId;
        }

        public string DonglePath { get; }
        /// <summary>
        /// Stores the array reference it was given, so later changes to that array by the caller
        /// show through here.
        /// </summary>
        public byte[] MacAddress { get; }
        public byte AddressType { get; }
        public ushort UpdateProductCode { get; }
        public byte UpdateReportId { get; }
        public ushort DongleProductCode { get; }
        public byte DongleReportId { get; }
    }

    internal sealed class UpdateTask
    {
        public UpdateTask(
            int slotNumber,
            string connectionType,
            string deviceInstancePath,
            string bluetoothAddress,
            string bridgeEDongleMacAddress,
            string firmwarePath,
            byte reportId,
            ushort productCode,
            bool isBridgeEUpdateProductTarget,
            ushort resetProductCode,
            Guid serviceUuid,
            Guid writeCharacteristicUuid,
            Guid readCharacteristicUuid,
            Guid notifyCharacteristicUuid,
            BridgeEChildUpdateInfo bridgeEChild = null)
        {
            SlotNumber = slotNumber;
            ConnectionType = connectionType;
            DeviceInstancePath = deviceInstancePath;
            BluetoothAddress = bluetoothAddress;
            BridgeEDongleMacAddress = bridgeEDongleMacAddress;
            FirmwarePath = firmwarePath;
            ReportId = reportId;
            ProductCode = productCode;
            IsBridgeEUpdateProductTarget = isBridgeEUpdateProductTarget;
            ResetProductCode = resetProductCode;
            ServiceUuid = serviceUuid;
            WriteCharacteristicUuid = writeCharacteristicUuid;
            ReadCharacteristicUuid = readCharacteristicUuid;
            NotifyCharacteristicUuid = notifyCharacteristicUuid;
            BridgeEChild = bridgeEChild;
        }

        public int SlotNumber { get; }
        public string ConnectionType { get; }
        public string DeviceInstancePath { get; }
        public string BluetoothAddress { get; }
        public string BridgeEDongleMacAddress { get; }
        public string FirmwarePath { get; }
        public byte ReportId { get; }
        public ushort ProductCode { get; }
        public bool IsBridgeEUpdateProductTarget { get; }
        public ushort ResetProductCode { get; }
        public Guid ServiceUuid { get; }
        public Guid WriteCharacteristicUuid { get; }
        public Guid ReadCharacteristicUuid { get; }
        public Guid NotifyCharacteristicUuid { get; }
        public BridgeEChildUpdateInfo BridgeEChild { get; }
        /// <summary>
        /// True only when a BridgeEChildUpdateInfo was passed in; the constructor parameter
        /// defaults to null.
        /// </summary>
        public bool IsBridgeEChildConnection => BridgeEChild != null;
        /// <summary>
        /// A child-through-dongle task never counts as Bluetooth, even when ConnectionType is
        /// "Bluetooth". Otherwise the match ignores case, so "bluetooth" also qualifies.
        /// </summary>
        public bool IsBluetooth => !IsBridgeEChildConnection &&
                                   string.Equals(ConnectionType, "Bluetooth", StringComparison.OrdinalIgnoreCase);
    }

    internal sealed class UpdateScheduler
    {
        private readonly List<UpdateTask> _tasks;
        private readonly HashSet<int> _completedSlots = new HashSet<int>();

        public UpdateScheduler(IEnumerable<UpdateTask> tasks)
        {
            // Copies the sequence so that later changes to the caller's collection don't change
            // the schedule.
            _tasks = new List<UpdateTask>(tasks);
        }

        public IReadOnlyList<UpdateTask> Tasks => _tasks;
        public bool HasTasks => _tasks.Count > 0;
        /// <summary>
        /// Compares the number of distinct completed slots with the task count. With slots 1, 2 and
        /// 3, marking slot 2 twice leaves one entry in the set, so this stays false. With no tasks
        /// it is true at once.
        /// </summary>
        public bool AllTransfersCompleted => _completedSlots.Count == _tasks.Count;

        public bool ContainsSlot(int slotNumber)
        {
            return GetTaskBySlot(slotNumber) != null;
        }

        /// <summary>
        /// A linear scan that returns the first task with the given slot number, or null when no
        /// task matches.
        /// </summary>
        public UpdateTask GetTaskBySlot(int slotNumber)
        {
            foreach (var task in _tasks)
            {
                if (task.SlotNumber == slotNumber)
                {
                    return task;
                }
            }

            return null;
        }

        public void MarkTransferCompleted(UpdateTask task)
        {
            // HashSet.Add ignores a slot that is already recorded, so marking the same task again
            // has no effect.
            _completedSlots.Add(task.SlotNumber);
        }

        public bool IsTransferCompleted(int slotNumber)
        {
            return _completedSlots.Contains(slotNumber);
        }
    }
}
