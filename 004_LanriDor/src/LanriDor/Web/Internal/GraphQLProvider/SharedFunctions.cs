using System;
using System.Linq;
using System.Collections.Generic;
using System.Resources;
using System.Text;
using Catalog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IxvaTo.Common;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;
using Microsoft.AspNetCore.Http;
using System.IO;
using LanriDor.Settings;
using IxvaTo.Common.Localization;
using System.Text.RegularExpressions;
using Catalog.Model;
using Microsoft.Extensions.Logging;
using Common = IxvaTo.Common;
using HotChocolate;
using System.Net;

namespace LanriDor.Web.Internal.GraphQLProvider
{
    /// <summary>
    /// A class containing shared functions for other classes in the LanriDor.Web.Internal.GraphQLProvider namespace.
    /// </summary>
    public static class SharedFunctions
    {
        /// <summary>
        /// Extracts the language code from a translation file name.
        /// Expects a file name in the format "translations_{LanguageCode}.json".
        /// </summary>
        /// <param name="fileName">The name of the translation file.</param>
        /// <returns>The isolated language code.</returns>
        public static string ExtractLanguageCode(string fileName)
        {
            // Both null and empty names are rejected here, so the length check below only has to
            // deal with non-empty input.
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentException("File name cannot be null or empty.", nameof(fileName));
            }

            const string prefix = "translations_";
            const string suffix = ".json";
            var prefixLength = prefix.Length;
            var suffixLength = suffix.Length;

            // Only the lengths of the prefix and suffix are used and their characters are never
            // compared. For "translations_de-DE.json" (23 characters) this returns the 5
            // characters after the first 13, which is "de-DE". Names of 18 characters or fewer
            // throw.
            if (fileName.Length > prefixLength + suffixLength)
            {
                return fileName.Substring(prefixLength, fileName.Length - prefixLength - suffixLength);
            }

            throw new ArgumentException("File name format is incorrect.", nameof(fileName));
        }

        /// <summary>
        /// This method tests if the given parameter string matches the given rules.
        /// </summary>
        /// <param name="password">Password from parameters in our case.</param>
        /// <returns>Returns a tuple value of true if the password is valid else returns false.</returns>
        public static (bool, string) ValidatePassword(string password)
        {
            // The checks run in a fixed order and only the first failure is reported, so a short
            // password with spaces gets only the length message. The password must not be null.
            string validationMessageKey = string.Empty;
            int passwordMinLength = 8;

            if (password.Length < passwordMinLength)
            {
                validationMessageKey = "Validation_Password_Length";
                // If the key has no translation, the key itself is returned as the message.
                string validationMessage = Localization.Current.ContainsKey(validationMessageKey) ? Localization.L._(validationMessageKey) : validationMessageKey;
                // The translated length message is expected to hold a {0} placeholder, which
                // receives the minimum length of 8.
                validationMessage = string.Format(validationMessage, passwordMinLength);
                return (false, validationMessage);
            }

            if (password.Contains(" "))
            {
                validationMessageKey = "Validation_Password_NoWhiteSpaces";
                string validationMessage = Localization.Current.ContainsKey(validationMessageKey) ? Localization.L._(validationMessageKey) : validationMessageKey;
                return (false, validationMessage);
            }

            // At least one character from this ASCII symbol set is required. Other punctuation and
            // non-ASCII symbols do not count.
            if (!Regex.IsMatch(password, @"[!@#$%^&*()_+\-=\[\]{}|;:,.<>?]"))
            {
                validationMessageKey = "Validation_Password_Complexity";
                string validationMessage = Localization.Current.ContainsKey(validationMessageKey) ? Localization.L._(validationMessageKey) : validationMessageKey;
                return (false, validationMessage);
            }

            // Only the ASCII letters A to Z satisfy this check, so accented capitals are not
            // accepted as upper case.
            if (!Regex.IsMatch(password, @"[A-Z]"))
            {
                validationMessageKey = "Validation_Password_UpperCase";
                string validationMessage = Localization.Current.ContainsKey(validationMessageKey) ? Localization.L._(validationMessageKey) : validationMessageKey;
                return (false, validationMessage);
            }

            return (true, string.Empty);
        }
        
        /// <summary>
        /// This method tests if the given parameter string matches the given rules.
        /// </summary>
        /// <param name="username">Username from parameters in our case.</param>
        /// <returns>Returns a tuple value of true if the username is valid else returns false.</returns>
        public static (bool, string) ValidateUsername(string username)
        {
            string validationMessageKey = string.Empty;
            // Null, empty and all-whitespace names stop here, so the checks below always get a
            // non-empty string.
            if (string.IsNullOrWhiteSpace(username))
            {
                validationMessageKey = "Validation_Username_Empty";
                string validationMessage = Localization.Current.ContainsKey(validationMessageKey) ? Localization.L._(validationMessageKey) : validationMessageKey;
                return (false, validationMessage);
            }

            if (username.Contains(" "))
            {
                validationMessageKey = "Validation_Username_NoWhiteSpaces";
                string validationMessage = Localization.Current.ContainsKey(validationMessageKey) ? Localization.L._(validationMessageKey) : validationMessageKey;
                return (false, validationMessage);
            }

            // Unicode letters and digits are allowed, plus @ . _ + and -, so addresses in e-mail
            // form pass.
            if (!Regex.IsMatch(username, @"^[\p{L}\p{N}@._+\-]+$"))
            {
                validationMessageKey = "Validation_Username_InvalidCharacters";
                string validationMessage = Localization.Current.ContainsKey(validationMessageKey) ? Localization.L._(validationMessageKey) : validationMessageKey;
                return (false, validationMessage);
            }

            return (true, string.Empty);
        }

        internal static string GetRequestInputString(HttpContext context)
        {
            // Without a Content-Length header the expected length is 0, the loop never runs and
            // the result is an empty string.
            long expectedLength = context.Request.ContentLength.GetValueOrDefault();
            using var content = new MemoryStream();
            var buffer = new byte[8192];
            long totalRead = 0;
            while (totalRead < expectedLength)
            {
                int toRead = (int)Math.Min(buffer.Length, expectedLength - totalRead);
                // The async read is waited on synchronously, which blocks the calling thread until
                // each chunk arrives.
                int read = context.Request.Body.ReadAsync(buffer, 0, toRead).GetAwaiter().GetResult();
                // If the body ends before Content-Length is reached, whatever was read so far is
                // decoded.
                if (read == 0)
                {
                    break;
                }
                content.Write(buffer, 0, read);
                totalRead += read;
            }
            var inputQuery = Encoding.UTF8.GetString(content.ToArray());
            return inputQuery;
        }

        internal static void ThrowGraphQlExeption(string error)
        {
            // The status name "BadRequest" is passed as the error code, not the number 400.
            throw new HotChocolate.GraphQLException(new Error { Message = error }.WithCode(HttpStatusCode.BadRequest.ToString()));
        }

        /// <summary>
        /// Retrieves the currently selected language from the settings.
        /// If no language is selected, the default language (en-US) is returned.
        /// </summary>
        /// <returns>The selected language code as a string.</returns>
        public static string GetSelectedLanguage()
        {
            string selectedLanguage = SFSSettings.Instance.Language;
            if (string.IsNullOrEmpty(selectedLanguage))
            {
                return "en-US";
            }
            return selectedLanguage;
        }

        /// <summary>
        /// Retrieves a dictionary of localized languages from the localization directory.
        /// Reads all JSON files in the directory, extracts their file names.
        /// </summary>
        /// <param name="logger">The logger instance used for logging warnings or errors.</param>
        /// <returns>
        /// A dictionary where the key and value represent the file name of each JSON file
        /// in the localization directory. If no files are found or the directory is missing,
        /// an empty dictionary is returned.
        /// </returns>
        public static Dictionary<string, string> GetLocalizedLanguages(ILogger<object> logger)
        {
            Dictionary<string, string> localizedLanguages = new Dictionary<string, string>();

            // Get the full path to the JSON files in the 'Localization' directory
            string jsonDirectory = Path.Combine(HelperMethods.GetRootDirectory(), "Localization");
            // If the directory is missing, the method logs two warnings and returns an empty
            // dictionary.
            if (Directory.Exists(jsonDirectory))
            {
                // Get all JSON files in the directory
                string[] jsonFiles = Directory.GetFiles(jsonDirectory, "*.json");
                foreach (string jsonFile in jsonFiles)
                {
                    // Extract file name without extension
                    string fileName = Path.GetFileNameWithoutExtension(jsonFile);
                    if (!String.IsNullOrWhiteSpace(fileName))
                    {
                        // The key and the value are the same file name, without the extension.
                        // Assigning by index means duplicate names cannot throw.
                        localizedLanguages[fileName] = fileName;
                    }
                }
            }
            else
            {
                logger.LogWarning("Localization directory not found: {LocalizationDirectory}", jsonDirectory);
            }

            if (localizedLanguages.Count == 0)
            {
                logger.LogWarning("No localization files found in the directory: {LocalizationDirectory}", jsonDirectory);
            }
            return localizedLanguages;
        }

        /// <summary>
        /// Validates that names only start with a letter and are not null.
        /// </summary>
        /// <param name="name">Name to validate</param>
        /// <returns>True if the name is valid, otherwise false</returns>
        public static bool ValidateNames<T>(string name) where T : Entity
        {
            // Null or whitespace is rejected for every entity type before any pattern is chosen.
            if (String.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            string regex = string.Empty;
            if (typeof(T) == typeof(CatalogSite))
            {
                // A CatalogSite name must start with an ASCII letter and may continue only with
                // ASCII letters and digits, e.g. "Site1" passes and "1Site" fails.
                regex = "^[A-Za-z][A-Za-z0-9]*$";
            }
            return Regex.IsMatch(name, regex);
        }

        public static Metadata BuildEnumsMetaData<T>() where T : Enum
        {
            var enumNames = Enum.GetNames(typeof(T)).ToList();

            // excluding some Enums' names from reaching up to the client
            var exludedEnumNames = GetExcludedEnumNames<T>();

            var metadataItems = new List<MetadataItem>();
            // Numbers count only the names that are kept, starting at 1, so an excluded name
            // leaves no gap in the numbering.
            int number = 0;
            foreach (var enumName in enumNames)
            {
                if (exludedEnumNames.Contains(enumName))
                {
                    continue;
                }

                var key = $"{typeof(T).Name}_{enumName}";
                // The translation key is "{EnumType}_{Name}". When no translation exists, the raw
                // enum name is shown instead.
                string translation = Localization.Current.ContainsKey(key) ? Localization.L._(key) : enumName;
                metadataItems.Add(new MetadataItem { Name = enumName, Number = number + 1, Key = ToGraphQLEnumConvention(enumName), Value = translation});
                number++;
            }

            var eumsMetadata = new Metadata();
            // The result is a new Metadata object holding only this enum.
            eumsMetadata.Enums[typeof(T).Name] = metadataItems;
            return eumsMetadata;
        }

        private static HashSet<string> GetExcludedEnumNames<T>() where T : Enum
        {
            var excludedEnumNames = new HashSet<string>();
            if (typeof(T) == typeof(CatalogDataSourceType))
            {
                // Names listed here are never sent to clients in enum metadata.
                excludedEnumNames.Add("OSM");
            }
            return excludedEnumNames;
        }

        public static string ToGraphQLEnumConvention(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return input;
            }

            StringBuilder result = new StringBuilder();

            for (int i = 0; i < input.Length; i++)
            {
                // Add underscore before uppercase letter if it's not the first letter
                if (i > 0 && char.IsUpper(input[i]) && char.IsLower(input[i - 1]))
                {
                    result.Append('_');
                }

                // Add underscore before a digit after a letter
                if (i > 0 && char.IsDigit(input[i - 1]) && char.IsLetter(input[i]))
                {
                    result.Append('_');
                }

                // Append the current character (uppercase)
                result.Append(char.ToUpper(input[i]));
            }

            return result.ToString();
        }

        /// <summary>
        /// Enumerates the given <see cref="Enum"/> type ,<typeparamref name="T"/>, and adds it's key and value to an existing Metadata dictionary.
        /// </summary>
        /// <remarks>
        /// The goal of <see cref="BuildEnumsMetaData"/> is to adjust that metadata content by a translated experience.
        /// </remarks>
        public static void AddAdditionalToEnumMetadata<T>(Metadata metadata) where T : Enum
        {
            // This uses the same exclusion, numbering and translation rules as BuildEnumsMetaData,
            // but writes into the caller's metadata and replaces any existing entry for this enum.
            var enumNames = Enum.GetNames(typeof(T)).ToList();

            // excluding some Enums' names from reaching up to the client
            var exludedEnumNames = GetExcludedEnumNames<T>();

            var metadataItems = new List<MetadataItem>();
            int number = 0;
            foreach (var enumName in enumNames)
            {
                if (exludedEnumNames.Contains(enumName))
                {
                    continue;
                }

                var key = $"{typeof(T).Name}_{enumName}";
                string translation = Localization.Current.ContainsKey(key) ? Localization.L._(key) : enumName;
                metadataItems.Add(new MetadataItem { Name = enumName, Number = number + 1, Key = ToGraphQLEnumConvention(enumName), Value = translation });
                number++;
            }

            metadata.Enums[typeof(T).Name] = metadataItems;
        }

        /// <summary>
        /// Adds a dictionary to the given metadata object under the specified name.
        /// The dictionary is transformed into a list of <see cref="MetadataItem"/> objects, where each key-value pair in the dictionary
        /// is converted into a <see cref="MetadataItem"/> with a fixed `Number` (as it js not representing a number) and mapped `Key` and `Value`.
        /// </summary>
        public static void AddDictionaryToMetadata(Metadata metadata, Dictionary<string,string> dic, string name)
        {
            var arry = new List<MetadataItem>();
            foreach(var item in dic)
            {
                arry.Add(new MetadataItem
                {
                    Number = -1,
                    Name = string.Empty,
                    Key = item.Key,
                    Value = item.Value
                });

                // The assignment happens inside the loop, so an empty dictionary stores nothing
                // under the name. Any earlier entry under that name is then left unchanged.
                metadata.Dictionaries[name] = arry;
            }
        }

        /// <summary>
        /// Adds a nested dictionary to the given metadata object under the specified name.
        /// The outer dictionary is converted into a list of <see cref="MetadataItem"/> objects.
        /// Each key in the outer dictionary is mapped to a `MetadataItem` with its `Children` property
        /// populated by a list of <see cref="MetadataItem"/> objects derived from the inner dictionary.
        /// </summary>
        public static void AddNestedDictionaryToMetadata(Metadata metadata, Dictionary<string,Dictionary<string,string>> outerDict, string name)
        {
            var arry = new List<MetadataItem>();
            foreach (var item in outerDict)
            {
                var arryInner = new List<MetadataItem>();
                foreach(var innerItem in item.Value)
                {
                    arryInner.Add(new MetadataItem
                    {
                        Number = -1,
                        Name = string.Empty,
                        Key = innerItem.Key,
                        Value = innerItem.Value
                    });
                }
                
                // Outer items carry only Key and Children. No Value is set on them.
                arry.Add(new MetadataItem
                {
                    Number = -1,
                    Name = string.Empty,
                    Key = item.Key,
                    Children = arryInner
                });
            }

            // Unlike the flat version, this stores the list even when the outer dictionary is
            // empty.
            metadata.Dictionaries[name] = arry;
        }

        public static List<long> BuildEntityAccess(CatalogDataSource catalogDataSource, EntityType entityType, bool isWrite)
        {
            // The isWrite flag chooses whether the write selection or the read selection is
            // parsed.
            var jsonString = isWrite ? catalogDataSource.LastWriteSelectedEntities : catalogDataSource.LastReadSelectedEntities;
            
            if (String.IsNullOrWhiteSpace(jsonString))
            {
                return new List<long>();
            }

            try
            {
                // Parse the input JSON and handle both valid and invalid cases
                JToken token = JToken.Parse(jsonString);

                // If token is not an array, it will not be parsed as List<EntityAccessDto>
                if (!(token is JArray))
                {
                    return new List<long>();
                }

                // Attempt and Convert to List<EntityAccessDto> if it's valid
                var entityAccessDto = token.ToObject<List<EntityAccessDto>>();

                // Return only those that match the given entity type
                return entityAccessDto
                    ?.Where(x => x.TypeOfEntity == (int)entityType)
                    ?.Select(x => x.EntityId)
                    ?.ToList() ?? new List<long>();
            }
            catch (JsonReaderException ex)
            {
                Console.WriteLine("Invalid JSON: " + ex.Message);
                return new List<long>();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Unexpected error: " + ex.Message);
                return new List<long>();
            }
        }
    }
}
