using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Editor
{
    /// <summary>
    /// The notice in the title area while the tool runs in demo mode.
    /// </summary>
    public class Dynomite : TextBlock
    {
        public Dynomite()
        {
            Text = "Demo";
            Foreground = Brushes.Red;
            FontWeight = FontWeights.Bold;
        }
    }
}
