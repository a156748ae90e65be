/*
 * Exception raised when an app update fails, optionally carrying the underlying error as its inner
 * exception.
 */
using System;

namespace ValleNo.AppUpdater
{
    public class AppUpdateFailedException : Exception
    {
        public AppUpdateFailedException() { }

        public AppUpdateFailedException(string message) : base(message) { }

        public AppUpdateFailedException(string message, Exception exception) : base(message, exception) { }
    }
}
