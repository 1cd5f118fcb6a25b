using System.ComponentModel;

namespace Rendario.Applications.Common.Pyramid
{
    /// <summary>
    /// Parameters that the library's caller applies to loaded tiles. A change clears the cached
    /// tiles.
    /// </summary>
    public interface IPreprocessParameters : INotifyPropertyChanged
    {
    }
}
