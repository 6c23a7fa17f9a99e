/*
 * Holds one named, addressed value of a device, tells listeners when that value changes, and keeps
 * a history of logged values. Each constructor adds the new instance to the given device's
 * Datapoints collection. Setting DValue to a different number raises ValueChanged and then
 * PropertyChanged. LogNow and AddLogPoint append a LogPoint unless it would repeat the last logged
 * value, then raise LogpointAdded.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;

namespace DranoLix
{
    public class Datapoint:INotifyPropertyChanged
    {
        public delegate void LogpointAddHandler(LogPoint newpoint);
        public event LogpointAddHandler LogpointAdded;

        public delegate void ValueChangedHandler(Datapoint refDatapoint);
        public event ValueChangedHandler ValueChanged;

        public event PropertyChangedEventHandler PropertyChanged;

        private string m_name = "";
        public string Name
        {
            get { return m_name; }
            set
            {
                m_name = value;
                RaiseChangedEvent("Name");
            }
        }
        public string DataType { get; set; }
        public string GroupName { get; set; }
        public int Address {get; set;}
        public double ScalingFactor {get; set;}
        public string Unit {get; set;}
        public bool Writeable { get; set; }
        public int LogInterval { get; set; }
        /// <summary>
        /// Returns the same collection object as the public Log field, not a copy.
        /// </summary>
        public ObservableCollection<LogPoint> Logpoints { get { return Log; } }

        private double m_value;
        public double DValue {
            get 
            { return m_value; }
            set
            {
                // Exact double comparison; assigning the current value raises neither event.
                if (m_value != value)
                {
                    m_value = value;
                    if (ValueChanged != null)
                        ValueChanged(this);


                 RaiseChangedEvent("DValue");
                }

            }
        }
        private string m_data_type="";
        public ObservableCollection<LogPoint> Log = new ObservableCollection<LogPoint>();
        /// <summary>
        /// Only registers with the device; the other properties keep their defaults (ScalingFactor
        /// 0, LogInterval 0) until the caller sets them, as Device.AddDatapoint does.
        /// </summary>
        public Datapoint(Device d)
        {
            d.Datapoints.Add(this);
        }
        /// <summary>
        /// Raises nothing when no handler is attached.
        /// </summary>
        private void  RaiseChangedEvent(string property)
        {
 	        if (PropertyChanged != null)
            {
                PropertyChangedEventArgs args = new PropertyChangedEventArgs(property);
                PropertyChanged(this, args);
            }
        }
     
        
        /// <summary>
        /// Unset optional arguments give scale 1.0, no unit, read-only, log interval -1 and data
        /// type "I16".
        /// </summary>
        public Datapoint(Device d, string name, int address, 
                         double scaleFactor = 1.0,
                         string unit = "",
                         bool writable = false,
                         int LogintervalInMinutes = -1,
                         string data_type="I16")
        {
            d.Datapoints.Add(this);
            Name = name;
            Address = address;
            ScalingFactor = scaleFactor;
            Unit = unit;
            Writeable = writable;
            LogInterval = LogintervalInMinutes;
            DataType = data_type;

        }
        public void LogNow()
        {
            AddLogPoint(DateTime.Now, DValue);
        }

        public void AddLogPoint(DateTime when, double what)
        {
            // Compares only with the last entry: logging 5, 5, 7 stores 5, 7, while 5, 7, 5 stores
            // all three.
            if (Log.Count > 0 && Log[Log.Count-1].Value == what)
              return;
            LogPoint p = new LogPoint(this, when, what);
             
             // Add runs under a lock on the Log collection itself.
             lock (Log)
                Log.Add(p);
            if (LogpointAdded != null)
                LogpointAdded(p);
        }

    }
}
