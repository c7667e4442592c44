// Stand-in for the EWS Managed API, played over the folder store of ExchangeStore.cs: not the real library.
// Only what the back end calls. This file: property definitions, property sets, schemas, extended
// properties and the bag of loaded values that items and folders keep.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ExchangeStandIn;

namespace Microsoft.Exchange.WebServices.Data
{
    public abstract class PropertyDefinitionBase
    {
        internal PropertyDefinitionBase() { }
    }

    /// <summary>A first-class property of the schemas (Subject, DisplayName...).</summary>
    public abstract class PropertyDefinition : PropertyDefinitionBase
    {
        internal PropertyDefinition(string name)
        {
            SchemaName = name;
        }

        internal string SchemaName { get; }
    }

    internal sealed class SchemaPropertyDefinition : PropertyDefinition
    {
        internal SchemaPropertyDefinition(string name) : base(name) { }
    }

    /// <summary>
    /// A MAPI property: a tag, or a property set and a name or numeric id; with its MAPI type. Key names the
    /// property in properties.txt ("tag:0x0FFF", "{guid}:name:Name", "{guid}:id:34230").
    /// </summary>
    public sealed class ExtendedPropertyDefinition : PropertyDefinitionBase
    {
        public ExtendedPropertyDefinition(DefaultExtendedPropertySet propertySet, int id, MapiPropertyType mapiType)
            : this(SetGuid(propertySet), null, id, mapiType) { }

        public ExtendedPropertyDefinition(DefaultExtendedPropertySet propertySet, string name, MapiPropertyType mapiType)
            : this(SetGuid(propertySet), name, null, mapiType) { }

        public ExtendedPropertyDefinition(Guid propertySetId, string name, MapiPropertyType mapiType)
            : this(propertySetId, name, null, mapiType) { }

        public ExtendedPropertyDefinition(int tag, MapiPropertyType mapiType)
        {
            if (tag < 0 || tag > 0xFFFF)
                throw new ArgumentOutOfRangeException(nameof(tag), "The extended property tag value must be in the range of 0 to 65,535.");
            Tag = tag;
            MapiType = mapiType;
            Key = EwsStore.TagKey(tag);
        }

        private ExtendedPropertyDefinition(Guid propertySetId, string name, int? id, MapiPropertyType mapiType)
        {
            if (id == null && string.IsNullOrEmpty(name))
                throw new ArgumentException("The property name must not be empty.", nameof(name));
            Name = name;
            MapiType = mapiType;
            Key = propertySetId.ToString("B") + (name != null ? ":name:" + EwsStore.Escape(name) : ":id:" + id.Value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>The name of a named property; null for tags and numeric ids.</summary>
        public string Name { get; }

        internal int? Tag { get; }
        internal MapiPropertyType MapiType { get; }
        internal string Key { get; }
        /// <summary>Identity and type: two definitions name the same property when these agree.</summary>
        internal string FullKey => Key + "\t" + MapiType;

        // The property-set GUIDs are those of the MAPI protocol documentation (PSETID_Common, PSETID_Address,
        // PS_PUBLIC_STRINGS, PS_INTERNET_HEADERS), so a GUID-based definition of the same set matches.
        private static Guid SetGuid(DefaultExtendedPropertySet set)
        {
            switch (set)
            {
                case DefaultExtendedPropertySet.Common: return new Guid("00062008-0000-0000-C000-000000000046");
                case DefaultExtendedPropertySet.Address: return new Guid("00062004-0000-0000-C000-000000000046");
                case DefaultExtendedPropertySet.PublicStrings: return new Guid("00020329-0000-0000-C000-000000000046");
                // Every other set gets the internet-headers GUID here, not only InternetHeaders.
                // For example, an Appointment or Task definition then names the same property as
                // an InternetHeaders one with the same name or id. The real library sends each set
                // by its own name and keeps them apart.
                default: return new Guid("00020386-0000-0000-C000-000000000046");
            }
        }
    }

    public sealed class PropertySet
    {
        private readonly List<PropertyDefinitionBase> m_definitions = new List<PropertyDefinitionBase>();

        public PropertySet() : this(BasePropertySet.IdOnly) { }

        public PropertySet(params PropertyDefinitionBase[] additionalProperties) : this(BasePropertySet.IdOnly, additionalProperties) { }

        public PropertySet(BasePropertySet basePropertySet, params PropertyDefinitionBase[] additionalProperties)
        {
            BasePropertySet = basePropertySet;
            foreach (PropertyDefinitionBase definition in additionalProperties ?? new PropertyDefinitionBase[0])
                Add(definition);
        }

        public BasePropertySet BasePropertySet { get; set; }

        /// <summary>The store holds text bodies only, so every body comes back as text.</summary>
        public BodyType? RequestedBodyType { get; set; }

        /// <summary>Adds a definition; one already in the set is not added twice.</summary>
        public void Add(PropertyDefinitionBase property)
        {
            if (property == null)
                throw new ArgumentNullException(nameof(property));
            if (!m_definitions.Contains(property))
                m_definitions.Add(property);
        }

        internal IEnumerable<PropertyDefinitionBase> Definitions => m_definitions;

        internal static PropertySet FirstClass => new PropertySet(BasePropertySet.FirstClassProperties);
    }

    public static class ItemSchema
    {
        public static PropertyDefinition Subject { get; } = new SchemaPropertyDefinition("Subject");
        public static PropertyDefinition DateTimeReceived { get; } = new SchemaPropertyDefinition("DateTimeReceived");
        public static PropertyDefinition Attachments { get; } = new SchemaPropertyDefinition("Attachments");
        internal static readonly PropertyDefinition ItemClass = new SchemaPropertyDefinition("ItemClass");
        internal static readonly PropertyDefinition Body = new SchemaPropertyDefinition("Body");
        internal static readonly PropertyDefinition HasAttachments = new SchemaPropertyDefinition("HasAttachments");
        internal static readonly PropertyDefinition LastModifiedTime = new SchemaPropertyDefinition("LastModifiedTime");
        internal static readonly PropertyDefinition DateTimeSent = new SchemaPropertyDefinition("DateTimeSent");
    }

    public static class EmailMessageSchema
    {
        public static PropertyDefinition From { get; } = new SchemaPropertyDefinition("From");
        public static PropertyDefinition ToRecipients { get; } = new SchemaPropertyDefinition("ToRecipients");
        internal static readonly PropertyDefinition CcRecipients = new SchemaPropertyDefinition("CcRecipients");
        internal static readonly PropertyDefinition BccRecipients = new SchemaPropertyDefinition("BccRecipients");
    }

    public static class FolderSchema
    {
        public static PropertyDefinition DisplayName { get; } = new SchemaPropertyDefinition("DisplayName");
        public static PropertyDefinition ChildFolderCount { get; } = new SchemaPropertyDefinition("ChildFolderCount");
        public static PropertyDefinition FolderClass { get; } = new SchemaPropertyDefinition("FolderClass");
        public static PropertyDefinition ManagedFolderInformation { get; } = new SchemaPropertyDefinition("ManagedFolderInformation");
        public static PropertyDefinition TotalCount { get; } = new SchemaPropertyDefinition("TotalCount");
        public static PropertyDefinition UnreadCount { get; } = new SchemaPropertyDefinition("UnreadCount");
        public static PropertyDefinition EffectiveRights { get; } = new SchemaPropertyDefinition("EffectiveRights");
        public static PropertyDefinition Id { get; } = new SchemaPropertyDefinition("Id");
        public static PropertyDefinition ParentFolderId { get; } = new SchemaPropertyDefinition("ParentFolderId");
    }

    public sealed class ExtendedProperty
    {
        internal ExtendedProperty(ExtendedPropertyDefinition definition, object value)
        {
            PropertyDefinition = definition;
            Value = value;
        }

        public ExtendedPropertyDefinition PropertyDefinition { get; }

        public object Value { get; }
    }

    public sealed class ExtendedPropertyCollection : IEnumerable<ExtendedProperty>
    {
        private readonly List<ExtendedProperty> m_properties = new List<ExtendedProperty>();

        internal ExtendedPropertyCollection() { }

        public int Count => m_properties.Count;

        public IEnumerator<ExtendedProperty> GetEnumerator() => m_properties.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal bool TryGetValue(ExtendedPropertyDefinition definition, out object value)
        {
            ExtendedProperty property = m_properties.FirstOrDefault(p => p.PropertyDefinition.FullKey == definition.FullKey);
            value = property?.Value;
            return property != null;
        }

        internal void Set(ExtendedPropertyDefinition definition, object value)
        {
            m_properties.RemoveAll(p => p.PropertyDefinition.FullKey == definition.FullKey);
            m_properties.Add(new ExtendedProperty(definition, value));
        }
    }

    /// <summary>Where the values of a folder or item come from: the store, read when asked.</summary>
    internal interface IEwsPropertySource
    {
        /// <summary>False when the store has no value for the property.</summary>
        bool TryGetValue(PropertyDefinitionBase definition, out object value);
    }

    /// <summary>The values an item or folder was loaded with: only those of its property set.</summary>
    internal sealed class PropertyBag
    {
        private const string NotLoaded = "You must load or assign this property before you can read its value.";

        private readonly Dictionary<PropertyDefinition, object> m_schemaValues = new Dictionary<PropertyDefinition, object>();

        internal readonly ExtendedPropertyCollection Extended = new ExtendedPropertyCollection();

        internal PropertyBag(PropertySet propertySet, IEwsPropertySource source, PropertyDefinition[] firstClass)
        {
            propertySet = propertySet ?? PropertySet.FirstClass;
            if (propertySet.BasePropertySet == BasePropertySet.FirstClassProperties)
                foreach (PropertyDefinition definition in firstClass)
                    LoadSchemaValue(definition, source);
            foreach (PropertyDefinitionBase definition in propertySet.Definitions)
            {
                object value;
                var extended = definition as ExtendedPropertyDefinition;
                if (extended != null && source.TryGetValue(extended, out value))
                    Extended.Set(extended, value);
                else if (firstClass.Contains(definition))
                    LoadSchemaValue((PropertyDefinition)definition, source);
            }
        }

        private void LoadSchemaValue(PropertyDefinition definition, IEwsPropertySource source)
        {
            object value;
            source.TryGetValue(definition, out value);
            m_schemaValues[definition] = value;
        }

        internal T Get<T>(PropertyDefinition definition)
        {
            object value;
            // Reading a property that was not loaded throws InvalidOperationException in this
            // stub. The real library throws ServiceObjectPropertyException instead.
            if (!m_schemaValues.TryGetValue(definition, out value))
                throw new InvalidOperationException(NotLoaded);
            return value == null ? default(T) : (T)value;
        }

        internal bool TryGet<T>(PropertyDefinitionBase definition, out T value)
        {
            if (definition == null)
                throw new ArgumentNullException(nameof(definition));
            object stored;
            var extended = definition as ExtendedPropertyDefinition;
            bool found = extended != null ? Extended.TryGetValue(extended, out stored)
                : m_schemaValues.TryGetValue((PropertyDefinition)definition, out stored);
            if (!found || stored == null)
            {
                value = default(T);
                return false;
            }
            if (stored is T)
            {
                value = (T)stored;
                return true;
            }
            Type target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (!(stored is IConvertible) || !typeof(IConvertible).IsAssignableFrom(target))
                throw new InvalidCastException(string.Format("The property value of type {0} can't be read as {1}.", stored.GetType().Name, typeof(T).Name));
            value = (T)Convert.ChangeType(stored, target, CultureInfo.InvariantCulture);
            return true;
        }
    }

    internal static class EwsSchemas
    {
        internal static readonly PropertyDefinition[] ItemFirstClass =
        {
            ItemSchema.Subject, ItemSchema.DateTimeReceived, ItemSchema.Attachments, ItemSchema.ItemClass, ItemSchema.Body,
            ItemSchema.HasAttachments, ItemSchema.LastModifiedTime, ItemSchema.DateTimeSent,
            EmailMessageSchema.From, EmailMessageSchema.ToRecipients, EmailMessageSchema.CcRecipients, EmailMessageSchema.BccRecipients
        };

        internal static readonly PropertyDefinition[] FolderFirstClass =
        {
            FolderSchema.DisplayName, FolderSchema.ChildFolderCount, FolderSchema.FolderClass, FolderSchema.ManagedFolderInformation,
            FolderSchema.TotalCount, FolderSchema.UnreadCount, FolderSchema.EffectiveRights, FolderSchema.Id, FolderSchema.ParentFolderId
        };
    }
}
