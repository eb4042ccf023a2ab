using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using CECommon.Helpers;
using CECommon.Settings;
using CECommon.Structures;

namespace CECommon
{
    /// <summary>
    /// Writes and reads objects as XML files with <see cref="XmlSerializer"/>. Settings profiles hold
    /// profiles of other types (StoredProfiles, typed as the abstract SettingsProfile) and datasets
    /// whose concrete classes live in other assemblies, so every loaded subclass of SettingsProfile and
    /// BaseDataset is handed to the serializer as an extra type (written as xsi:type).
    /// </summary>
    public static class ObjectXmlSerializer
    {
        private static readonly Dictionary<string, XmlSerializer> serializers = new Dictionary<string, XmlSerializer>();
        private static readonly object serializersLock = new object();

        public static void SerializeObjectToFile<T>(T obj, string fileName)
        {
            XmlSerializer serializer = GetSerializer(typeof(T));
            var writerSettings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
            using (var stream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None))
            using (XmlWriter writer = XmlWriter.Create(stream, writerSettings))
            {
                serializer.Serialize(writer, obj);
            }
        }

        public static T DeSerializeObjectFromFile<T>(string fileName)
        {
            XmlSerializer serializer = GetSerializer(typeof(T));
            using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return (T)serializer.Deserialize(stream);
            }
        }

        private static XmlSerializer GetSerializer(Type rootType)
        {
            List<Type> extraTypes = TypeHelper.FindDerivedTypes(typeof(SettingsProfile))
                .Concat(TypeHelper.FindDerivedTypes(typeof(BaseDataset)))
                .Where(t => t != rootType)
                .ToList();
            string key = rootType.AssemblyQualifiedName + "|" + string.Join(";", extraTypes.Select(t => t.AssemblyQualifiedName));

            lock (serializersLock)
            {
                if (!serializers.TryGetValue(key, out XmlSerializer serializer))
                {
                    serializer = CreateSerializer(rootType, extraTypes);
                    serializers[key] = serializer;
                }
                return serializer;
            }
        }

        private static XmlSerializer CreateSerializer(Type rootType, List<Type> extraTypes)
        {
            try
            {
                return new XmlSerializer(rootType, extraTypes.ToArray());
            }
            catch (InvalidOperationException)
            {
                // A loaded subclass that XmlSerializer cannot handle on its own is left out; the
                // others still round-trip.
                return new XmlSerializer(rootType, extraTypes.Where(IsSerializable).ToArray());
            }
        }

        private static bool IsSerializable(Type type)
        {
            try
            {
                new XmlSerializer(type);
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
    }
}
