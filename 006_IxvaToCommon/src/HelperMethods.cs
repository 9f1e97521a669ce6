/*
 * Stateless helpers for parsing enum and JSON text, building short ids, converting sizes, listing
 * files and formatting request or date values. No method shares state; each works only on its
 * arguments, the current request or the file system.
 */
using System;
using System.Collections.Generic;
using System.IO;

using System.Reflection;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using Microsoft.Extensions.Primitives;

namespace IxvaTo.Common
{
    public static class HelperMethods
    {
        /// <summary>
        /// The member of T that the text names, case ignored; throws ArgumentException when none does.
        /// </summary>
        public static T EnumParse<T>(this string value) where T : struct, Enum
        {
            return Enum.Parse<T>(value, true);
        }

        /// <summary>
        /// https://stackoverflow.com/questions/6041332/best-way-to-check-if-a-string-is-json-or-not
        /// </summary>
        /// <param name="inputString"></param>
        /// <returns></returns>
        public static bool TryParseJSON(string inputString, ref JObject json)
        {
            // Any exception returns false and leaves json with its previous value. That covers
            // non-JSON text, null input, and a JSON array such as "[1]", which is not an object.
            try
            {
                json = JObject.Parse(inputString);
                return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Generate a short guid 
        /// </summary>
        /// <returns>guid string of the requested length</returns>
        public static string GenerateCustomShortGuid(int stringLenth)
        {
            // A new Guid's default text is 36 characters, with hyphens at positions 8, 13, 18 and
            // 23. So a length of 10 gives eight hex digits, a hyphen and one more digit. Any
            // length outside 0 to 36 throws ArgumentOutOfRangeException.
            var s = Guid.NewGuid().ToString().Substring(0, stringLenth);
            return s;
        }

        public static decimal ConvertBytesToMegabytes(long bytes)
        {
            // Uses binary megabytes and decimal division, so 1572864 bytes gives 1.5 rather than a
            // truncated 1.
            return (decimal)bytes / (1024 * 1024);
        }

        /// <summary>
        /// Lists the names of files matching the format &lt;prefix&gt; *.json
        /// </summary>
        /// <param name="folderPath">Directory to query</param>
        /// <param name="filePrefix">Prefix for which to match against</param>
        public static List<string> GetJsonFileNames(string folderPath, string filePrefix)
        {
            if (!Directory.Exists(folderPath))
            {
                throw new DirectoryNotFoundException($"The specified directory does not exist: {folderPath}");
            }

            string searchPattern = filePrefix + "*.json";
            string[] files = Directory.GetFiles(folderPath, searchPattern);

            List<string> jsonFiles = new List<string>();

            foreach (var file in files)
            {
                // Only bare file names are returned, without the folder path. An empty prefix
                // matches every .json file.
                jsonFiles.Add(Path.GetFileName(file));
            }
            return jsonFiles;
        }

        public static string GetLanguageCode(HttpContext context)
        {
            if (context.Request.Headers.TryGetValue("Accept-Language", out var lang))
            {
                // The raw header value is returned unparsed, for example "fr-FR,fr;q=0.9" rather
                // than a single code.
                return lang.ToString();
            }
            else
            {
                return "en"; // Default
            }
        }

        public static string GetLocalDateString(DateTime value, string timezoneOffset)
        {
            // The offset is whole minutes added to UTC and must parse as an int, or int.Parse
            // throws. With "120", 14:05:09 UTC becomes 16:05:09. The result reads day/month/year
            // with a 24-hour clock.
            var users = value.ToUniversalTime().AddMinutes(int.Parse(timezoneOffset));

            string day = users.Day.ToString().PadLeft(2, '0');
            string month = users.Month.ToString().PadLeft(2, '0');
            string year = users.Year.ToString();

            string hour = users.Hour.ToString().PadLeft(2, '0');
            string minute = users.Minute.ToString().PadLeft(2, '0');
            string second = users.Second.ToString().PadLeft(2, '0');

            return $"{day}/{month}/{year} {hour}:{minute}:{second}";
        }

        public static string CapitalizeFirstLetter(string input)
        {
            if (string.IsNullOrEmpty(input))
                return input;

            // Only the first character is upper-cased, using the current culture's rules; the rest
            // is left unchanged.
            return char.ToUpper(input[0]) + input.Substring(1);
        }

        public static string GetRootDirectory()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }
    }
   
}
