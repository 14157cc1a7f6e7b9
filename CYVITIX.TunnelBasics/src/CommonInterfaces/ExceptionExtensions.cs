namespace CYVITIX.CommonInterfaces
{
    using System;
    using System.Threading;

    public static class ExceptionExtensions
    {
        /// <summary>
        /// An exception after which the process cannot go on safely; it is rethrown, never mapped
        /// to a result code.
        /// </summary>
        public static bool IsFatal(this Exception exception)
        {
            return exception is OutOfMemoryException
                || exception is StackOverflowException
                || exception is ThreadAbortException
                || exception is AccessViolationException;
        }
    }
}
