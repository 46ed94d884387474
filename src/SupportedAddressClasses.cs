using System;
using System.Collections.Generic;
using System.Reflection;
using HwMgr.Addresses;

namespace HwMgr
{
    /// <summary>
    /// Maps an XmlType tag and an optional device tag to a concrete IAddress type found by
    /// reflection.
    /// </summary>
    public class SupportedAddressClasses
    {
        private Dictionary<AddressKey, Type> m_AddressClasses;

        /// <summary>
        /// A null or empty DeviceType acts as a wildcard on either side of a comparison. Null and
        /// empty XmlTag count as the same tag.
        /// </summary>
        private class AddressKey
        {
            public AddressKey(string xmlTag, string devType)
            {
                this.XmlTag = xmlTag;
                this.DeviceType = devType;
            }

            public string XmlTag { get; set; }
            public string DeviceType { get; set; }

            public override bool Equals(Object obj)
            {
              // If parameter is null return false.
              if (obj is AddressKey)
              {
                  AddressKey o = obj as AddressKey;

                  // An empty tag equals only another empty tag, whatever the device types are.
                  if (String.IsNullOrEmpty(this.XmlTag) || String.IsNullOrEmpty(o.XmlTag))
                  {
                      if (String.IsNullOrEmpty(this.XmlTag) && String.IsNullOrEmpty(o.XmlTag))
                      {
                          return true;
                      }
                      else
                      {
                          return false;
                      }
                  }

                  if (this.XmlTag.Equals(o.XmlTag))
                  {
                      // A missing device type matches any device type for the same tag.
                      if (String.IsNullOrEmpty(this.DeviceType) || String.IsNullOrEmpty(o.DeviceType))
                      {
                          return true;
                      }
                      else if (this.DeviceType.Equals(o.DeviceType))
                      {
                          return true;
                      }
                  }
                  return false;
              }

              return false;
            }

            /// <summary>
            /// The hash ignores DeviceType so that keys made equal by the wildcard share a bucket.
            /// Adding DeviceType here would break wildcard lookups.
            /// </summary>
            public override int GetHashCode()
            {
                if (this.XmlTag != null)
                {
                    return this.XmlTag.GetHashCode();
                }
                return -1;
            }
        }

        /// <summary>
        /// This constructor makes use of Reflection to break open the HardwareManagerApi and search for various Address types.
        /// Available Addresses are defined inside the Addresses namespace and the names are used to create the dictionary key
        /// </summary>
        /// <param name="errorList">Errors encountered while attempting to load address types from the HardwareManagerApi will
        /// be added to the list provided</param>
        public SupportedAddressClasses(List<string> errorList)
        {
            m_AddressClasses = new Dictionary<AddressKey, Type>();

            Type[] availTypes = null;

            try
            {
                /* Attempt to load all of the types defined in the HardwareManagerApi */
                availTypes = Assembly.GetAssembly(typeof(IAddress)).GetTypes();
            }
            catch (ReflectionTypeLoadException exc)
            {
                // If any type fails to load, GetTypes throws and availTypes stays null. Only the
                // loader messages are recorded and nothing is registered.
                foreach (Exception e in exc.LoaderExceptions)
                {
                    errorList.Add(e.Message);
                }
            }

            if (null == availTypes)
            {
                return;
            }

            /* If a type was found to implement the IAddress interface, that type is registered with a key to be used at a later time
             * to map a string "rc4_Addr" in the config xml file to a typename (i.e. Rc4Addr, BidirectMsgAddr)
             */
            foreach (Type type in availTypes)
            {
                if (!type.IsAbstract
                    && !type.IsInterface
                    && typeof(IAddress).IsAssignableFrom(type))
                {
                    // Inherited attributes count, so a subclass registers under its base class's
                    // tags unless it declares its own.
                    XmlTypeAttribute[] tmpTagAttrs = (XmlTypeAttribute[])type.GetCustomAttributes(typeof(XmlTypeAttribute), true);
                    DeviceType[] tmpDevAttrs = (DeviceType[])type.GetCustomAttributes(typeof(DeviceType), true);

                    foreach (XmlTypeAttribute xmlAttr in tmpTagAttrs)               
                    {
                        string tmpDevTag = null;
                        // Only the first DeviceType attribute is used. A type without one
                        // registers with a null device type, which matches every device type on
                        // lookup.
                        if (tmpDevAttrs.Length > 0)
                        {
                            tmpDevTag = tmpDevAttrs[0].DeviceTag;
                        }
                        // Because of the wildcard, a type without a device tag collides with any
                        // other type that has the same XmlTag. The first type registered wins, and
                        // the later one is reported in errorList.
                        if (m_AddressClasses.ContainsKey(new AddressKey(xmlAttr.XmlTag, tmpDevTag)))
                        {
                            errorList.Add(String.Format("Error duplicate definition for address type {0}, {1}", xmlAttr.XmlTag, tmpDevTag ?? ""));
                        }
                        else
                        {
                            m_AddressClasses.Add(new AddressKey(xmlAttr.XmlTag, tmpDevTag), type);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This function handles the translation from a config file value for a Address type to the class that should be
        /// implementing the IAddress type to encapsulate that type of IObus.
        /// </summary>
        /// <param name="className">A value that was defined in the Addresses namespace for the appropriate Address type</param>
        /// <param name="devType">A value that was defined in the Addresses namespace for the appropriate Device type</param>
        /// <returns>A Concrete type (HwMgr.Addresses.Rc4Addr, HwMgr.Addresses.BidirectMessageAddress, ext) implementing IAddress</returns>
        public Type GetAddressClass(string className, string devType)
        {
            // A null or empty devType matches whichever registered entry has that tag. Returns
            // null when no entry matches.
            if (m_AddressClasses.ContainsKey(new AddressKey(className,devType)))
            {
                return m_AddressClasses[new AddressKey(className,devType)];
            }
            return null;
        }
    }
}
