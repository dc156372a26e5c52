/*
 * Pairs a version number with a file path; stored as JSON in .ver files.
 */
using System;

namespace IXRIVIA.Version
{
    class SignageVersion
    {
        public System.Version Version { get; set; }
        public string Path { get; set; }
    }
}
