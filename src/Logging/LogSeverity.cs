/*
 * The two levels a log entry can carry; WriteException always uses Normal.
 */
namespace Rendario.Logging
{
    public enum LogSeverity
    {
        Normal,
        Notification
    }
}
