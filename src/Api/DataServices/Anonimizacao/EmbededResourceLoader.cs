/*
 * Reads a text resource embedded in the calling assembly, named by a fixed namespace prefix plus
 * the given name, decodes it with the chosen encoding and returns all of it.
 */
using System.IO;
using System.Reflection;
using System.Text;

namespace Correio.Api.DataServices.Anonimizacao
{
    class EmbededResourceLoader
    {
        internal static string LoadEmbeddedText(string resourceName) { return LoadEmbeddedText(resourceName, Encoding.UTF7); }
        internal static string LoadEmbeddedText(string resourceName, Encoding resourceEncoding)
        {
            var PROJECT_NAMESPACE = "Correio.Api.DataServices.Anonimizacao.Scripts.";

            using (Stream stream = Assembly.GetCallingAssembly().GetManifestResourceStream(PROJECT_NAMESPACE + resourceName))
            {
                // A missing resource gives an empty string rather than an exception, so callers
                // cannot tell it from an empty file.
                if (stream == null) return "";
                using (StreamReader sr = new StreamReader(stream, resourceEncoding))
                {
                    return sr.ReadToEnd();
                }
            }
        }
    }
}
