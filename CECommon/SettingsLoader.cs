/*
 * LoadString finds the element and handles its absence. Each typed loader trims that text, parses
 * it, and passes text it cannot parse to Invalid.
 */
using System;
using System.Globalization;
using System.Xml;

namespace CECommon
{
    /// <summary>
    /// Reads the values written by the settings' SaveToXml methods: each value is the inner text of a
    /// child element of <c>xn</c>. A missing or unreadable value gives the type's default when
    /// <c>optional</c> is true and throws otherwise.
    /// </summary>
    public static class SettingsLoader
    {
        public static string LoadString(XmlNode xn, string name, bool optional)
        {
            // A null node counts as a missing element, so an optional read from it returns "".
            XmlElement element = xn?[name];
            if (element == null)
            {
                if (!optional)
                {
                    throw new XmlException("Setting '" + name + "' is missing" + (xn == null ? "." : " in '" + xn.Name + "'."));
                }
                // An empty string rather than null means the typed loaders can call Trim safely;
                // "" then fails to parse and gives the default.
                return "";
            }
            return element.InnerText;
        }

        public static int LoadInteger(XmlNode xn, string name, bool optional)
        {
            string text = LoadString(xn, name, optional);
            // Invariant culture with surrounding spaces trimmed: " 42 " gives 42, while "4,2"
            // fails and goes to Invalid.
            if (int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
            {
                return value;
            }
            return Invalid<int>(name, text, optional);
        }

        public static Guid LoadGuid(XmlNode xn, string name, bool optional)
        {
            string text = LoadString(xn, name, optional);
            if (Guid.TryParse(text.Trim(), out Guid value))
            {
                return value;
            }
            return Invalid<Guid>(name, text, optional);
        }

        public static bool LoadBoolean(XmlNode xn, string name, bool optional)
        {
            string text = LoadString(xn, name, optional);
            if (bool.TryParse(text.Trim(), out bool value))
            {
                return value;
            }
            return Invalid<bool>(name, text, optional);
        }

        private static T Invalid<T>(string name, string text, bool optional)
        {
            if (optional)
            {
                return default(T);
            }
            // A required value that is present but unreadable throws FormatException with the raw
            // text, whereas a missing one has already thrown XmlException in LoadString. For
            // example, LoadBoolean on "yes" throws when required and returns false when optional.
            throw new FormatException("Setting '" + name + "' has the invalid value '" + text + "'.");
        }
    }
}
