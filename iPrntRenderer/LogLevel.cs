/*
 * Four logging levels, from LOG_ERROR (0) up to LOG_DEBUG (3).
 */
namespace iPrntRenderer
{
    public enum LogLevel { LOG_ERROR, LOG_WARN, LOG_INFO, LOG_DEBUG };
}
