/*
 * Checks how LocalizationService picks strings. It looks first in the current language, where a
 * model string overrides the Localization.zip archive, then in English, and finally returns the
 * key itself. It also handles inline and keyless code|text translations and field captions. The
 * data model joins Languages, which the banner tests reuse, with Fields, a Sensor entity type that
 * has a Temperature field. SetLanguage also sets the culture in DateTimeExtensions, which the last
 * test checks.
 */
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Framework.Services;
using ALNEVIO.RSProduction.Framework.UI.Model;
using ALNEVIO.RSProduction.Utils.Time;
using Library.Data;
using RSSystemManager;
using System;
using System.Collections.Generic;
using System.IO;
using Unity;
using Xunit;

namespace Backend.Tests
{
    public class LocalizationServiceTests
    {
        private static readonly Guid English = new Guid("77103a82-13ac-44b6-bdd7-3f2877d779a2");
        private static readonly Guid Swedish = new Guid("f0000000-0000-4000-8000-000000000002");

        /// <summary>
        /// The model key status_connection_ok answers STATUS_CONNECTION_OK in the tests, so key
        /// lookup ignores case.
        /// </summary>
        internal const string Languages = @"
            { ""ID"": ""77103a82-13ac-44b6-bdd7-3f2877d779a2"", ""EntityTypeID"": ""5e0b9d0a-7d32-4c5e-9a0e-3c1f4b6a2d11"", ""Code"": ""en-EN"",
              ""LanguageStrings"": [ { ""Key"": ""status_connection_ok"", ""Value"": ""Connected (model)"" }, { ""Key"": ""ONLY_EN"", ""Value"": ""English only"" },
                                     { ""Key"": ""FIELD_SENSOR_TEMPERATURE"", ""Value"": ""Temperature (°C)"" }, { ""Key"": ""BANNER_WELCOME"", ""Value"": ""Welcome"" } ] },
            { ""ID"": ""f0000000-0000-4000-8000-000000000002"", ""EntityTypeID"": ""5e0b9d0a-7d32-4c5e-9a0e-3c1f4b6a2d11"", ""Code"": ""sv-SE"",
              ""LanguageStrings"": [ { ""Key"": ""ONLY_SV"", ""Value"": ""Bara svenska"" } ] }";

        /// <summary>
        /// Starts with a comma because it is appended after Languages inside one JSON array.
        /// </summary>
        private const string Fields = @",
            { ""ID"": ""f0000000-0000-4000-8000-000000000010"", ""Caption"": ""Sensor"" },
            { ""ID"": ""f0000000-0000-4000-8000-000000000011"", ""Name"": ""Temperature"", ""EntityType"": { ""ID"": ""f0000000-0000-4000-8000-000000000010"" } }";

        /// <summary>
        /// A minimal IRSMetaField that lets a test hand GetFieldTranslation any id, reference id
        /// and caption.
        /// </summary>
        private class MetaField : IRSMetaField
        {
            public Guid ID { get; set; }
            public Guid ReferenceEndpointID { get; set; }
            public string Caption { get; set; }
        }

        private static (LocalizationService Service, IDataModel Model) Start(long installationId)
        {
            var system = Program.Start(TestHost.Installation(installationId, dataModel: "[" + Languages + Fields + "]"), installationId, new List<IComponent>());
            return ((LocalizationService)system.Container.Resolve<ILocalizationService>(), system.Container.Resolve<IEnvironment>().Model);
        }

        [Fact]
        public void Strings_come_from_the_current_language_then_the_fallback_then_the_key()
        {
            var (service, model) = Start(277001);
            service.SetLanguage(model.GetItem(Swedish));

            // This key is missing from the Swedish model strings, so the archive's Swedish text is
            // used ahead of the English model string.
            Assert.Equal("Ansluten till server", service.GetLanguageString("STATUS_CONNECTION_OK"));
            Assert.Equal("Bara svenska", service.GetLanguageString("only_sv"));
            Assert.Equal("English only", service.GetLanguageString("ONLY_EN"));
            Assert.Equal("NOWHERE", service.GetLanguageString("nowhere"));
            // For an unknown key, the text after the first colon is read as code|text pairs and
            // the current language's text is used. Later colons stay in the text.
            Assert.Equal("Hej: du", service.GetLanguageString("NOWHERE:en-EN|Hello|sv-SE|Hej: du"));
            // A known key wins over its inline texts.
            Assert.Equal("Bara svenska", service.GetLanguageString("ONLY_SV:sv-SE|Hej"));
            // Keyless strings separate their code|text pairs with § and have no key in front.
            Assert.Equal("Hej", service.GetKeylessLanguageString("en-EN|Hello§sv-SE|Hej"));

            service.SetLanguage(model.GetItem(English));
            Assert.Equal("Connected (model)", service.GetLanguageString("STATUS_CONNECTION_OK"));
            Assert.Equal("Loading remaining data...", service.GetLanguageString("STATUS_POST_INIT"));
            Assert.Equal("Hello", service.GetLanguageString("NOWHERE:de-DE|Hallo|en-EN|Hello"));
            Assert.Equal("Hello", service.GetKeylessLanguageString("de-DE|Hallo§en-EN|Hello"));
            Assert.Equal("plain", service.GetKeylessLanguageString("plain"));
            // Field f…011 is Temperature on entity type Sensor, which the assertion matches with
            // the model key FIELD_SENSOR_TEMPERATURE.
            Assert.Equal("Temperature (°C)", service.GetFieldTranslation(new MetaField { ID = new Guid("f0000000-0000-4000-8000-000000000011") }));
            // A field with no string falls back to its caption with a leading asterisk.
            Assert.Equal("*Unknown", service.GetFieldTranslation(new MetaField { ID = Guid.NewGuid(), ReferenceEndpointID = Guid.NewGuid(), Caption = "Unknown" }));
        }

        [Fact]
        public void Without_the_archive_the_model_strings_still_load()
        {
            var (_, model) = Start(277002);
            var archive = Path.Combine(AppContext.BaseDirectory, "Localization", "Localization.zip");
            // The archive is moved aside so that a fresh service starts without it. The finally
            // block moves it back for the other tests.
            File.Move(archive, archive + ".away");
            try
            {
                // The service is built directly rather than resolved, so Initialize runs after the
                // archive is gone.
                var service = new LocalizationService(model, new Log(), null);
                service.Initialize();
                service.SetLanguage(model.GetItem(English));
                Assert.Equal("English only", service.GetLanguageString("ONLY_EN"));
                // Keys found only in the archive now fall back to the key itself.
                Assert.Equal("STATUS_POST_INIT", service.GetLanguageString("STATUS_POST_INIT"));
            }
            finally
            {
                File.Move(archive + ".away", archive);
            }
        }

        [Fact]
        public void Language_change_sets_the_culture_and_a_bad_code_keeps_it()
        {
            var (service, model) = Start(277003);
            service.SetLanguage(model.GetItem(Swedish));
            Assert.Equal("sv-SE", DateTimeExtensions.Culture.Name);

            var bad = model.CreateNew(RSEntityTypes.RSLanguage);
            bad.Code = "not a culture!";
            bad.LanguageStrings = new List<object>();
            // A code that is no culture still becomes CurrentLanguage, but the culture stays as it
            // was.
            service.SetLanguage(bad);
            Assert.Equal("sv-SE", DateTimeExtensions.Culture.Name);
            Assert.Equal("not a culture!", service.CurrentLanguage.Code);

            service.SetLanguage(model.GetItem(English));
            // The code en-EN yields the culture named en.
            Assert.Equal("en", DateTimeExtensions.Culture.Name);
        }
    }
}
