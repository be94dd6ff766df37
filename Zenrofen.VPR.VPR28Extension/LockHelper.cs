/*
 * Holds a lock named by a string for the life of a using block through Monitor.Enter and
 * Monitor.Exit. Interning makes equal names share one monitor.
 */
using System;
using System.Threading;
namespace Zenrofen.VPR.VPR28Extension
{
    public class LockHelper : IDisposable
    {
        public static LockHelper Lock(string lockName)
        {
            return new LockHelper(lockName);
        }
        private string _lockName;
        private LockHelper(string lockName)
        {
            _lockName = string.Intern(lockName);
            Monitor.Enter(_lockName);
        }
        public void Dispose()
        {
            Monitor.Exit(_lockName);
        }
    }
}
