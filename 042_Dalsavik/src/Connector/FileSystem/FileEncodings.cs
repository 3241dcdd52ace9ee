/*
 * Maps an encoding setting name to an Encoding, with UTF-8 for null or unrecognised names.
 */
using System.Text;

namespace Dalsavik.Connector.FileSystem;

internal static class FileEncodings
{
    internal static Encoding Get(string? name) => name switch
    {
        "utf-16" => Encoding.Unicode,
        "ascii"  => Encoding.ASCII,
        "latin1" => Encoding.Latin1,
        _        => Encoding.UTF8,
    };
}
