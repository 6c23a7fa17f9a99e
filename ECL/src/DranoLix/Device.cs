/*
 * Groups datapoints under one named device and adds every constructed device to Project.Devices.
 * Setting Name raises PropertyChanged. AddDatapoint builds a Datapoint that registers itself in
 * this device's Datapoints and fills in its properties. ReadData does nothing in this class;
 * subclasses may override it.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace DranoLix
{
    public class Device:INotifyPropertyChanged
    {
        private string m_name;
        public string Name
        {
            get { return m_name; }
            set
            {
                m_name = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("Name"));
                }
            }
        }
        
        //Datapunkte auf diesem Slave
        public  ObservableCollection <Datapoint> Datapoints = new ObservableCollection<Datapoint>();
        
        //Instanziierung und Hinzufügen eines Slaves
        public Device()
        {
            // Registration happens in the constructor, so creating a Device adds it to
            // Project.Devices.
            Project.Devices.Add(this);
        }

        //private constructor
        private Device(string name)
        {
            Name = name;
            Project.Devices.Add(this);
        }

        /// <summary>
        /// Does nothing here; only an override gives it behaviour.
        /// </summary>
        public virtual void ReadData()
        {

        }
        //bequemer Datenpunkt-Konstruktor
        public Datapoint AddDatapoint(string name, int address, double scale, bool writeable, string unit, string data_type="I16")
        {
            // The Datapoint constructor already adds n to Datapoints, so no Add follows.
            // LogInterval stays 0 here, while the longer Datapoint constructor defaults it to -1.
            Datapoint n = new Datapoint(this);
            n.Name = name;
            n.Address = address;
            n.ScalingFactor = scale;
            n.Unit = unit;
            n.Writeable = writeable;
            n.DataType = data_type;
            return n;
        }
        public event PropertyChangedEventHandler PropertyChanged;

       
    }
}
