using System.IO;

namespace BlackBox.Core.Services
{
    /// <summary>
    /// A file whose content is read and written through a stream.
    /// </summary>
    public interface AbstractFileEntry
    {
        Stream GetStream();
    }
}
