using System.ComponentModel;

namespace Calrivel.Extensions
{
    /// <summary>
    /// Implemented by the view-models and pages that show StaticStrings, so that they can be told
    /// to read their texts again.
    /// </summary>
    public interface INotify : INotifyPropertyChanged
    {
        void OnPropertyChanged(string property = "");
    }
}
