using FendaVia.Em2s.Alarms;
using FendaVia.Em2s.Collections;

namespace FendaVia.Em2s.Runtime
{
    public class RuntimeAlarmManagerOptions : AlarmManagerOptions
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RuntimeAlarmManagerOptions"/> class.
        /// </summary>
        public RuntimeAlarmManagerOptions() 
        {
            this.Listeners = new NonNullItemCollection<IAlarmListener>();
        }

        /// <summary>
        /// This collection is created once and is get-only. Listeners are added to it, never
        /// replaced.
        /// </summary>
        public NonNullItemCollection<IAlarmListener> Listeners { get; }

        /// <summary>
        /// Register an alarm listener.
        /// </summary>
        public AlarmManagerOptions RegisterAlarmListener(IAlarmListener listener)
        {
            ValidationHelper.IsNotNull(listener, nameof(listener));

            // Skips a listener the collection already contains, so the same one registered twice
            // is kept once.
            if (!Listeners.Contains(listener))
                Listeners.Add(listener);

            // Returns the base options type, so chained calls lose access to
            // RegisterAlarmListener.
            return this;
        }
    }
}
