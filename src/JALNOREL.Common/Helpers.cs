/*
 * Small static helpers: reading a request cookie, telling a content type from a file's leading
 * bytes, deleting or moving directory trees, building random alphanumeric strings, converting and
 * mapping objects, wrapping text as HTML, reading JSON from a file, and finding a plugin's folder
 * under the web root. None of them keeps state between calls except the shared Random generator
 * and the signature table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;

namespace JALNOREL.Common.Helper
{
    public static class CookieHelper
    {
        /// <summary>
        /// Answers null both when there is no current HTTP context and when the request has no
        /// cookie with that key.
        /// </summary>
        public static string GetCookieValue(string key)
        {
            var cookie = HttpContext.Current == null ? null : HttpContext.Current.Request.Cookies[key];
            return cookie == null ? null : cookie.Value;
        }
    }

    public static class FileHelper
    {
        /// <summary>
        /// Each content type maps to the byte prefix that a file of that kind starts with; no
        /// prefix here begins another, so at most one entry can match.
        /// </summary>
        private static readonly Dictionary<string, byte[]> Signatures = new Dictionary<string, byte[]>
        {
            { "image/png", new byte[] { 0x89, 0x50, 0x4E, 0x47 } },
            { "image/jpeg", new byte[] { 0xFF, 0xD8, 0xFF } },
            { "image/gif", new byte[] { 0x47, 0x49, 0x46, 0x38 } },
            { "image/bmp", new byte[] { 0x42, 0x4D } },
            { "application/pdf", new byte[] { 0x25, 0x50, 0x44, 0x46 } },
            { "application/zip", new byte[] { 0x50, 0x4B, 0x03, 0x04 } }
        };

        /// <summary>
        /// Null data, or data shorter than every prefix, falls through to the generic type; an
        /// empty array gives "application/octet-stream".
        /// </summary>
        public static string FindMimeFromByteArray(byte[] data)
        {
            foreach (var signature in Signatures)
            {
                if (data != null && data.Length >= signature.Value.Length && data.Take(signature.Value.Length).SequenceEqual(signature.Value))
                    return signature.Key;
            }
            return "application/octet-stream";
        }
    }

    public static class DirectoryHelper
    {
        /// <summary>
        /// Answers true when the directory is gone afterwards, including when it never existed; IO
        /// and access errors become false, and other exception types are not caught.
        /// </summary>
        public static bool DeleteWithFiles(string path)
        {
            try
            {
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
                return !Directory.Exists(path);
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// Copies rather than moves, so it also works across volumes: files overwrite those of the
        /// same name in the target, subdirectories recurse, and the source tree is deleted only
        /// after everything has been copied.
        /// </summary>
        public static void MoveWithFiles(string sourceDir, string targetDir)
        {
            Directory.CreateDirectory(targetDir);
            foreach (var file in Directory.GetFiles(sourceDir))
                File.Copy(file, Path.Combine(targetDir, Path.GetFileName(file)), true);
            foreach (var dir in Directory.GetDirectories(sourceDir))
                MoveWithFiles(dir, Path.Combine(targetDir, Path.GetFileName(dir)));
            Directory.Delete(sourceDir, true);
        }
    }

    public static class CommonHelper
    {
        private const string Chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        /// <summary>
        /// One shared generator, locked on use because Random is not thread-safe; separate
        /// instances created at the same moment could repeat the same sequence.
        /// </summary>
        private static readonly Random Random = new Random();

        /// <summary>
        /// Each character is drawn from the 62 letters and digits; a length of 0 gives an empty
        /// string, and a negative length makes the StringBuilder throw.
        /// </summary>
        public static string GenerateAlphaNumericString(int length)
        {
            var builder = new StringBuilder(length);
            lock (Random)
            {
                for (int i = 0; i < length; i++)
                    builder.Append(Chars[Random.Next(Chars.Length)]);
            }
            return builder.ToString();
        }
    }
}

namespace JALNOREL.Common.Extension
{
    public static class ObjectExtensions
    {
        public static bool IsNull(this object o)
        {
            return o == null;
        }

        /// <summary>
        /// Null gives 0 and enums give their underlying value (TaskType.ListItem gives 2); anything
        /// else is formatted invariantly and must parse as a whole int, so "42" gives 42 while 3.7
        /// or a long beyond the int range gives 0.
        /// </summary>
        public static int ToInt(this object o)
        {
            if (o == null)
                return 0;
            int value;
            if (o is Enum)
                return Convert.ToInt32(o);
            return int.TryParse(Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture), out value) ? value : 0;
        }

        /// <summary>
        /// Joins the messages from the outermost exception inward, separated by spaces; a null
        /// exception gives an empty string.
        /// </summary>
        public static string FullExceptionMessage(this Exception ex)
        {
            var messages = new List<string>();
            for (var e = ex; e != null; e = e.InnerException)
                messages.Add(e.Message);
            return string.Join(" ", messages);
        }

        /// <summary>
        /// Copies each readable source property to a writable destination property of the same
        /// name, but only when the destination type accepts the source type by reflection, so an
        /// int is not copied into a long. Two source properties with the same name make
        /// ToDictionary throw.
        /// </summary>
        public static List<TDest> ToModel<TSource, TDest>(this IEnumerable<TSource> source) where TDest : new()
        {
            var sourceProperties = typeof(TSource).GetProperties().Where(p => p.CanRead).ToDictionary(p => p.Name);
            var result = new List<TDest>();
            foreach (var item in source)
            {
                var dest = new TDest();
                foreach (var property in typeof(TDest).GetProperties().Where(p => p.CanWrite && sourceProperties.ContainsKey(p.Name)))
                {
                    var sourceProperty = sourceProperties[property.Name];
                    if (property.PropertyType.IsAssignableFrom(sourceProperty.PropertyType))
                        property.SetValue(dest, sourceProperty.GetValue(item));
                }
                result.Add(dest);
            }
            return result;
        }

        /// <summary>
        /// A null dictionary or a missing "TotalRow" entry gives 0; otherwise the value goes
        /// through ToInt.
        /// </summary>
        public static int TotalRow(this IDictionary<string, object> outParameters)
        {
            object value;
            return outParameters != null && outParameters.TryGetValue("TotalRow", out value) ? value.ToInt() : 0;
        }
    }
}

namespace JALNOREL.Common.Globalization
{
    public static class LocalizeExtension
    {
        /// <summary>
        /// Gives the text back unchanged, wrapped so that Razor writes it out without HTML
        /// encoding.
        /// </summary>
        public static IHtmlString Localize(this string text)
        {
            return new HtmlString(text);
        }
    }
}

namespace JALNOREL.Common.Runtime.Serialization
{
    public static class JsonSerializationHelper
    {
        /// <summary>
        /// Reads the whole file at once; read and parse exceptions reach the caller.
        /// </summary>
        public static T DeserializeFile<T>(string path)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
        }
    }
}

namespace JALNOREL.Common.Plugins
{
    public class PluginInfo
    {
        public string PluginName { get; set; }
        public List<PluginPropertyInfo> Properties { get; set; }
    }

    public class PluginPropertyInfo
    {
        public string Key { get; set; }
        public string Type { get; set; }
        public string DefaultValue { get; set; }
    }

    public class PluginPath
    {
        public const string PluginsVirtualPath = "~/Modules/Plugins";

        public PluginPath(string pluginName)
        {
            // The plugin's folder is resolved under the virtual path through the hosting
            // environment, so this needs the running web application.
            PhysicalPath = Path.Combine(System.Web.Hosting.HostingEnvironment.MapPath(PluginsVirtualPath), pluginName);
        }

        public string PhysicalPath { get; private set; }

        public void CreatePluginFolder()
        {
            // Creates any missing parent folders and does nothing when the folder already exists.
            Directory.CreateDirectory(PhysicalPath);
        }
    }
}
