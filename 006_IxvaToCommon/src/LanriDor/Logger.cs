using IxvaTo.Common;

namespace LanriDor
{
    /// <summary>
    /// The server's log: every call writes one line to the standard error stream, and errors,
    /// warnings and information are also raised through OnExtLog so that they can be stored as
    /// server messages.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Raised synchronously on the logging thread, with a null sender.
        /// </summary>
        public static event EventHandler<ExtLogEventArgs> OnExtLog;

        public static void Error(string title, Exception exception = null, string siteName = null, string message = null, string messageAsDetail = null, long? operatorId = null, OperationTypeEnum? operationType = null, OperationEnum? operation = null)
        {
            // Error and Warn carry an operator id but no group or site id.
            Log(LogLevel.Error, title, exception, siteName, message, messageAsDetail, operatorId, null, null, operationType, operation);
        }

        public static void Warn(string title, Exception exception = null, string siteName = null, string message = null, string messageAsDetail = null, long? operatorId = null, OperationTypeEnum? operationType = null, OperationEnum? operation = null)
        {
            Log(LogLevel.Warn, title, exception, siteName, message, messageAsDetail, operatorId, null, null, operationType, operation);
        }

        public static void Info(string title, Exception exception = null, string siteName = null, string message = null)
        {
            Log(LogLevel.Info, title, exception, siteName, message, null, null, null, null, null, null);
        }

        public static void InfoWithOperator(string title, long? operatorId, long? operatorGroupId, long? operatorSiteId, string siteName, string message, OperationTypeEnum operationType, OperationEnum operation)
        {
            Log(LogLevel.Info, title, null, siteName, message, null, operatorId, operatorGroupId, operatorSiteId, operationType, operation);
        }

        public static void Admin(string title, Exception exception = null, string siteName = null, string message = null)
        {
            Log(LogLevel.Admin, title, exception, siteName, message, null, null, null, null, null, null);
        }

        /// <summary>
        /// A logLevel at or below Info passed here also raises OnExtLog.
        /// </summary>
        public static void Debug(string title, Exception exception = null, string siteName = null, string message = null, LogLevel logLevel = LogLevel.Debug)
        {
            Log(logLevel, title, exception, siteName, message, null, null, null, null, null, null);
        }

        public static void DebugFormat(string format, params object[] args)
        {
            // string.Format throws FormatException when the format and args do not agree.
            Debug(string.Format(format, args));
        }

        /// <summary>
        /// The messages of the exception and of each inner exception, joined, then the stack trace
        /// of the outer one; empty for null.
        /// </summary>
        public static string ParseException(Exception exception)
        {
            if (exception == null)
            {
                return string.Empty;
            }
            var messages = new List<string>();
            // Each inner exception adds its own type and message, outermost first.
            for (var e = exception; e != null; e = e.InnerException)
            {
                messages.Add(e.GetType().Name + ": " + e.Message);
            }
            // Only the outer stack trace is added. An exception that was never thrown has none,
            // which leaves just the newline.
            return string.Join(" ---> ", messages) + Environment.NewLine + exception.StackTrace;
        }

        private static void Log(LogLevel level, string title, Exception exception, string siteName, string message, string messageAsDetail, long? operatorId, long? operatorGroupId, long? operatorSiteId, OperationTypeEnum? operationType, OperationEnum? operation)
        {
            var row = new LogRow
            {
                Time = DateTime.Now,
                LogLevel = level,
                Title = title,
                Message = message ?? messageAsDetail,
                SiteName = siteName,
                ExceptionObject = exception,
                OperatorUserId = operatorId,
                OperatorGroupId = operatorGroupId,
                OperatorSiteId = operatorSiteId,
                OperationTypeEnum = operationType,
                OperationEnum = operation
            };
            // Local time, upper-case level, optional [site], title, then message and exception
            // text when present.
            Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1}{2} {3}{4}{5}", row.Time, level.ToString().ToUpperInvariant(),
                siteName != null ? " [" + siteName + "]" : "", title, message != null ? " " + message : "",
                exception != null ? " " + ParseException(exception) : "");
            // Relies on LogLevel's numeric order: only levels at or below Info raise OnExtLog.
            if (level <= LogLevel.Info)
            {
                // The ?. reads the handler list once, so an unsubscribe between the check and the
                // call cannot throw.
                OnExtLog?.Invoke(null, new ExtLogEventArgs(row));
            }
        }
    }

    /// <summary>
    /// One logged line as OnExtLog hands it on.
    /// </summary>
    public class LogRow
    {
        public DateTime Time { get; set; }
        public LogLevel LogLevel { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public string SiteName { get; set; }
        public Exception ExceptionObject { get; set; }
        public long? OperatorUserId { get; set; }
        public long? OperatorGroupId { get; set; }
        public long? OperatorSiteId { get; set; }
        public OperationTypeEnum? OperationTypeEnum { get; set; }
        public OperationEnum? OperationEnum { get; set; }
    }

    public class ExtLogEventArgs : EventArgs
    {
        public ExtLogEventArgs(LogRow logRowObject)
        {
            LogRowObject = logRowObject;
        }

        public LogRow LogRowObject { get; }
    }
}
