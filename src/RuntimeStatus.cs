/*
 * Runtime lifecycle states; default(RuntimeStatus) is Running, since None is -1.
 */
namespace FendaVia.Em2s.Runtime;

public enum RuntimeStatus
{
    None = -1,
    Running = 0,
    Starting = 1,
    Stopping = 2,
    Stopped = 3,
    Faulted = 4,
    Maintenance = 5,
}
