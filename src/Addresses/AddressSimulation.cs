using System;
using System.Linq;
using HwMgr.Devices;
using HwMgr.Addresses.Pci;
using HwMgr.Addresses;

namespace HwMgr.Addresses
{
    /// <summary>
    /// This attribute is used to specify that a specified address should be simulated using another address type
    /// </summary>
    /// <remarks>
    /// This attribute must be applied to a class that is derived from Address.  Interaction with the class will now result in
    /// interaction with an addres of the simType AddressType shadow address.  This class makes no requirements about use of functions, addressing, etc
    /// for a simulated address.  The user should refer to documentation on specifc classes when implementing shadow addresses.
    /// </remarks>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    class SimulationType : Attribute
    {
        /// <summary>
        /// The address type that stands in for the marked class when the hardware is simulated.
        /// </summary>
        private Type m_SimulationType;
        public SimulationType(Type simTypeIn)
        {
            this.m_SimulationType = simTypeIn;
        }
        /// <summary>
        /// Can name the marked class itself, as PciSwapEndianAddress does.
        /// </summary>
        public Type SimType
        {
            get { return this.m_SimulationType; }
        }
    }

    /// <summary>
    /// This attribute is used to tell the Hardware Manager to set a default address value when it creates a shadow address
    /// </summary>
    /// <remarks>
    ///  This attribute should be used in conjunction with the simulation type attribute.  One or more (or zero) properties values may be
    ///  saved when an address is created as a shadow address.  This attribute specificies the property ot be set, and the value.  This value may
    ///  be used to give the value a register should power on with (for example, powering a radio on during an initialization)
    /// </remarks>
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = true)]
    class SimulationPropertySet : Attribute
    {
        /// <summary>
        /// Set on the shadow address by name, so it has to match a property of the simulation type.
        /// </summary>
        private String m_PropertyName;
        /// <summary>
        /// Stored as an object, so its runtime type has to fit the named property.
        /// </summary>
        private Object m_PropertyValue;

        public SimulationPropertySet(String propName, Object propVal)
        {
            this.m_PropertyName = propName;
            this.m_PropertyValue = propVal;
        }

        public String PropertyName
        {
            get { return this.m_PropertyName; }
        }
        public Object PropertyValue
        {
            get { return this.m_PropertyValue; }
        }
    }
    /// <summary>
    /// Without an AttributeUsage, this attribute can be placed on any target, and more than one is
    /// not allowed.
    /// </summary>
    class DeviceType : Attribute
    {
        private String m_DeviceType;
        
        public DeviceType(String devType)
        {
            this.m_DeviceType = devType;
        }
        public String DeviceTag
        {
            get { return this.m_DeviceType; }
        }
    }
}
