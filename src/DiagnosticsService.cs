using System;
using System.Diagnostics;
using System.Reflection;

namespace DalnoVan.Diagnostics.Interfaces
{
    /// <summary>
    /// Process-wide diagnostics sink. Each report becomes one line on System.Diagnostics.Trace.
    /// </summary>
    public class DiagnosticsService
    {
        #region Fields

        private static readonly DiagnosticsService instance = new DiagnosticsService();

        public static DiagnosticsService Instance
        {
            get { return instance; }
        }

        #endregion

        #region Public Methods

        public static DiagnosticsService GetDiagnosticsService()
        {
            return instance;
        }

        /// <summary>
        /// Writes the level, the calling method with its parameters, the message and the details.
        /// </summary>
        public void ReportDiaganostigInformation(DiagnosticLevel level, object[] parameters, string message, params string[] details)
        {
            Write(level, parameters, message, details);
        }

        public void ReportDiaganostigInformation(DiagnosticLevel level, object[] parameters, Exception exception)
        {
            Write(level, parameters, exception.Message, exception.ToString());
        }

        public void Log(string message)
        {
            Trace.WriteLine(message);
        }

        public void Log(DiagnosticLevel level, string message)
        {
            Trace.WriteLine(level + ": " + message);
        }

        #endregion

        #region Private Methods

        private static void Write(DiagnosticLevel level, object[] parameters, string message, params string[] details)
        {
            // Frame 0 is this method, frame 1 the public overload, frame 2 the reporting method.
            MethodBase caller = new StackFrame(2).GetMethod();
            Trace.WriteLine(string.Format("{0}: {1}({2}) {3} {4}", level, caller.Name,
                string.Join(", ", parameters), message, string.Join(" ", details)));
        }

        #endregion
    }
}
