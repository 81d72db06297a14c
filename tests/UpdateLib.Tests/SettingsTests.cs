/*
 * Exercises three library pieces through small subclasses that expose their protected hooks: a
 * settings provider that keeps settings in a file the subclass names, a converter that carries an
 * older user.config over, and a publisher that fires events by type. The settings test goes
 * through ApplicationSettingsBase, which creates the provider itself from the SettingsProvider
 * attribute. The settings file therefore reaches the provider through a static field, and that
 * field must be set before any settings object is built.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Xml;
using Torlalor.UpdateManager;
using Torlalor.UpdateManager.Utilities;
using Xunit;

namespace UpdateLib.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// A caller's settings provider: it names itself and the settings file.
        /// </summary>
        private sealed class FileSettingsProvider : CommonSettingsProvider
        {
            /// <summary>
            /// Static because ApplicationSettingsBase builds its own provider instance and the test
            /// cannot hand it a path; every instance, including the one created directly in the
            /// test, reads this value.
            /// </summary>
            public static string File;

            public override void Initialize(string name, NameValueCollection config)
            {
                // A caller may pass null, as the test below does; the fixed fallback still gives
                // the provider a name.
                base.Initialize(name ?? "FileSettingsProvider", config);
            }

            public override string GetSettingsFilename()
            {
                return File;
            }
        }

        /// <summary>
        /// A caller's settings, kept by the provider above.
        /// </summary>
        [SettingsProvider(typeof(FileSettingsProvider))]
        private sealed class CheckSettings : ApplicationSettingsBase
        {
            /// <summary>
            /// This default is used only when the file lacks the Source element; the test's file
            /// supplies "CD" instead.
            /// </summary>
            [UserScopedSetting, DefaultSettingValue("Internet")]
            public string Source
            {
                get { return (string)this["Source"]; }
                set { this["Source"] = value; }
            }

            /// <summary>
            /// The test's file has no Interval element, so reading it must yield this default,
            /// converted to int 60.
            /// </summary>
            [UserScopedSetting, DefaultSettingValue("60")]
            public int Interval
            {
                get { return (int)this["Interval"]; }
                set { this["Interval"] = value; }
            }
        }

        [Fact]
        public void CommonSettingsProvider_SavesAndReadsBackSettings_DefaultsForMissingOnes()
        {
            FileSettingsProvider.File = Path.Combine(TestFiles.NewFolder(), "settings.config");
            // The file holds only Source, so the first settings object mixes a stored value with a
            // default.
            File.WriteAllText(FileSettingsProvider.File, "<configuration><Source>CD</Source></configuration>");

            var settings = new CheckSettings();
            Assert.Equal("CD", settings.Source);
            Assert.Equal(60, settings.Interval);
            settings.Interval = 15;
            settings.Save();

            // A fresh instance loads from the file again, so reading back 15 shows that Save wrote
            // it. The XML check that follows expects the setting as an element of that name
            // directly under configuration.
            var reloaded = new CheckSettings();
            Assert.Equal(15, reloaded.Interval);
            Assert.Equal("CD", reloaded.Source);
            Assert.Equal("15", new XmlDocument { InnerXml = File.ReadAllText(FileSettingsProvider.File) }.SelectSingleNode("//configuration/Interval").InnerText);

            // The test calls the provider directly. A Source value with a null serialized form
            // must not stop Interval from being written as "30".
            var provider = new FileSettingsProvider();
            provider.Initialize(null, null);
            var values = new SettingsPropertyValueCollection();
            values.Add(new SettingsPropertyValue(new SettingsProperty("Source")) { SerializedValue = null });
            values.Add(new SettingsPropertyValue(new SettingsProperty("Interval")) { SerializedValue = "30" });
            provider.SetPropertyValues(new SettingsContext(), values);
            Assert.Equal("30", new XmlDocument { InnerXml = File.ReadAllText(FileSettingsProvider.File) }.SelectSingleNode("//configuration/Interval").InnerText);
        }

        /// <summary>
        /// Records each converted setting's text and whether a save happened, instead of applying
        /// them, so the test can inspect the result.
        /// </summary>
        private sealed class Converter : CommonSettingsConverter
        {
            public string Folder;
            public readonly Dictionary<string, string> Values = new Dictionary<string, string>();
            public bool Saved;

            protected override string GetUserConfigFolder()
            {
                return Folder;
            }

            protected override void SetSettingValue(string name, XmlNode valueNode)
            {
                Values[name] = valueNode.InnerText;
            }

            protected override void SaveSettings()
            {
                Saved = true;
            }
        }

        [Fact]
        public void ConvertSettings_CarriesTheNewestVersion1UserConfigOver()
        {
            var converter = new Converter { Folder = TestFiles.NewFolder() };
            foreach (string version in new[] { "0.9.0.0", "1.2.0.0", "2.0.0.0" })
            {
                // The path is joined with '\' as the converter joins it; CopyToUrlPath puts a copy
                // where a reader that treats the path as a URL opens it.
                string userConfig = Path.Combine(converter.Folder, version) + @"\user.config";
                Directory.CreateDirectory(Path.Combine(converter.Folder, version));
                File.WriteAllText(userConfig, "<configuration><userSettings><Settings><setting name=\"Source\"><value>" + version + "</value></setting>" +
                    "<setting name=\"Proxy\"><value>none</value></setting></Settings></userSettings></configuration>");
                TestFiles.CopyToUrlPath(userConfig);
            }

            converter.ConvertSettings();

            Assert.Equal("1.2.0.0", converter.Values["Source"]);
            Assert.Equal("none", converter.Values["Proxy"]);
            Assert.True(converter.Saved);
        }

        private enum CheckEvents
        {
            Started,
            Finished
        }

        /// <summary>
        /// Wraps the protected subscribe, unsubscribe and fire methods so the test can call them.
        /// </summary>
        private sealed class CheckEventPublisher : EventPublisher<CheckEvents>
        {
            public void Subscribe(CheckEvents type, EventHandler handler) => AddEventSubscriber(type, handler);

            public void Unsubscribe(CheckEvents type, EventHandler handler) => RemoveEventSubscriber(type, handler);

            public void Fire(CheckEvents type, EventArgs e) => FireEvent(type, e);
        }

        [Fact]
        public void EventPublisher_FiresToTheSubscribersOfTheEvent()
        {
            var publisher = new CheckEventPublisher();
            var received = new List<string>();
            // Records whether the sender passed to the handler is the publisher itself.
            EventHandler first = (sender, e) => received.Add("first " + (sender == publisher));
            EventHandler second = (sender, e) => received.Add("second");
            publisher.Subscribe(CheckEvents.Started, first);
            publisher.Subscribe(CheckEvents.Started, second);
            publisher.Subscribe(CheckEvents.Finished, second);

            // Trace: the first Started fire gives "first True" and "second". After first is
            // removed, the second fire gives only "second". Finished is never fired, so second's
            // subscription to it adds nothing, for three entries in all.
            publisher.Fire(CheckEvents.Started, EventArgs.Empty);
            publisher.Unsubscribe(CheckEvents.Started, first);
            publisher.Fire(CheckEvents.Started, EventArgs.Empty);

            Assert.Equal(new[] { "first True", "second", "second" }, received);
            // Null handlers and null event arguments are each rejected with ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => publisher.Subscribe(CheckEvents.Started, null));
            Assert.Throws<ArgumentNullException>(() => publisher.Unsubscribe(CheckEvents.Started, null));
            Assert.Throws<ArgumentNullException>(() => publisher.Fire(CheckEvents.Started, null));
        }
    }
}
