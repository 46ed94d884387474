/*
 * Declares the attributes that map classes and properties to configuration XML. XmlTypeAttribute
 * can tag one class with several element names and is not inherited. XmlProperty names the
 * attribute that a property is loaded from.
 */
using System;

namespace HwMgr.Addresses
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    class XmlTypeAttribute : Attribute
    {
        private String m_XmlTag;

        public XmlTypeAttribute(String xmlTagIn)
        {
            m_XmlTag = xmlTagIn;
        }

        public String XmlTag
        {
            get { return m_XmlTag; }
        }
    }

    class XmlProperty : Attribute
    {
        private String m_XmlTag;

        public XmlProperty(String xmlTagIn)
        {
            m_XmlTag = xmlTagIn;
        }

        /// <summary>
        /// The required flag is accepted but not stored, so this behaves exactly like the
        /// one-argument constructor.
        /// </summary>
        public XmlProperty(String xmlTagIn, bool required) : this(xmlTagIn)
        {
        }

        public String XmlTag
        {
            get { return m_XmlTag; }
        }
    }

}
