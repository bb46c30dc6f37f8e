#region Using Directives

using System;
using Calvirio.Api.DB;
using System.Threading;
using System.Runtime.Remoting.Messaging;
using System.Reflection;

#endregion

namespace Calvirio.Api
{
    /// <summary>
    /// <para>This class encapsulates the creation of asynchronous database calls in a multi-processor environment.</para>
    /// <para>It inspects the ProcessorCount during construction that should be equal to the number of physical processors in the machine.</para>
    /// <para>This enables a thread-back limit to be introduced for multi-processor environments that enables faster database calls by not over-taxing the locally available resources.</para>
    /// <para>For single processor environments the the event loop is wait-bound therefore providing maximum efficiency whilst still providing a thread-back limit.</para>
    /// </summary>
    public abstract class AsyncDBApi : DBApi
    {
        /// <summary>
        /// One logger shared by every derived API, named after this base class.
        /// </summary>
        protected static log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region General Structures

        /// <summary>
        /// Guards workerThreadInUseCount, which is shared between the calling thread and every
        /// callback.
        /// </summary>
        protected object workerThreadAvailCountLock = new object();
        /// <summary>
        /// The cap on concurrent calls equals the logical processor count, so a machine reporting 8
        /// allows 8 calls in flight.
        /// </summary>
        protected int workerThreadCount = Environment.ProcessorCount;
        protected int workerThreadInUseCount;
        /// <summary>
        /// Starts unsignalled, so the first caller to reach the cap blocks until a callback frees a
        /// slot.
        /// </summary>
        protected ManualResetEvent workerThreadAvailableSignal = new ManualResetEvent(false);
 
        protected AsyncCallback asyncCallbackHandler;
        protected object callBackCountDownLock = new object();
        /// <summary>
        /// The number of outstanding callbacks. It has to be set to the number of calls about to be
        /// fired before the first one starts, or an early callback can reach zero too soon.
        /// </summary>
        protected int callBackCountDown;
        protected ManualResetEvent countDownCompleteSignal = new ManualResetEvent(false);
        /// <summary>
        /// Holds the first non-success code reported by any call. Later failures do not overwrite
        /// it.
        /// </summary>
        protected ReturnCode absoluteReturnCode;

        #endregion
        #region Construction

        protected AsyncDBApi(string storedProcedureName)
            : base(storedProcedureName, null, null)
        {
        }

        protected AsyncDBApi(string storedProcedureName, string username)
            : base(storedProcedureName, username, null, null)
        {
        }

        protected AsyncDBApi(string storedProcedureName, DBApi parentApi)
            : base(storedProcedureName, null, parentApi, null)
        {
        }

        protected AsyncDBApi(string storedProcedureName, string username, DBApi parentApi, string dbConnectionName)
            : base(storedProcedureName, username, parentApi, dbConnectionName)
        {
        }

        #endregion
        /// <summary>
        /// Call once before firing each asynchronous call. Every successful return holds one slot,
        /// and the matching callback gives that slot back.
        /// </summary>
        protected virtual void WaitForWorkerThread()
        {
            // Enforce a thread-back limit using a signal shared between the calling thread and the callbacks.
            bool waitForSignal = false;

            // At least one processor - need a thread-back limit.
            if (workerThreadCount > 0)
            {
                // Lock down workerThreadInUseCount while we deal with if availability.
                lock (workerThreadAvailCountLock)
                {
                    // The slot is taken inside the lock, so two callers can never both see a free
                    // slot and both take it.
                    if (workerThreadInUseCount < workerThreadCount)
                    {
                        // Pre-emptively allocate a worker thread so that we can quickly release our reserved worker thread hold outside this lock.
                        workerThreadInUseCount++;
                    }
                    else
                    {
                        // Get ready to wait for a signal that a thread is available.
                        waitForSignal = true;
                    }
                }
                // Waiting happens outside the lock. Holding it here would block the callback that
                // has to release a slot.
                if (waitForSignal)
                {
                    // Wait until another thread is released.
                    if (log.IsDebugEnabled) log.DebugFormat("Waiting for Worker Thread at {0} ...", DateTime.UtcNow);
                    // No timeout: if no callback ever runs, the caller waits forever.
                    workerThreadAvailableSignal.WaitOne();

                    // The count is incremented and the event reset under the same lock the
                    // callback uses to Set it, which keeps the two steps consistent with each
                    // other.
                    lock (workerThreadAvailCountLock)
                    {
                        if (log.IsDebugEnabled) log.DebugFormat("Signal for available Worker Thread, threads in use [{0}] at {1} ...", workerThreadInUseCount, DateTime.UtcNow);
                        // Claim the worker thread that the callback has just freed.
                        workerThreadInUseCount++;
                        // Finally, set the signal to waiting.
                        workerThreadAvailableSignal.Reset();
                    }
                }
            }
        }

        /// <summary>
        /// Runs once per completed call, on a pool thread. It always releases one slot and one
        /// count-down unit, even when the call throws.
        /// </summary>
        protected virtual void AysncDBApiCallback(IAsyncResult ar)
        {
            ReturnCode apiReturnCode = ReturnCode.Success;
            string errorMessage = null;
            // The cast only holds for delegate BeginInvoke results; any other IAsyncResult throws
            // here, before the try/finally.
            AsyncResult result = (AsyncResult)ar;

            // Check for an error message in the AsyncState
            if ((null != result.AsyncState) && (result.AsyncState is string))
            {
                // A string AsyncState is treated as a label for the call, and is logged only when
                // the call fails.
                errorMessage = result.AsyncState as string;
            }

            try
            {
                // EndInvoke is found by reflection so one callback can serve delegates of any
                // signature, provided each returns ReturnCode.
                try
                {
                    // Retrieve the delegate.
                    MethodInfo endInvokeMethod = result.AsyncDelegate.GetType().GetMethod("EndInvoke");

                    // Call delegate's EndInvoke method.
                    apiReturnCode = (ReturnCode)endInvokeMethod.Invoke(result.AsyncDelegate, new object[] { ar });
                }
                catch (Exception ex)
                {
                    // Must not allow exceptions to propagate to the caller; the call counts as failed.
                    apiReturnCode = ReturnCode.SystemError;
                    log.ErrorFormat("Unhandled Exception from API, message: {0}{1}stack trace ...{1}{2}", ex.Message, Environment.NewLine, ex.StackTrace);
                }
            }
            finally
            {
                // Decrement the Worker Thread In Use count prior to becoming callable.
                if (workerThreadCount > 0)
                {
                    lock (workerThreadAvailCountLock)
                    {
                        if (log.IsDebugEnabled) log.DebugFormat("In Callback workerThreadInUseCount [{0}], workerThreadCount [{1}] ...", workerThreadInUseCount, workerThreadCount);
                        // Post-decrement: the event is Set only when the count drops from exactly
                        // the cap, e.g. 4 to 3 on a 4-processor machine.
                        if (workerThreadInUseCount-- == workerThreadCount)
                        {
                            // Make sure we release waiting threads if we just reduced the count from maximum.
                            if (log.IsDebugEnabled) log.DebugFormat("In Callback signalling available WorkThread at [{2}] workerThreadInUseCount [{0}], workerThreadCount [{1}] ...", workerThreadInUseCount, workerThreadCount, DateTime.UtcNow);
                            workerThreadAvailableSignal.Set();
                        }
                    }
                }

                // Decrement the callback signal.
                lock (callBackCountDownLock)
                {
                    // A call that threw reports SystemError.
                    if (ReturnCode.Success != apiReturnCode)
                    {
                        log.WarnFormat("Unsuccessful API call: {0}", errorMessage);
                        // Keeps the earliest failure: with codes A then B, the combined result
                        // stays A.
                        if (ReturnCode.Success == absoluteReturnCode)
                        {
                            absoluteReturnCode = apiReturnCode;
                        }
                    }

                    // Signal if we're the last callback to complete.
                    if (--callBackCountDown == 0)
                    {
                        // Only the last callback sets this, releasing ExecuteAsynchronousAPI.
                        countDownCompleteSignal.Set();
                    }
                }
            }
        }

        /// <summary>
        /// Runs the calls and copies their combined return code into APIReturnCode.
        /// </summary>
        protected void ExecuteAsynchronousAPI()
        {
            // Create a new AsyncCallback so that it references OUR call.
            asyncCallbackHandler = new AsyncCallback(AysncDBApiCallback);
            // Fire the caller
            ExecuteAsynchronousCaller();
            // Wait for completion. Calls still running after five minutes make it a system error.
            if (!countDownCompleteSignal.WaitOne(new TimeSpan(0, 5, 0)))
            {
                APIReturnCode = ReturnCode.SystemError;
                return;
            }
            // Set the API Return Code to the absolute, 'worst' return code from the async API calls.
            APIReturnCode = absoluteReturnCode;
        }
        /// <summary>
        /// This is the function that fires the asynchronous stored procedure and provides callback arguments.
        /// </summary>
        protected virtual void ExecuteAsynchronousCaller()
        {
        }
    }
}
