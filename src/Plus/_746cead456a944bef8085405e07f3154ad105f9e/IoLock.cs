using System;
using System.Threading;

namespace FwUpdateTool.Plus._746cead456a944bef8085405e07f3154ad105f9e
{
    /// <summary>
    /// I/O thread synchronization class for BLE data reception operations
    /// Separate input reception from other processing
    /// </summary>
    public class IoLock
    {
        /// <summary>
        /// Read/write lock objects
        /// </summary>
        public ReaderWriterLockSlim IoLockSlim;

        /// <summary>
        /// Processing timeout value for locks
        /// </summary>
        public int LockTimeout = -1;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="ioLockSlim">The Read/Write lock that will be shared between objects</param>
        public IoLock(ReaderWriterLockSlim ioLockSlim)
        {
            this.IoLockSlim = ioLockSlim;
        }

        /// <summary>
        /// Block until the read lock can be obtained and execute
        /// </summary>
        /// <param name="exResult">Default result</param>
        /// <param name="action">The Lock executing delegate</param>
        /// <typeparam name="TResult">Result type</typeparam>
        /// <returns>Delegate execution result</returns>
        public TResult ReadAction<TResult>(TResult exResult, LockAction<TResult> action)
        {
            try
            {
                if (!this.IoLockSlim.TryEnterReadLock(this.LockTimeout))
                {
                    return exResult;
                }
            }
            catch (Exception e) when (e is LockRecursionException or ObjectDisposedException)
            {
                return exResult;
            }

            try
            {
                // Execute the executor be delegated
                return action();
            }
            finally
            {
                // This check avoids exiting a read lock that this thread does not hold.
                if (this.IoLockSlim.IsReadLockHeld) this.IoLockSlim.ExitReadLock();
            }
        }

        /// <summary>
        /// Block until the write lock can be obtained and execute
        /// </summary>
        /// <param name="exResult">Default result</param>
        /// <param name="action">The Lock executing delegate</param>
        /// <typeparam name="TResult">Result type</typeparam>
        /// <returns>Delegate execution result</returns>
        public TResult WriteAction<TResult>(TResult exResult, LockAction<TResult> action)
        {
            try
            {
                if (!this.IoLockSlim.TryEnterWriteLock(this.LockTimeout))
                {
                    return exResult;
                }
            }
            catch (Exception e) when (e is LockRecursionException or ObjectDisposedException)
            {
                return exResult;
            }

            try
            {
                return action();
            }
            finally
            {
                if (this.IoLockSlim.IsWriteLockHeld) this.IoLockSlim.ExitWriteLock();
            }
        }

        /// <summary>
        /// Lock support delegate
        /// </summary>
        /// <typeparam name="TResult">Result type</typeparam>
        public delegate TResult LockAction<out TResult>();
    }
}
