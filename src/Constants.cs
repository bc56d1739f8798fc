/*
 * Shared literals for argument handling: the separator trimmed from paths, the file extensions
 * matched case-insensitively, and the keyword list that Main and CheckValue test against.
 */
using System.Collections.Generic;

namespace MSAna.CommandLine
{
    internal static class Constants
    {
        public const char LinuxSeparator = '/';
        public const string ActiveFolder = ".";

        public const string ExtensionCSV  = ".csv";
        public const string ExtensionXML  = ".xml";
        public const string ExtensionMGF  = ".mgf";

        public static readonly List<string> ParamList = new List<string> { "-spec", "-lib", "-para" };

    }
}
