using System;

namespace DranoLix
{
    /// <summary>
    /// Represents a single log point of a datapoint
    /// </summary>
    public class LogPoint
    {
        public Datapoint datapoint;
        /// <summary>
        /// DateTime of the last change of the datapoint
        /// </summary>
        public DateTime Timestamp { get; set; }
        /// <summary>
        /// The value of the datapoint
        /// </summary>
        public double Value { get; set; }


        /// <summary>
        /// Stores the datapoint reference, time and value exactly as given.
        /// </summary>
        public LogPoint(Datapoint who, DateTime when, double what)
        {
            datapoint = who;
            Timestamp = when;
            Value = what;
        }
    }
}
