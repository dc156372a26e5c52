/*
 * Loads the embedded branding.json once, when the static Instance is first used, and keeps its raw
 * text and its title for the rest of the process. The JSON goes through the framework's
 * JSON-to-XML reader, so each property of the top-level object becomes a child element, and the
 * title is read as an element.
 */
using System.IO;
using System.Reflection;

namespace IXRIVIA.Branding
{
    /// <summary>
    /// The product's branding, read from the embedded branding.json; shared by the installer, the
    /// uninstaller and the launcher.
    /// </summary>
    public class BrandingManager
    {
        private const string ResourceName = "IXRIVIA.Core.Branding.branding.json";

        public static BrandingManager Instance { get; } = new BrandingManager();

        private readonly string brandingConfig;
        private readonly string title;

        private BrandingManager()
        {
            // If the resource is missing, GetManifestResourceStream returns null and the
            // StreamReader constructor throws, so the first use of Instance fails with a
            // TypeInitializationException.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
            using (var reader = new StreamReader(stream))
            {
                brandingConfig = reader.ReadToEnd();
            }

            var json = System.Xml.Linq.XElement.Load(System.Runtime.Serialization.Json.JsonReaderWriterFactory.CreateJsonReader(
                System.Text.Encoding.UTF8.GetBytes(brandingConfig), System.Xml.XmlDictionaryReaderQuotas.Max));
            // A file without a "title" property gives a null title, not an exception.
            title = (string)json.Element("title");
        }

        public string GetTitle() => title;

        public string GetBrandingConfigSerialized() => brandingConfig;
    }
}
