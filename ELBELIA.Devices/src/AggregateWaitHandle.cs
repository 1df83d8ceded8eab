/*
 * Adapts a set of WaitHandles to IWaitHandle, succeeding only when every handle is signaled within
 * one shared timeout.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ELBELIA.Devices
{
    public class AggregateWaitHandle : IWaitHandle
    {
        private readonly IEnumerable<WaitHandle> _waitHandles;

        public AggregateWaitHandle(IEnumerable<WaitHandle> waitHandles)
        {
            _waitHandles = waitHandles;
        }

        public bool WaitOne(int timeout)
        {
            // An empty set returns true without calling WaitAll; otherwise WaitAll returns false
            // when the timeout passes.
            return !_waitHandles.Any() || WaitHandle.WaitAll(_waitHandles.ToArray(), timeout);
        }
    }
}
