/*
 * Test helpers for Linux network namespaces. Run executes an action on a new thread that first
 * joins the named namespace, waits for it to finish, and rethrows any failure to the caller. Wait
 * polls a condition until it holds or a timeout passes. The assembly attribute stops tests from
 * running in parallel.
 */
using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lorsanex.LanGame.Tests
{
    /// <summary>
    /// 测试局域网（tests/lan.sh）：在加入指定网络命名空间的新线程上执行操作。
    /// </summary>
    public static class Lan
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int setns(int fd, int nstype);

        public static void Run(string name, Action action)
        {
            ExceptionDispatchInfo error = null;
            // A separate thread keeps the test thread's own namespace unchanged. Sockets created
            // by the action stay in the joined namespace after the thread ends.
            Thread thread = new Thread(() =>
            {
                try
                {
                    using (var ns = File.OpenHandle("/var/run/netns/" + name))
                        if (setns((int)ns.DangerousGetHandle(), 0x40000000) != 0)
                            throw new IOException("setns " + name + ": " + Marshal.GetLastWin32Error());
                    action();
                }
                catch (Exception e)
                {
                    // Capturing the exception lets the Throw call below rethrow it on the caller
                    // with its original stack trace.
                    error = ExceptionDispatchInfo.Capture(e);
                }
            });
            thread.Start();
            thread.Join();
            if (error != null)
                error.Throw();
        }

        /// <summary>
        /// 等待条件成立，最多timeout毫秒。
        /// </summary>
        public static bool Wait(Func<bool> condition, int timeout = 3000)
        {
            // Returns false if the condition is still false after timeout milliseconds.
            return SpinWait.SpinUntil(condition, timeout);
        }
    }
}
