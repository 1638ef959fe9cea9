/*
 * Declares a file manager contract: observable open, recent and filtered file name lists, a filter
 * and count limit, opening files as handles, and saving settings.
 */
namespace NonWindowsCommon.Interfaces
{
    using System.Collections.ObjectModel;
    using Common.Interfaces;

    public interface IFileManager
    {
        int Count { get; }
        ObservableCollection<string> OpenFiles { get; }
        ObservableCollection<string> RecentFiles { get; }
        string Filter { get; set; }
        ObservableCollection<string> FilteredFiles { get; }
        int MaxCount { get; set; }

        IFileHandle Open(string item, System.IO.FileMode mode);

        void SaveToSettings();
    }
}
