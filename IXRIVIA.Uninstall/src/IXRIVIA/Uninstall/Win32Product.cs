/*
 * Plain data holder for a product's Name, LocalPackage and Version strings, with ToString
 * formatting all three on one line.
 */
using Newtonsoft.Json;

namespace IXRIVIA.Uninstall
{
    internal class Win32Product
    {
        public string Name { get; set; }
        public string LocalPackage { get; set; }
        public string Version { get; set; }

        public override string ToString()
        {
            return $"Name: {Name}, LocalPackage: {LocalPackage}, Version: {Version}";
        }
    }
}
