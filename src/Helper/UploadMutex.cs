using System;
using System.Threading;

namespace DrabeRex.Model.Helper
{
    /// <summary>
    /// Mutex to not overwrite local telemetry file, e.g. if clean up is
    /// triggered during an upload process.
    /// </summary>
    internal class UploadMutex
    {
        private static readonly string _localUploadMutex = "WlzFsuOvTDgPpsof";

        private static Mutex _mutex = null;
        private static bool _acquired = false;

        /// <summary>
        /// Try to register to the mutex. If mutex could not be registered, it already exists.
        /// </summary>
        /// <returns>True if mutex could be registered, else false.</returns>
        public static bool Register()
        {
            var ret = false;
            try
            {
                // If the named mutex already exists, another instance holds the upload, so this
                // call returns false without waiting. The opened handle is only disposed, so a mutex
                // held by this process stays in _mutex.
                Mutex.OpenExisting(_localUploadMutex).Dispose();
            }
            catch (Exception)
            {
                // Expected because no mutex exists, so creating mutex
                _mutex = new Mutex(false, _localUploadMutex);
                _acquired = _mutex.WaitOne();
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// Unregister mutex if it was successfully registered before.
        /// </summary>
        public static void Unregister()
        {
            if (_acquired)
            {
                _mutex.ReleaseMutex();
                _mutex.Dispose();
                _mutex = null;
                _acquired = false;
            }
        }
    }
}
