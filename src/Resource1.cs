/*
 * Each property reads its embedded file again, as text, on every access, from the assembly's
 * manifest resource with exactly that name.
 */
namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    using System.IO;

    /// <summary>The data browser's files, embedded in the assembly.</summary>
    internal static class Resource1
    {
        internal static string index_styled => Read("data_browser.html");
        internal static string a => Read("a.js");
        internal static string jquery_min => Read("jquery.min.js");
        internal static string styles => Read("styles.css");

        /// <summary>
        /// A name with no such resource gives a null stream, and the StreamReader constructor then
        /// throws.
        /// </summary>
        private static string Read(string name)
        {
            using (var stream = typeof(Resource1).Assembly.GetManifestResourceStream(name))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
