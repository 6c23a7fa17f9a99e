/*
 * Exposes the process-wide device list as a static collection that raises change notifications.
 */
using System.Collections.ObjectModel;

namespace DranoLix
{
    public static class Project
    {
        // Devices
        public static ObservableCollection<Device> Devices = new ObservableCollection<Device>();
    }
}
