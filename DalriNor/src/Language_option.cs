namespace DalriNor
{
    /// <summary>
    /// One language column of the language files.
    /// </summary>
    public class Language_option
    {
        /// <summary>The language's name in its own language.</summary>
        public string LocalName { get; set; }
        public int LanID { get; set; }
        public string TwoCharName { get; set; }
        /// <summary>The column name, such as "Text_English"; stored as the chosen language.</summary>
        public string ResName { get; set; }

        /// <summary>Shown in the language combo boxes.</summary>
        public string PresentName { get { return LocalName; } }
    }
}
