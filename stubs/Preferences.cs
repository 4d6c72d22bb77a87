// Stand-in for the host application's preferences: typed preferences read from the default
// preference documents, the environment variable expander and the access policy for the folders
// the host writes to. Not the host itself; only what this library calls.
//
// Document form: <Preferences><Section Name="S"><Preference Key="K" Type="bool|int|string"
// DefaultValue="..."/></Section></Preferences>; a preference's full name is "S/K".
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Xml;
using Nokia.CareSuite.Framework.Service;

namespace Nokia.CareSuite.Framework.Preferences
{
    public abstract class Preference
    {
        protected Preference(string fullName)
        {
            this.FullName = fullName;
        }

        public string FullName { get; private set; }
    }

    /// <summary>
    /// Value starts at DefaultValue; setting it raises the manager's PreferenceChanged, as the
    /// host's settings do when a user changes a value.
    /// </summary>
    public sealed class Preference<T> : Preference
    {
        private readonly ApplicationPreferencesManager manager;
        private T value;

        internal Preference(string fullName, T defaultValue, ApplicationPreferencesManager manager)
            : base(fullName)
        {
            this.DefaultValue = defaultValue;
            this.value = defaultValue;
            this.manager = manager;
        }

        public T DefaultValue { get; private set; }

        public T Value
        {
            get
            {
                return this.value;
            }

            set
            {
                this.value = value;
                this.manager.OnPreferenceChanged(this);
            }
        }
    }

    public sealed class PreferenceChangedEventArgs : EventArgs
    {
        public PreferenceChangedEventArgs(Preference preference)
        {
            this.Preference = preference;
        }

        public Preference Preference { get; private set; }
    }

    public sealed class ApplicationPreferencesManager : ServiceBase
    {
        private readonly Dictionary<string, Preference> preferences = new Dictionary<string, Preference>();

        public ApplicationPreferencesManager(ReadOnlyCollection<XmlDocument> documents)
        {
            if (documents == null)
            {
                return;
            }

            foreach (XmlDocument document in documents)
            {
                foreach (XmlElement element in document.SelectNodes("/Preferences/Section/Preference"))
                {
                    string fullName = ((XmlElement)element.ParentNode).GetAttribute("Name") + "/" + element.GetAttribute("Key");
                    string defaultValue = element.GetAttribute("DefaultValue");
                    switch (element.GetAttribute("Type"))
                    {
                        case "bool":
                            this.preferences[fullName] = new Preference<bool>(fullName, bool.Parse(defaultValue), this);
                            break;
                        case "int":
                            this.preferences[fullName] = new Preference<int>(fullName, int.Parse(defaultValue, CultureInfo.InvariantCulture), this);
                            break;
                        default:
                            this.preferences[fullName] = new Preference<string>(fullName, defaultValue, this);
                            break;
                    }
                }
            }
        }

        public event EventHandler<PreferenceChangedEventArgs> PreferenceChanged;

        /// <summary>
        /// Gives null when no preference of that full name and type exists.
        /// </summary>
        public Preference<T> GetPreference<T>(string fullName)
        {
            Preference preference;
            this.preferences.TryGetValue(fullName, out preference);
            return preference as Preference<T>;
        }

        internal void OnPreferenceChanged(Preference preference)
        {
            EventHandler<PreferenceChangedEventArgs> handler = this.PreferenceChanged;
            if (handler != null)
            {
                handler(this, new PreferenceChangedEventArgs(preference));
            }
        }
    }

    public static class EnvironmentVariableExpander
    {
        /// <summary>
        /// Replaces each %NAME% with the value of that environment variable.
        /// </summary>
        public static string Expand(string value)
        {
            return Environment.ExpandEnvironmentVariables(value);
        }
    }

    /// <summary>
    /// Grants everyone full access to a folder or file the host writes to.
    /// </summary>
    public static class PreferencesLocationPolicy
    {
        private const uint FullAccessForEveryone = 511; // octal 777

        public static void SetFullControlForPreferencesDirectory(string path)
        {
            chmod(path.Replace('\\', '/'), FullAccessForEveryone);
        }

        public static void SetFullControlForPreferencesFile(string path)
        {
            chmod(path.Replace('\\', '/'), FullAccessForEveryone);
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int chmod(string path, uint mode);
    }
}
