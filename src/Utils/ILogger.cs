/*
 * Logging interface that the search code writes through, and the static registry that hands the
 * one registered logger to every part of the program. Main registers the ConsoleLogger once;
 * GetLogger returns it, or null while none is registered.
 */
namespace MSAna.Utils
{
    public interface ILogger
    {
        void Debug(string msg);
        void Warn(string msg);
        void Error(string msg);
        void Info(string msg);
        void Progress(string msg, double fraction);
        void Temp(string msg);
    }

    public static class Logger
    {
        private static ILogger _logger;

        /// <summary>
        /// Registers the logger that GetLogger returns from then on.
        /// </summary>
        public static void InitializeLogger(ILogger logger)
        {
            _logger = logger;
        }

        public static bool IsInitialized()
        {
            return _logger != null;
        }

        public static ILogger GetLogger()
        {
            return _logger;
        }
    }
}
