/*
 * Loads translated interface strings for every language entity in the data model and resolves text
 * for the current language, falling back to a chosen fallback language. Initialize builds one
 * table per language: it first reads a JSON "{code}.txt" entry from Localization.zip in the
 * application folder, then overlays that language's LanguageStrings from the model, so model
 * entries win on equal keys. Dictionary lookups upper-case the key and try the current language,
 * then the fallback. GetLanguageString and GetKeylessLanguageString also parse translations
 * written inline in the string itself. Setting CurrentLanguage also switches the culture used by
 * DateTimeExtensions.
 */
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Framework.UI;
using ALNEVIO.RSProduction.Framework.UI.Model;
using ALNEVIO.RSProduction.Utils;
using ALNEVIO.RSProduction.Utils.Time;
using DataRepositoryShared;
using Unity;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace ALNEVIO.RSProduction.Framework.Services
{
    /// <summary>
    /// Localization from language-entity in DB to application local (offline stuff)
    /// See: ViewModelBase.StringsAction and ViewModelBase.LocalizingInControlsAction
    /// </summary>
    public class LocalizationService : ILocalizationService
    {
        /// <summary>
        /// Per language, maps a translation key to its text; null until Initialize runs, and
        /// rebuilt from scratch on every Initialize.
        /// </summary>
        private Dictionary<IRSProxyItem, Dictionary<string, string>> languageDictionary;
        /// <summary>
        /// Language used first by every lookup; set through CurrentLanguage or SetLanguage.
        /// </summary>
        private IRSProxyItem currentLanguage;
        /// <summary>
        /// Second language tried when the current one lacks a key; Initialize replaces it, so a
        /// value set through FallbackLanguage lasts only until the next Initialize.
        /// </summary>
        private IRSProxyItem fallbackLanguage;
        private readonly IDataModel model;
        private readonly ILog log;
        private readonly Infrastructure.Services.ITranslationService translationService;

        public LocalizationService(IDataModel model, ILog log, Infrastructure.Services.ITranslationService translationService)
        {
            this.model = model;
            this.log = log;
            this.translationService = translationService;
        }

        public dynamic CurrentLanguage
        {
            get
            {
                return this.currentLanguage;
            }
            set
            {
                // Only a real change updates the culture; assigning null clears the language but
                // leaves DateTimeExtensions.Culture as it was.
                if (this.currentLanguage != value)
                {
                    this.currentLanguage = value;
                    if (value != null && !string.IsNullOrWhiteSpace(value.Code))
                    {
                        try
                        {
                            // "en-EN" is passed to CultureInfo as "EN"; any other code goes in
                            // unchanged. An unknown code makes the constructor throw, and the
                            // catch only logs it, so the language still changes while the culture
                            // stays as before.
                            System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo(value.Code == "en-EN" ? "EN" : value.Code);
                            if (culture != null)
                                DateTimeExtensions.Culture = culture;
                        }
                        catch (Exception ex)
                        {
                            if (this.log != null)
                                this.log.Error("Failed  to set culture from \"" + value.Code + "\", check your lang-codes!", ex);
                        }
                    }
                }
            }
        }


        public dynamic FallbackLanguage
        {
            get { return this.fallbackLanguage; }
            set
            {
                fallbackLanguage = value;
            }
        }

        public void Initialize()
        {
            // The preferred fallback is the language entity with this fixed ID; if no such entity
            // exists, the first language the model returns is used, or null when there are none.
            fallbackLanguage = model.GetItems(RSEntityTypes.RSLanguage, true).FirstOrDefault(l => l.ID == new Guid("77103a82-13ac-44b6-bdd7-3f2877d779a2"));
            if (fallbackLanguage == null)
                fallbackLanguage = model.GetItems(RSEntityTypes.RSLanguage, true).FirstOrDefault();

            this.languageDictionary = new Dictionary<IRSProxyItem, Dictionary<string, string>>();

            string localizationPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Localization", "Localization.zip");
            IList<ZipArchiveEntry> content = null;
            // The archive is disposed when this method ends, as its entries must remain readable
            // through the loop below.
            using ZipArchive archive = File.Exists(localizationPath) ? ZipFile.OpenRead(localizationPath) : null;

            if (archive != null)
            {
                content = archive.Entries;
            }

            // Every language gets an entry, even one with no file entry and no model strings, so
            // later lookups can index languageDictionary[language] without a missing-key error.
            foreach (IRSProxyItem language in model.GetItems(RSEntityTypes.RSLanguage, true))
            {
                if (!this.languageDictionary.ContainsKey(language))
                {
                    this.languageDictionary.Add(language, new Dictionary<string, string>());
                }

                dynamic code = ((dynamic)language).Code;


                if (content != null)
                {
                    // New implementation that reads from zip file
                    ZipArchiveEntry item = content.FirstOrDefault(x => x.Name == string.Format("{0}.txt", code));

                    if (item != null)
                    {
                        using (StreamReader reader = new StreamReader(item.Open()))
                        {
                            var json = reader.ReadToEnd();
                            // The file's table replaces the empty one as it stands, with its keys
                            // not upper-cased; because lookups upper-case the key, file entries
                            // are found only if stored in upper case.
                            Dictionary<string, string> rslanguage = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                            if (rslanguage != null)
                                languageDictionary[language] = rslanguage;
                        }
                    }
                }
                else
                {
                    // Without the archive, only the model's LanguageStrings fill the table; this
                    // error is logged once for each language.
                    log.Error("Failed to read langugage strings from Localization.zip", "LocalizationService");
                }

                // Entries with a null or empty key are skipped; keys are upper-cased, and an entry
                // overwrites any text the file gave for the same key.
                foreach (dynamic item in ((dynamic)language).LanguageStrings)
                    if (!string.IsNullOrEmpty(item.Key))
                    {
                        if (!languageDictionary[language].ContainsKey(item.Key.ToUpper()))
                        {
                            languageDictionary[language].Add(item.Key.ToUpper(), item.Value);
                        }
                        else
                        {
                            languageDictionary[language][item.Key.ToUpper()] = item.Value;
                        }
                    }
            }
        }

        /// <summary>
        /// Resolves the field definition by the meta field's own ID first, then by its
        /// ReferenceEndpointID, which switches the lookup to endpoint mode; if neither resolves,
        /// the caption comes back marked with a leading "*".
        /// </summary>
        public string GetFieldTranslation(IRSMetaField metaField, Guid? dataType = null)
        {

            bool endpoint = false;
            IRSProxyItem fieldDefinition = model.GetItem(metaField.ID);
            if (fieldDefinition == null)
            {
                fieldDefinition = model.GetItem(metaField.ReferenceEndpointID);
                endpoint = true;
            }

            if (fieldDefinition == null)
                return "*" + metaField.Caption;


            return GetFieldTranslation(fieldDefinition, endpoint, dataType);

        }
        /// <summary>
        /// Builds the key "FIELD_{TYPE}_{NAME}" from cleaned captions; e.g. entity type caption
        /// "Order" and field name "Date" give "FIELD_ORDER_DATE". In endpoint mode the data type
        /// and DestinationCaption are used instead.
        /// </summary>
        public string GetFieldTranslation(dynamic fieldDefinition, bool endpoint = false, Guid? dataType = null)
        {
            dynamic type = null;

            string code;
            if (endpoint)
            {
                type = fieldDefinition.DataType;
                code = fieldDefinition.DestinationCaption;
            }
            else
            {
                type = fieldDefinition.EntityType;
                code = fieldDefinition.Name;
            }

            code = TypeHelper.RemoveIllegalChars(code);
            type = TypeHelper.RemoveIllegalChars(type.Caption);
            dynamic field = null;

            // A resolvable dataType is tried first, so a type-specific translation overrides the
            // generic one for the field's own entity type.
            if (dataType != null && model.GetItem((Guid)dataType) != null)
            {
                field = GetLanguageStringInstance("FIELD_" + TypeHelper.RemoveIllegalChars(model.GetItem((Guid)dataType).Caption).ToUpper() + "_" + code.ToUpper());
            }

            if (field == null)
            {
                field = GetLanguageStringInstance("FIELD_" + type.ToUpper() + "_" + code.ToUpper());
            }

            // Without a translation the cleaned name is returned with a leading "*", marking it as
            // untranslated.
            if (field != null)
                return field.ToString();
            else
                return "*" + code;

        }

        /// <summary>
        /// String parser for :debug, :summary, :I18N strings used to fix different translations per application (Detail, Summary, ..)
        /// </summary>
        /// <param name="parameter"></param>
        /// <param name="addIfNew"></param>
        /// <returns></returns>
        public string GetLanguageString(string parameter, bool addIfNew = false)
        {
            string currentLanguageExtentionCode = "en-EN";
            string currentLanguageExtentionCodeAlt = "en-EN";

            // Without a current language, both codes stay "en-EN", so only en-EN inline
            // translations can match.
            if (CurrentLanguage != null)
            {
                currentLanguageExtentionCode = CurrentLanguage.Code;

                // The "debug" language shows the bare key; a null parameter gives an empty string.
                if (CurrentLanguage.Code == "debug")
                    return (parameter ?? "").Split(':').FirstOrDefault();
            }

            if (fallbackLanguage != null)
                currentLanguageExtentionCodeAlt = FallbackLanguage.Code;

            if (string.IsNullOrEmpty(parameter))
                return "";

            var keyFrase = parameter;
            string[] splittedParameter = null;
            string key;
            if (keyFrase.Contains(":"))
            {

                splittedParameter = keyFrase.Split(':');
                key = splittedParameter[0];
            }
            else
            {
                key = parameter;
            }

            if (string.IsNullOrEmpty(key))
                return "-MISSING KEY-";

            // GetLocalString is given an empty default, so a missing key comes back as the
            // upper-cased key; the test below treats that, or an empty result, as "not found".
            string result = GetLocalString(key, "", "", currentLanguageExtentionCode, false);

            //Reset key if different languages
            if (result == key.ToUpper() || string.IsNullOrEmpty(result))
            {
                if (splittedParameter != null && splittedParameter.Count() > 0)
                {
                    try
                    {
                        // Parts after the first colon are joined again, so inline texts may
                        // contain colons themselves.
                        string allExceptKeyObject = "";
                        for (int i = 1; i < splittedParameter.Count(); i++)
                        {
                            if (i > 1)
                                allExceptKeyObject += ":";

                            allExceptKeyObject += splittedParameter[i];
                        }

                        // Inline translations are read as code|text pairs. E.g.
                        // "SAVE:en-EN|Save|de-DE|Speichern" with current "de-DE" and fallback
                        // "en-EN": the en-EN pair is kept as fallbackResult, then the de-DE pair
                        // returns "Speichern".
                        string[] allExceptKeyObjectsplitted = allExceptKeyObject.Split('|');

                        string fallbackResult = null;

                        for (int i = 0; i < allExceptKeyObjectsplitted.Length; i += 2)
                        {
                            if ((allExceptKeyObjectsplitted[i] == currentLanguageExtentionCode) ||
                                (allExceptKeyObjectsplitted[i] == currentLanguageExtentionCodeAlt))
                            {
                                string theResult = allExceptKeyObjectsplitted[i + 1];

                                if (allExceptKeyObjectsplitted[i + 1].Contains("{}"))
                                {
                                    // Splitting on the characters '{' and '}' keeps only the text
                                    // before the first brace, e.g. "Total {}" gives "Total ".
                                    theResult = allExceptKeyObjectsplitted[i + 1].Split("{}".ToCharArray())[0];
                                }

                                if (allExceptKeyObjectsplitted[i] == currentLanguageExtentionCode)
                                    return theResult;
                                if (allExceptKeyObjectsplitted[i] == currentLanguageExtentionCodeAlt)
                                    fallbackResult = theResult;
                            }
                        }
                        if (fallbackResult != null)
                            return fallbackResult;
                    }
                    catch (Exception ex)
                    {
                        // Any exception while parsing the inline pairs is logged and the method
                        // falls through to the dictionary result.
                        log.UnhandledException(ex, "GetLanguageString");
                    }
                }

            }
            return result;
        }

        /// <summary>
        /// Parses strings withouth :? or specific translation string.
        /// Requires | or § for distinguishing different language strings.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public string GetKeylessLanguageString(string value)
        {
            // Input is sections separated by '§', each "code|text", e.g.
            // "en-EN|Open§de-DE|Öffnen"; a string with neither separator is returned unchanged.
            if (!value.Contains('§') && !value.Contains('|'))
                return value;

            var splittedSections = value.Split('§');
            string found = null;

            // The match uses the environment's interface language code, not CurrentLanguage, and
            // is a prefix test on each section.
            var currentInterfaceLanguage = UI.Model.Environment.Current.LanguageCode;

            for (int i = 0; i < splittedSections.Length; i++)
            {
                if (splittedSections[i].StartsWith(currentInterfaceLanguage))
                {

                    var splitted = splittedSections[i].Split('|');

                    if (splitted.Length > 1 && !string.IsNullOrEmpty(splitted[1]))
                    {
                        // A current-language section with non-empty text ends the search; one with
                        // empty text is ignored and the search goes on.
                        found = splitted[1];
                        break;
                    }
                }
                else if (splittedSections[i].StartsWith("en-EN"))
                {
                    // An en-EN section overrides whatever an earlier untagged section set; a
                    // section without '|' gives "*".
                    var splitted = splittedSections[i].Split('|');
                    if (splitted.Length > 1)
                        found = splitted[1];
                    else
                        found = "*";
                }
                else if (found == null)
                {
                    // Find last key if there is no codes
                    var splitted = splittedSections[i].Split('|');
                    // Sections with any other code only count while nothing was found yet, so the
                    // first such section wins; e.g. "Hello|World" alone gives "World".
                    if (splitted.Length > 1)
                        found = splitted[1];
                    else
                        found = "*";
                }
            }

            if (found == null)
                return "";

            return found;

        }

        public string GetLocalPrefixStringAutoUpperCaseDontAddMissing(string prefix, string text)
        {
            // Return local string, auto uppercase with replacement of spaces to underscore.
            // Add prefix for grouping of lang-strings.

            if (prefix != null && text.Length > 0)
            {
                // Key is the upper-cased prefix, an underscore and the upper-cased text with
                // spaces turned into underscores; e.g. prefix "menu" and text "Open file" give
                // "MENU_OPEN_FILE".
                var fixed_str_id = prefix.ToUpper();
                fixed_str_id += "_" + text.ToUpper().Replace(' ', '_');
                fixed_str_id.Trim();

                // The text itself is passed as default, so a missing key returns the text rather
                // than the generated key.
                string value = GetLocalString(fixed_str_id, text, "", CurrentLanguage == null ? "en-EN" : CurrentLanguage.Code, false);
                if (!value.Equals(fixed_str_id))
                {
                    return value;
                }
                else
                {
                    return text;
                }
            }

            return text;
        }

        public bool TranslationExists(string key)
        {
            // Checks only the current language, without the fallback, and uses the key as given,
            // so the caller must pass the upper-case form stored in the table.
            return languageDictionary.ContainsKey(currentLanguage) && languageDictionary[currentLanguage].ContainsKey(key);
        }

        /// <summary>
        /// Get interface string based
        /// </summary>
        /// <param name="key">Identificator for text</param>
        /// <param name="value">If no text found then </param>
        /// <param name="desc"></param>
        /// <param name="code"></param>
        /// <param name="addIfNew"></param>
        /// <returns></returns>
        public string GetLocalString(string key, string value, string desc, string code, bool addIfNew)
        {
            // Lookup order: current language, then fallback language, then the given value if
            // non-empty, and finally the upper-cased key. E.g. key "save" missing everywhere with
            // value "" returns "SAVE".
            key = key.ToUpper();

            // Before Initialize has run, or while no language is selected, the given value is
            // returned as it stands, even if it is null or empty.
            if (languageDictionary == null)
                return value;

            if (currentLanguage == null)
                return value;

            if (languageDictionary.ContainsKey(currentLanguage) && languageDictionary[currentLanguage].ContainsKey(key))
                return languageDictionary[currentLanguage][key];

            if (languageDictionary.ContainsKey(fallbackLanguage) && languageDictionary[fallbackLanguage].ContainsKey(key))
                return languageDictionary[fallbackLanguage][key];

            if (!string.IsNullOrEmpty(value))
                return value;

            return key;


        }

        public void AddLocalString(string key, string code, string value, string description)
        {
        }

        public void SetLanguage(dynamic language)
        {
            if (language != null)
            {
                // The language is set first, so the culture is switched; Initialize then reloads
                // all tables and picks the fallback again.
                CurrentLanguage = language;
                this.Initialize();
            }
        }

        //Maintained for backwards compability
        public dynamic GetLanguageStringInstance(string key)
        {
            // Same order as GetLocalString but without defaults: a missing key gives null, which
            // GetFieldTranslation uses to mark untranslated fields.
            key = key.ToUpper();

            if (languageDictionary.ContainsKey(currentLanguage) && languageDictionary[currentLanguage].ContainsKey(key))
                return languageDictionary[currentLanguage][key];


            if (languageDictionary.ContainsKey(fallbackLanguage) && languageDictionary[fallbackLanguage].ContainsKey(key))
                return languageDictionary[fallbackLanguage][key];

            return null;
        }

    }
}
