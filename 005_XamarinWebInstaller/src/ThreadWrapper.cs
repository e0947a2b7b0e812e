/*
 * Returns the disposable from the settable Implementation factory when one is set, and otherwise a
 * shared instance whose Dispose does nothing; background tasks wrap their work in a using block
 * around Get.
 */
using System;

namespace Xamarin.Web.Installer
{
    public sealed class ThreadWrapper : IDisposable
    {
        private static readonly ThreadWrapper defaultImplementation = new ThreadWrapper();

        public ThreadWrapper()
        {
        }

        public static Func<IDisposable> Implementation { get; set; }

        void IDisposable.Dispose()
        {
        }

        public static IDisposable Get()
        {
            if (Implementation != null)
                return Implementation();
            return defaultImplementation;
        }
    }
}
