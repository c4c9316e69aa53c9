using System;
using Microsoft.Practices.Prism.Logging;
using log4net;

namespace RSMinerve.Utilities
{
    /// <summary>
    /// An implementation of the Prism ILoggerFacade that plugs into the log4net logging library
    /// Prism's LoggerFacade is fairly limited, and log4net is very functional, with the ability
    /// to have multiple appenders, etc.
    /// </summary>
    class Log4NetLogger: ILoggerFacade
    {
        private readonly ILog logger = LogManager.GetLogger(typeof(Log4NetLogger));

        /// <summary>
        /// Priority is ignored. Exception is logged as Error, and any category not listed logs
        /// nothing.
        /// </summary>
        public void Log(string message, Category category, Priority priority)
        {
            switch (category)
            {
                case Category.Debug:
                    logger.Debug(message);
                    break;
                case Category.Warn:
                    logger.Warn(message);
                    break;
                case Category.Exception:
                    logger.Error(message);
                    break;
                case Category.Info:
                    logger.Info(message);
                    break;
            }
        }
    }
}
