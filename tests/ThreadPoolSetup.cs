using System.Runtime.CompilerServices;
using System.Threading;

static class ThreadPoolSetup
{
    // Test classes run in parallel and block while they wait; the timers under test need free
    // pool threads to fire on time.
    [ModuleInitializer]
    internal static void Initialize() { ThreadPool.SetMinThreads(32, 32); }
}
