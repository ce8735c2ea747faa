/*
 * What a device publishes on its owner for the host: properties that hold a value, and events that
 * the host subscribes to. Events are kept among the owner's properties under their own key, so one
 * Remove takes either off the host.
 */
using System;

namespace SOLNOTEC.SDK.API
{
    /// <summary>
    /// The descriptive arguments are what the host shows beside the value; off the controller only
    /// the value is kept.
    /// </summary>
    public class SOLNOTECProperty<T>
    {
        public SOLNOTECProperty(ICPLLCOwner owner, string key, string label, string description, string group, string units,
            bool isReadOnly, bool isHidden, bool isPersisted, object minimum, object maximum, object step, object options, string resource)
        {
        }

        public T Value { get; set; }
    }

    public class SOLNOTECEvent
    {
        /// <summary>
        /// The host's subscription, called each time the event is raised.
        /// </summary>
        public event Action<SOLNOTECEvent> Raised;

        public readonly string key;

        public SOLNOTECEvent(ICPLLCOwner owner, string key)
        {
            this.key = key;
            owner.Properties[key] = this;
        }

        public static void Remove(ICPLLCOwner owner, string key)
        {
            owner.Properties.Remove(key);
        }

        internal void Raise()
        {
            Raised?.Invoke(this);
        }
    }

    //  Two events on one flag: the first raised when it turns true, the second when it turns
    //  false. The flag starts false; the labels are what the host shows.

    public class SOLNOTECChangeEvent
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        private readonly SOLNOTECEvent _on;
        private readonly SOLNOTECEvent _off;
        private bool _value;

        public SOLNOTECChangeEvent(ICPLLCOwner owner, string onKey, string onLabel, string offKey, string offLabel)
        {
            _on = new SOLNOTECEvent(owner, onKey);
            _off = new SOLNOTECEvent(owner, offKey);
        }

        public void Update(bool value)
        {
            if (value == _value) { return; }
            _value = value;
            SOLNOTECEvent raised = value ? _on : _off;
            onConsole?.Invoke("raise " + raised.key);
            try { raised.Raise(); }
            catch (Exception ex) { onException?.Invoke("raise " + raised.key, ex); }
        }
    }
}
