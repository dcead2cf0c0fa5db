// Stand-in for the maker's WDException library: only the members WDActivation calls.
using System;
using System.Diagnostics;
using System.Net;

namespace WDException
{
    public class EventLogger
    {
        public static readonly EventLogger Singleton = new EventLogger();

        public void LogInformation(string source, string message)
        {
            Trace.TraceInformation("{0}: {1}", source, message);
        }

        public void LogError(string source, string message)
        {
            Trace.TraceError("{0}: {1}", source, message);
        }
    }

    public class ErrorException : Exception
    {
        public enum ErrorCode
        {
            UnknownError = 0,
            ConnectionError,
            TimeoutError
        }

        public ErrorCode Error { get; private set; }

        // Classifies the WebException found in the exception, its inner and aggregated exceptions.
        public ErrorException(Exception exception) : base(exception.Message, exception)
        {
            WebException webException = Find(exception);
            if (null == webException)
            {
                return;
            }

            switch (webException.Status)
            {
                case WebExceptionStatus.Timeout:
                    Error = ErrorCode.TimeoutError;
                    break;
                case WebExceptionStatus.ConnectFailure:
                case WebExceptionStatus.NameResolutionFailure:
                    Error = ErrorCode.ConnectionError;
                    break;
            }
        }

        private static WebException Find(Exception exception)
        {
            if (null == exception || exception is WebException)
            {
                return exception as WebException;
            }

            AggregateException aggregate = exception as AggregateException;
            if (null != aggregate)
            {
                foreach (Exception inner in aggregate.InnerExceptions)
                {
                    WebException found = Find(inner);
                    if (null != found)
                    {
                        return found;
                    }
                }
            }

            return Find(exception.InnerException);
        }
    }
}
