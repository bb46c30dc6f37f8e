/*
 * Tests the thread-limited asynchronous calls and their combined return code, through a subclass
 * that runs a list of delegates as its calls. Its ExecuteAsynchronousCaller sets the callback
 * countdown to the number of calls, asks for a worker thread before each call and starts the call
 * with BeginInvoke on asyncCallbackHandler. Its callback override logs, hands over to the base
 * callback and then releases CallbacksDone. SlotRequests and SlotsTaken are counted before and
 * after WaitForWorkerThread, so a test can see a call blocked on a slot.
 */
#region Using Directives

using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Xunit;

#endregion

namespace Calvirio.Api.Tests
{
    /// <summary>
    /// Asynchronous calls under the thread-back limit, and their combined return code.
    /// </summary>
    public class AsyncDBApiTests
    {
        /// <summary>
        /// Fires each given call as a delegate and logs when each call and each callback starts.
        /// </summary>
        private class CallsApi : AsyncDBApi
        {
            private readonly Func<ReturnCode>[] calls;
            public readonly ConcurrentQueue<string> Log = new ConcurrentQueue<string>();
            public readonly SemaphoreSlim CallbacksDone = new SemaphoreSlim(0);
            public int SlotRequests;
            public int SlotsTaken;

            public CallsApi(int workerThreads, params Func<ReturnCode>[] calls)
                : base("usp_Test")
            {
                this.calls = calls;
                workerThreadCount = workerThreads;
            }

            public ReturnCode Run()
            {
                ExecuteAsynchronousAPI();
                return APIReturnCode;
            }

            protected override void ExecuteAsynchronousCaller()
            {
                callBackCountDown = calls.Length;
                for (int i = 0; i < calls.Length; i++)
                {
                    Interlocked.Increment(ref SlotRequests);
                    WaitForWorkerThread();
                    Interlocked.Increment(ref SlotsTaken);
                    Func<ReturnCode> call = calls[i];
                    string label = "call " + i;
                    Func<ReturnCode> logged = () => { Log.Enqueue(label); return call(); };
                    logged.BeginInvoke(asyncCallbackHandler, label);
                }
            }

            protected override void AysncDBApiCallback(IAsyncResult ar)
            {
                Log.Enqueue("callback " + ar.AsyncState);
                base.AysncDBApiCallback(ar);
                CallbacksDone.Release();
            }
        }

        [Fact]
        public void TheCombinedReturnCodeIsTheFirstFailure()
        {
            CallsApi api = null;
            api = new CallsApi(4,
                () => ReturnCode.MarketDoesNotExist,
                () => { api.CallbacksDone.Wait(); return ReturnCode.SystemError; },
                () => ReturnCode.Success);

            Assert.Equal(ReturnCode.MarketDoesNotExist, api.Run());
            // There are six entries: a start line and a callback line for each of the three calls,
            // all logged before Run returns.
            Assert.Equal(6, api.Log.Count);
        }

        [Fact]
        public void ACallThatThrowsIsSystemError()
        {
            CallsApi api = new CallsApi(2, () => { throw new InvalidOperationException(); }, () => ReturnCode.Success);

            Assert.Equal(ReturnCode.SystemError, api.Run());
        }

        [Fact]
        public void WithOneWorkerThreadTheSecondCallWaitsForTheFirstCallback()
        {
            ManualResetEventSlim gate = new ManualResetEventSlim(false);
            CallsApi api = new CallsApi(1, () => { gate.Wait(); return ReturnCode.Success; }, () => ReturnCode.Success);

            // It starts as SystemError so that only a Success set by Run can pass the last check.
            ReturnCode result = ReturnCode.SystemError;
            Thread run = new Thread(() => result = api.Run());
            run.Start();
            // Two slot requests and a run thread in a wait show the second call held in
            // WaitForWorkerThread while call 0 holds the only slot.
            Assert.True(SpinWait.SpinUntil(() => 2 == Volatile.Read(ref api.SlotRequests) && 0 != (run.ThreadState & ThreadState.WaitSleepJoin), 10000));
            Assert.Equal(1, Volatile.Read(ref api.SlotsTaken));
            gate.Set();
            run.Join();

            Assert.Equal(ReturnCode.Success, result);
            Assert.Equal(new[] { "call 0", "callback call 0", "call 1", "callback call 1" }, api.Log.ToArray());
        }
    }
}
