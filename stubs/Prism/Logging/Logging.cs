// Stand-in for Prism 5 (Microsoft.Practices.Prism.Logging): the logger facade the bootstrapper logs through.
using System;
using System.Globalization;

namespace Microsoft.Practices.Prism.Logging
{
    public enum Category { Debug, Exception, Info, Warn }

    public enum Priority { None, High, Medium, Low }

    public interface ILoggerFacade
    {
        void Log(string message, Category category, Priority priority);
    }

    /// <summary>The default logger: one line per message on the console.</summary>
    public class TextLogger : ILoggerFacade
    {
        public void Log(string message, Category category, Priority priority)
        {
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{1}: {2}. Priority: {3}. Timestamp:{0:u}.", DateTime.Now, category.ToString().ToUpperInvariant(), message, priority));
        }
    }
}
