using System.Windows.Controls;

namespace DalriNor.Parameters
{
    /// <summary>
    /// The parameter grid of the overview: one row per ECL_configuration.ParamRow, the value
    /// edited in place (read-only unless the row is writable) and committed when it loses focus.
    /// </summary>
    public partial class ParameterList : ListView
    {
        public ParameterList()
        {
            InitializeComponent();
        }
    }
}
