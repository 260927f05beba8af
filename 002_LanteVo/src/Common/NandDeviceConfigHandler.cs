/*
 * Maps a custom application-configuration section describing NAND devices onto typed properties.
 * The section holds a name, one required default device and a keyed collection of devices. The
 * configuration system builds each device through CreateNewElement and files it under its "key"
 * attribute via GetElementKey. Callers then read devices by key, list the keys or test for one,
 * and every accessor wraps any failure in JigCustomException.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace LanteVo.Common
{
    public class NandDeviceConfigHandler : ConfigurationSection
    {
        /// <summary>
        /// Required key attribute; a section without it is rejected when the configuration is read.
        /// </summary>
        [ConfigurationProperty("name", IsKey = true, IsRequired = true)]
        public string Name
        {
            get
            {
                try
                {
                    return (string)this["name"];
                }
                catch (Exception ex) { throw new JigCustomException(ex); }
            }
        }

        [ConfigurationProperty("defaultNand", IsRequired = true)]
        public NandDeviceConfigItem DefaultNand
        {
            get
            {
                try
                {
                    return (NandDeviceConfigItem)this["defaultNand"];
                }
                catch (Exception ex) { throw new JigCustomException(ex); }
            }
        }

        /// <summary>
        /// As the default collection, device elements can appear directly inside the section
        /// element.
        /// </summary>
        [ConfigurationProperty("nandDevices", IsDefaultCollection = true)]
        public NandDeviceConfigItemCollection Nands
        {
            get
            {
                try
                {
                    return (NandDeviceConfigItemCollection)this["nandDevices"];
                }
                catch (Exception ex) { throw new JigCustomException(ex); }
            }
        }
    }

    /// <summary>
    /// One device entry; all five attributes are required, so an element missing any of them fails
    /// when the configuration is read.
    /// </summary>
    public class NandDeviceConfigItem : ConfigurationElement
    {
        /// <summary>
        /// The attribute is named "key" but exposed as DeviceName, and it is also the element's key
        /// in the collection.
        /// </summary>
        [ConfigurationProperty("key", IsKey = true, IsRequired = true)]
        public string DeviceName
        {
            get
            {
                try
                {
                    return (string)this["key"];
                }
                catch (Exception ex) { throw new JigCustomException(ex); }
            }
        }

        [ConfigurationProperty("id", IsRequired = true)]
        public string Id
        {
            get
            {
                try
                {
                    return (string)this["id"];
                }
                catch (Exception ex) { throw new JigCustomException(ex); }
            }
        }

        [ConfigurationProperty("firmName", IsRequired = true)]
        public string FirmName
        {
            get
            {
                try
                {
                    return (string)this["firmName"];
                }
                catch (Exception ex) { throw new JigCustomException(ex); }
            }
        }

        [ConfigurationProperty("firmNameForLinuxDiag", IsRequired = true)]
        public string FirmNameForLinuxDiag
        {
            get
            {
                try
                {
                    return (string)this["firmNameForLinuxDiag"];
                }
                catch (Exception ex) { throw new JigCustomException(ex); }
            }
        }

        [ConfigurationProperty("fileNameEmcNvs", IsRequired = true)]
        public string FileNameEmcNvs
        {
            get
            {
                try
                {
                    return (string)this["fileNameEmcNvs"];
                }
                catch (Exception ex) { throw new JigCustomException(ex); }
            }
        }

        public string ToStringJson()
        {
            try
            {
                // Values are written as a JSON array in this fixed order, e.g.
                // ["dev","1","fw","fwL","nvs"], so readers must rely on position, not names.
                var info = new List<object> { this.DeviceName, this.Id, this.FirmName, this.FirmNameForLinuxDiag, this.FileNameEmcNvs };
                return JsonConvert.SerializeObject(info);
            }
            catch (Exception ex) { throw new JigCustomException(ex); }
        }
    }

    public class NandDeviceConfigItemCollection : ConfigurationElementCollection
    {
        public string[] AllKeys
        {
            get
            {
                try
                {
                    // Keys in collection order, converted to strings.
                    return base.BaseGetAllKeys().Select(o => o.ToString()).ToArray();
                }
                catch (Exception ex) { throw new JigCustomException(ex); }
            }
        }

        /// <summary>
        /// Hides the base indexer so lookups by name return the typed element; an unknown key
        /// yields null from BaseGet rather than an exception.
        /// </summary>
        public new NandDeviceConfigItem this[string key]
        {
            get
            {
                try
                {
                    return (NandDeviceConfigItem)base.BaseGet(key);
                }
                catch (Exception ex) { throw new JigCustomException(ex); }
            }
        }

        public bool ContainsKey(string key)
        {
            try
            {
                // Compares keys with string equality, so the match is case-sensitive.
                return this.BaseGetAllKeys().Contains(key);
            }
            catch (Exception ex) { throw new JigCustomException(ex); }
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new NandDeviceConfigItem();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            try
            {
                // An element of another type makes the as-cast yield null, and the resulting
                // exception is wrapped.
                return (element as NandDeviceConfigItem).DeviceName;
            }
            catch (Exception ex) { throw new JigCustomException(ex); }
        }
    }
}
