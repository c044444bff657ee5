/*
 * Settings file formats; BINARY and XML alias the FORMAT_ values.
 */
namespace BlackBox.Core
{
    public enum SettingFileFormat
    {
        FORMAT_BINARY,
        FORMAT_XML,
        BINARY = FORMAT_BINARY,
        XML = FORMAT_XML
    }
}
