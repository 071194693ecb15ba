/*
 * Checks UpdateTask's connection flags and UpdateScheduler's per-slot transfer bookkeeping
 * directly, with no form or devices file.
 */
using System;
using Xunit;

namespace FwUpdateTool.Tests
{
    public class UpdateSchedulerTests
    {
        /// <summary>
        /// Builds a task where only slot, connection type and child vary; the path is "path" plus
        /// the slot, so slot 2 gives "path2".
        /// </summary>
        private static UpdateTask Task(int slot, string connectionType, BridgeEChildUpdateInfo child = null)
        {
            return new UpdateTask(slot, connectionType, "path" + slot, string.Empty, string.Empty, "fw.bin", 0, 1, false, 0,
                Guid.Empty, Guid.Empty, Guid.Empty, Guid.Empty, child);
        }

        [Fact]
        public void BridgeEChildTaskIsNeverBluetoothWhateverItsConnectionType()
        {
            var child = new BridgeEChildUpdateInfo("dongle", new byte[6], 0, 2004, 6, 1, 6);

            // Lowercase "bluetooth" still counts, so the connection type is matched without regard
            // to case.
            Assert.True(Task(1, "bluetooth").IsBluetooth);
            // With a child, the task is a Bridge E child connection and never Bluetooth, even with
            // the same connection type.
            Assert.False(Task(1, "Bluetooth", child).IsBluetooth);
            Assert.True(Task(1, "Bluetooth", child).IsBridgeEChildConnection);
            Assert.False(Task(2, "Hid").IsBluetooth);
        }

        [Fact]
        public void TransferCompletionIsTrackedPerScheduledSlot()
        {
            var scheduler = new UpdateScheduler(new[] { Task(1, "Bluetooth"), Task(2, "Hid") });

            // GetTaskBySlot returns the scheduled task for a known slot and null for slot 3
            // instead of throwing.
            scheduler.MarkTransferCompleted(scheduler.GetTaskBySlot(1));

            Assert.True(scheduler.IsTransferCompleted(1));
            Assert.False(scheduler.IsTransferCompleted(2));
            // Completing slot 1 alone leaves AllTransfersCompleted false while slot 2 is still
            // pending.
            Assert.False(scheduler.AllTransfersCompleted);
            Assert.False(scheduler.ContainsSlot(3));
            Assert.Null(scheduler.GetTaskBySlot(3));
        }
    }
}
