// Stand-ins for the platform's alarm, collection, licensing, time-series and message-bus assemblies:
// the types the runtime names there, with only the members it calls.
using System.Collections.ObjectModel;

namespace FendaVia.Em2s.Alarms
{
    public class AlarmManagerOptions
    {
    }

    public interface IAlarmListener
    {
    }
}

namespace FendaVia.Em2s.Collections
{
    /// <summary>
    /// A collection that refuses null items.
    /// </summary>
    public class NonNullItemCollection<T> : Collection<T>
    {
        protected override void InsertItem(int index, T item)
        {
            ArgumentNullException.ThrowIfNull(item);
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, T item)
        {
            ArgumentNullException.ThrowIfNull(item);
            base.SetItem(index, item);
        }
    }
}

namespace FendaVia.Em2s.Licensing
{
    public class License
    {
    }
}

namespace FendaVia.Em2s.TimeSeries
{
    public class ScalarTimeSeries
    {
    }
}

namespace Lordetro.Em2s.Bus
{
    public interface IEvent
    {
    }

    public interface IInternalEvent
    {
    }

    public interface IEventHandler<TEvent>
    {
    }

    public interface IInternalEventHandler<TEvent>
    {
    }
}
