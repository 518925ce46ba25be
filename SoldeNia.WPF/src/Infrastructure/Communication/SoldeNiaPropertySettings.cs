/*
 * Reads and writes an object's Savable-marked properties as strings in an ISettingsService. The
 * static LoadSettings finds them by reflection, sorts them by the attribute's Order, builds each
 * key as prefix + SaveAsName or property name + suffix, converts the stored string with a
 * TypeConverter and assigns it, through a dispatcher if given. An instance binds one object and
 * service: SaveSettings appends ID to the SaveAsName or property name and its LoadSettings reads it
 * back so.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Controls;
using SoldeNia.WPF.Shared.Dispatch;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    public class SoldeNiaPropertySettings
    {
        private readonly ISettingsService settings;
        private readonly object saveableClass;

        /// <summary>
        /// Null unless an id constructor ran; a null ID adds nothing to saved keys.
        /// </summary>
        public string ID { get; set; }

        public SoldeNiaPropertySettings(int id, object saveableClass, ISettingsService settings)
            : this(id.ToString(), saveableClass, settings) { }

        public SoldeNiaPropertySettings(string id, object saveableClass, ISettingsService settings)
            : this(saveableClass, settings)
        {
            ID = id.ToString();
        }

        public SoldeNiaPropertySettings(object saveableClass, ISettingsService settings)
        {
            this.saveableClass = saveableClass;
            this.settings = settings;
        }

        /// <summary>
        /// Loads the settings from the settings service and applies them to the properties of the specified object.
        /// </summary>
        /// <remarks>This method retrieves settings from the provided settings service and matches them with
        /// the  properties of the specified object that are decorated with the <see cref="Savable"/>.  It
        /// then sets the corresponding values based on the retrieved settings.</remarks>
        /// <param name="obj">The object whose properties will be updated with settings. Cannot be <see langword="null"/>.</param>
        /// <param name="settings">The settings service used to retrieve the settings. If <see langword="null"/>, the method returns without
        /// making changes.</param>
        /// <param name="dispatcher">An optional dispatcher used for thread-safe property updates.</param>
        /// <param name="prefix">An optional prefix added to setting names.</param>
        /// <param name="suffix">An optional suffix added to setting names.</param>
        public static void LoadSettings(object obj, ISettingsService settings, IDispatcher dispatcher = null, string prefix = "", string suffix = "")
        {
            if (settings == null) return;

            // The filter compares the exact attribute type, so an attribute deriving from Savable
            // does not mark a property here.
            var propsQuery = obj.GetType()
                                .GetProperties()
                                .Select(p => new
                                {
                                    p,
                                    attributes = p.GetCustomAttributes()
                                })
                                .Where(a => a.attributes.Any(b => b.GetType() == typeof(Savable)))
                                .Select(a => a.p);

            if (!propsQuery.Any()) return;

            // Lower Order values are assigned first; OrderBy is stable, so ties keep the order
            // GetProperties returned.
            var props = propsQuery.OrderBy(p => p.GetCustomAttributes(true)
                                                 .OfType<Savable>()
                                                 .First()
                                                 .Order);

            foreach (var property in props)
            {
                var propAttribute = property.GetCustomAttribute<Savable>();

                if (propAttribute == null) continue;

                var name = !string.IsNullOrEmpty(propAttribute.SaveAsName)
                    ? propAttribute.SaveAsName
                    : property.Name;

                // Example: prefix "3", property Speed with no SaveAsName and an empty suffix give
                // the key "3Speed".
                var fullName = prefix + name + suffix;

                if (settings.TryLoad(fullName, out string savedValue))
                {
                    try
                    {
                        // CastingType, when set, replaces the property type as the conversion
                        // target; a string the converter cannot read throws, is caught below and
                        // leaves the property unchanged.
                        var type = propAttribute.CastingType ?? property.PropertyType;
                        TypeConverter typeConverter = TypeDescriptor.GetConverter(type);
                        var value = typeConverter.ConvertFrom(savedValue);

                        // A null conversion result is never assigned, so the property keeps its
                        // value.
                        if (value != null)
                        {
                            if (dispatcher != null)
                            {
                                // The setter runs on the dispatcher's thread, as UI-bound objects
                                // need when this is called from LoadSettingsAsync.
                                dispatcher.Invoke(() => property.SetValue(obj, value));
                            }
                            else
                            {
                                property.SetValue(obj, value);
                            }
                        }
                    }
                    catch { } // The setting was unable to be cast/converted to the desired value
                }
            }
        }

        /// <summary>
        /// Runs the same load on a thread-pool thread.
        /// </summary>
        public static async Task LoadSettingsAsync(object obj, ISettingsService settings, IDispatcher dispatcher = null, string prefix = "", string suffix = "") =>
            await Task.Run(() => LoadSettings(obj, settings, dispatcher, prefix, suffix));

        public void LoadSettings()
        {
            // No dispatcher is passed, so setters run on the calling thread.
            // ID is a suffix, as SaveSettings writes it.
            LoadSettings(saveableClass, settings, null, string.Empty, ID);
        }

        public void SaveSettings()
        {
            // This lookup also accepts attributes derived from Savable; keys use SaveAsName when it
            // is set, as LoadSettings reads them.
            foreach (var prop in saveableClass.GetType().GetProperties().Where(p => p.GetCustomAttributes(true).OfType<Savable>().Any()))
            {
                var value = prop.GetValue(saveableClass);

                // Null values are skipped; otherwise ToString text is stored under name plus ID
                // (Speed with ID "3" gives "Speed3"), with the runtime type name as "type"
                // metadata.
                var saveAsName = prop.GetCustomAttributes(true).OfType<Savable>().First().SaveAsName;
                if (value != null)
                    settings.Update((string.IsNullOrEmpty(saveAsName) ? prop.Name : saveAsName) + (ID ?? string.Empty), value.ToString(), new Dictionary<string, string> { { "type", value.GetType().ToString() } }, true);
            }
        }
    }
}
