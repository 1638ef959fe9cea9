using System.Collections.ObjectModel;

namespace Ignition.Core.ViewModels
{
    /// <summary>
    /// A window for trying out views: each AddControl adds one more screen to its list.
    /// </summary>
    public class TestingViewModel
    {
        public ObservableCollection<object> ViewModels { get; } = new ObservableCollection<object>();

        public void AddControl()
        {
            ViewModels.Add(new ConnectDeviceViewModel { Title = "Screen " + (ViewModels.Count + 1) });
        }
    }
}
