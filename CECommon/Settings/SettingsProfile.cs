using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using CECommon.Interfaces;

namespace CECommon.Settings
{
    /// <summary>
    /// Base of every settings profile. A profile is identified by <see cref="Id"/>; the built-in default
    /// profile (<see cref="IsDefault"/>) stands for "not configured". <see cref="StoredProfiles"/> holds
    /// copies of the referenced profiles (for copy/paste and for the recognition child process).
    /// </summary>
    [Serializable]
    public abstract class SettingsProfile : ISettingsObject, IItemsCopyPaste, IGuidIdentified
    {
        protected SettingsProfile()
        {
            Id = Guid.NewGuid();
            Name = "";
            StoredProfiles = new List<SettingsProfile>();
        }

        public Guid Id { get; set; }

        public string Name { get; set; }

        public bool IsDefault { get; set; }

        public List<SettingsProfile> StoredProfiles { get; set; }

        /// <summary>Writes the profile to an element named by the profile's full type name.</summary>
        public abstract XmlElement SaveToXml(XmlDocument xml);

        /// <summary>Reads the profile from the element <see cref="SaveToXml"/> wrote.</summary>
        public abstract ISettingsObject LoadFromXml(XmlNode xn, bool optional);

        public virtual List<ValidateResult> Validate()
        {
            return new List<ValidateResult>();
        }

        /// <summary>Appends the common fields (Id, Name, IsDefault) to <paramref name="el"/> and returns it.</summary>
        protected XmlElement SaveBaseToXml(XmlDocument xml, XmlElement el)
        {
            XmlElement xnId = xml.CreateElement("Id");
            xnId.InnerText = Id.ToString();
            el.AppendChild(xnId);
            XmlElement xnName = xml.CreateElement("Name");
            xnName.InnerText = Name ?? "";
            el.AppendChild(xnName);
            XmlElement xnIsDefault = xml.CreateElement("IsDefault");
            xnIsDefault.InnerText = IsDefault.ToString();
            el.AppendChild(xnIsDefault);
            return el;
        }

        /// <summary>Reads the common fields written by <see cref="SaveBaseToXml"/>; missing ones keep their value.</summary>
        protected void LoadBaseToXml(XmlNode xn)
        {
            if (xn["Id"] != null)
            {
                Guid id = SettingsLoader.LoadGuid(xn, "Id", true);
                if (id != Guid.Empty)
                {
                    Id = id;
                }
            }
            if (xn["Name"] != null)
            {
                Name = SettingsLoader.LoadString(xn, "Name", true);
            }
            if (xn["IsDefault"] != null)
            {
                IsDefault = SettingsLoader.LoadBoolean(xn, "IsDefault", true);
            }
        }

        /// <summary>Takes over <paramref name="storedProfiles"/> as the stored profiles; subclasses then point their ids at them.</summary>
        public virtual void LinkStoredProfiles(List<SettingsProfile> storedProfiles)
        {
            StoredProfiles = storedProfiles == null ? new List<SettingsProfile>() : new List<SettingsProfile>(storedProfiles);
        }

        /// <summary>Collects the referenced items; the subclasses add their referenced profiles to <see cref="StoredProfiles"/>.</summary>
        public virtual void StoreItems()
        {
        }

        /// <summary>Releases the stored profiles (and what they stored).</summary>
        public virtual void UnStoreItems()
        {
            List<SettingsProfile> stored = StoredProfiles.ToList();
            StoredProfiles.Clear();
            foreach (SettingsProfile profile in stored)
            {
                profile.UnStoreItems();
            }
        }

        /// <summary>
        /// After a paste, lets every stored profile register the items it stored (locators, dictionaries).
        /// The stored profiles themselves are registered by the host, which then calls <see cref="LinkStoredProfiles"/>.
        /// </summary>
        public virtual void UpdateFromStored(RulePasteLogic logic)
        {
            foreach (SettingsProfile profile in StoredProfiles.ToList())
            {
                profile.UpdateFromStored(logic);
            }
        }

        /// <summary>Whether this profile references the profile <paramref name="id"/>.</summary>
        public virtual bool HasProfileId(Guid id)
        {
            return false;
        }

        public virtual void ReplaceProfileId(Guid oldId, Guid newId)
        {
        }

        /// <summary>Whether this profile references the locator <paramref name="id"/>.</summary>
        public virtual bool HasLocatorId(Guid id)
        {
            return false;
        }

        public virtual void ReplaceLocatorId(Guid oldId, Guid newId)
        {
        }

        /// <summary>Whether this profile references the dataset (dictionary) <paramref name="id"/>.</summary>
        public virtual bool HasDatabaseId(Guid id)
        {
            return false;
        }

        public virtual void ReplaceDatabaseId(Guid oldId, Guid newId)
        {
        }
    }
}
