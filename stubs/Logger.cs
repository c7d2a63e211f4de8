// Stand-in for the product's logging library: each line (time, level, logger name, message) goes to
// standard error, since standard output belongs to the UI end of the app-service connection.
namespace Torritix.SupportAssist.Client.Logger
{
    /// <summary>
    /// Writes log lines of one class.
    /// </summary>
    public interface ILogger
    {
        void Info(string message);

        void Debug(string message);

        void Error(string message);
    }

    /// <summary>
    /// Hands out the loggers.
    /// </summary>
    public static class LogManager
    {
        /// <summary>
        /// Gets a logger named after the given name, or the type when there is none.
        /// </summary>
        public static ILogger GetLogger(Type type, string? name = null)
        {
            return new StandardErrorLogger(name ?? type.Name);
        }
    }

    /// <summary>
    /// A logger that writes to standard error.
    /// </summary>
    internal sealed class StandardErrorLogger : ILogger
    {
        private readonly string name;

        public StandardErrorLogger(string name)
        {
            this.name = name;
        }

        public void Info(string message) => Write("INFO", message);

        public void Debug(string message) => Write("DEBUG", message);

        public void Error(string message) => Write("ERROR", message);

        private void Write(string level, string message)
        {
            Console.Error.WriteLine($"{DateTime.Now:O} {level} {name}: {message}");
        }
    }
}
