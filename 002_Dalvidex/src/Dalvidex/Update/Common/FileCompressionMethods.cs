/*
 * Compression choices for update files: 0 means uncompressed and 1 means zlib.
 */
namespace Dalvidex.Update.Common
{
    public enum FileCompressionMethods
    {
        COMPRESSION_NONE = 0,
        COMPRESSION_ZLIB = 1
    }
}
