// Stand-in for the EWS Managed API, played over the folder store of ExchangeStore.cs: not the real library.
// Only what the back end calls. This file: mail folders (the sub-folders of a mailbox folder that
// are not `.item` folders), views, search filters and find results.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ExchangeStandIn;

namespace Microsoft.Exchange.WebServices.Data
{
    public class Folder
    {
        internal readonly ExchangeService Service;
        private PropertyBag m_bag;

        internal Folder(ExchangeService service, EwsLocation location, PropertySet propertySet)
        {
            Service = service;
            Id = new FolderId(location.UniqueId);
            m_bag = new PropertyBag(propertySet, new EwsFolderSource(location), EwsSchemas.FolderFirstClass);
        }

        public FolderId Id { get; }
        public string DisplayName => m_bag.Get<string>(FolderSchema.DisplayName);
        public int ChildFolderCount => m_bag.Get<int>(FolderSchema.ChildFolderCount);

        /// <summary>Reloads the folder with its first-class properties.</summary>
        public void Load()
        {
            EwsLocation location = Service.Request().LocateFolder(Id);
            m_bag = new PropertyBag(PropertySet.FirstClass, new EwsFolderSource(location), EwsSchemas.FolderFirstClass);
        }

        public bool TryGetProperty<T>(PropertyDefinitionBase propertyDefinition, out T propertyValue)
        {
            return m_bag.TryGet(propertyDefinition, out propertyValue);
        }

        public FindFoldersResults FindFolders(SearchFilter searchFilter, FolderView view)
        {
            return Service.FindFolders(Id, searchFilter, view);
        }

        public static Folder Bind(ExchangeService service, WellKnownFolderName name)
        {
            if (service == null)
                throw new ArgumentNullException(nameof(service));
            return new Folder(service, service.Request().WellKnownFolder(name), PropertySet.FirstClass);
        }

        /// <summary>Binds the folder that id names, with the properties of propertySet (GetLoadFolderIfFailed binds folders this way).</summary>
        public static Folder Bind(ExchangeService service, FolderId id, PropertySet propertySet)
        {
            if (service == null)
                throw new ArgumentNullException(nameof(service));
            if (id == null)
                throw new ArgumentNullException(nameof(id));
            return new Folder(service, service.Request().LocateFolder(id), propertySet);
        }
    }

    public sealed class FolderView
    {
        public FolderView(int pageSize) : this(pageSize, 0) { }

        public FolderView(int pageSize, int offset)
        {
            if (pageSize <= 0)
                throw new ArgumentException("The value must be greater than 0.", nameof(pageSize));
            if (offset < 0)
                throw new ArgumentException("The offset must be greater than or equal to 0.", nameof(offset));
            PageSize = pageSize;
            Offset = offset;
        }

        internal int PageSize { get; }
        internal int Offset { get; }
        /// <summary>First-class properties when not set.</summary>
        public PropertySet PropertySet { get; set; }
        public FolderTraversal Traversal { get; set; }
    }

    /// <summary>FindItems always returns the newest received items first, the only order the callers ask for.</summary>
    public sealed class OrderByCollection : IEnumerable<KeyValuePair<PropertyDefinitionBase, SortDirection>>
    {
        private readonly List<KeyValuePair<PropertyDefinitionBase, SortDirection>> m_orders = new List<KeyValuePair<PropertyDefinitionBase, SortDirection>>();

        internal OrderByCollection() { }

        /// <summary>
        /// A property that is already in the collection is accepted here as a second entry, unlike
        /// the library, which throws ServiceLocalException for a duplicate.
        /// </summary>
        public void Add(PropertyDefinitionBase propertyDefinition, SortDirection sortDirection)
        {
            if (propertyDefinition == null)
                throw new ArgumentNullException(nameof(propertyDefinition));
            m_orders.Add(new KeyValuePair<PropertyDefinitionBase, SortDirection>(propertyDefinition, sortDirection));
        }

        public IEnumerator<KeyValuePair<PropertyDefinitionBase, SortDirection>> GetEnumerator() => m_orders.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ItemView
    {
        /// <summary>
        /// A negative offset is kept here, unlike the library, whose offset setter throws
        /// ArgumentException; the Offset setter below has no such check either.
        /// </summary>
        public ItemView(int pageSize, int offset)
        {
            if (pageSize <= 0)
                throw new ArgumentException("The value must be greater than 0.", nameof(pageSize));
            PageSize = pageSize;
            Offset = offset;
        }

        internal int PageSize { get; }
        /// <summary>First-class properties when not set.</summary>
        public PropertySet PropertySet { get; set; }
        public OrderByCollection OrderBy { get; } = new OrderByCollection();
        public ItemTraversal Traversal { get; set; }
        public int Offset { get; set; }
    }

    public abstract class SearchFilter
    {
        internal SearchFilter() { }

        internal abstract bool Matches(IEwsPropertySource source);

        /// <summary>Strings compare without case; a property the folder lacks matches nothing.</summary>
        public sealed class IsEqualTo : SearchFilter
        {
            private readonly PropertyDefinitionBase m_definition;
            private readonly object m_value;

            public IsEqualTo(PropertyDefinitionBase propertyDefinition, object value)
            {
                m_definition = propertyDefinition ?? throw new ArgumentNullException(nameof(propertyDefinition));
                m_value = value;
            }

            internal override bool Matches(IEwsPropertySource source)
            {
                object value;
                if (m_value == null || !source.TryGetValue(m_definition, out value))
                    return false;
                if (value is string || value is ServiceId)
                    return string.Equals(value.ToString(), m_value.ToString(), StringComparison.OrdinalIgnoreCase);
                try
                {
                    return value.Equals(Convert.ChangeType(m_value, value.GetType(), CultureInfo.InvariantCulture));
                }
                catch (Exception ex) when (ex is InvalidCastException || ex is FormatException || ex is OverflowException)
                {
                    return false;
                }
            }
        }

        public sealed class SearchFilterCollection : SearchFilter
        {
            private readonly SearchFilter[] m_filters;

            /// <summary>And is the only operator: every filter must match.</summary>
            public SearchFilterCollection(LogicalOperator logicalOperator, params SearchFilter[] searchFilters)
            {
                m_filters = (searchFilters ?? new SearchFilter[0]).Where(f => f != null).ToArray();
            }

            internal override bool Matches(IEwsPropertySource source) => m_filters.All(f => f.Matches(source));
        }
    }

    public sealed class FindFoldersResults : IEnumerable<Folder>
    {
        private readonly List<Folder> m_folders;

        internal FindFoldersResults(List<Folder> folders, int totalCount, bool moreAvailable)
        {
            m_folders = folders;
            TotalCount = totalCount;
            MoreAvailable = moreAvailable;
        }

        public int TotalCount { get; }
        public bool MoreAvailable { get; }

        public IEnumerator<Folder> GetEnumerator() => m_folders.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The values of one mail folder, read from the store when a load or a filter asks for them.</summary>
    internal sealed class EwsFolderSource : IEwsPropertySource
    {
        private readonly EwsLocation m_location;

        internal EwsFolderSource(EwsLocation location)
        {
            m_location = location;
        }

        private string DisplayName => m_location.IsRoot ? EwsStore.RootDisplayName : m_location.Name;

        public bool TryGetValue(PropertyDefinitionBase definition, out object value)
        {
            var extended = definition as ExtendedPropertyDefinition;
            if (extended != null)
            {
                // A folder may carry a properties.txt too (written by hand; nothing saves folder properties).
                if (!EwsStore.ReadProperties(m_location.FullPath).TryGetValue(extended.FullKey, out value))
                    value = WellKnownTag(extended);
            }
            else if (definition == FolderSchema.DisplayName)
                value = DisplayName;
            else if (definition == FolderSchema.ChildFolderCount)
                value = EwsStore.ChildFolders(m_location).Count;
            else if (definition == FolderSchema.TotalCount)
                value = EwsStore.ChildItems(m_location).Count;
            else if (definition == FolderSchema.Id)
                value = new FolderId(m_location.UniqueId);
            else if (definition == FolderSchema.ParentFolderId)
                value = m_location.IsRoot ? null : new FolderId(m_location.Parent.UniqueId);
            else
                value = null;
            return value != null;
        }

        /// <summary>The MAPI tags the store has data for; null for the others or for another MAPI type.</summary>
        private object WellKnownTag(ExtendedPropertyDefinition definition)
        {
            object value;
            MapiPropertyType type = MapiPropertyType.String;
            switch (definition.Tag ?? -1)
            {
                case 0x66B5: value = string.Concat(m_location.Names.Select(n => "\uFFFE" + n)); break;                 // PR_FOLDER_PATHNAME
                // Always false in this stub, so no folder reports itself hidden, whereas Exchange
                // sets this tag to true on hidden folders.
                case 0x10F4: value = false; type = MapiPropertyType.Boolean; break;                                    // PR_ATTR_HIDDEN
                // The entry ID here is just the UTF-8 bytes of the store's unique id, and the
                // store entry ID those of the mailbox name; neither is a MAPI entry ID as Exchange
                // returns, so it can't be handed to MAPI or compared with one from a real server.
                case 0x0FFF: value = Encoding.UTF8.GetBytes(m_location.UniqueId); type = MapiPropertyType.Binary; break; // PR_ENTRYID
                case 0x0FFB: value = Encoding.UTF8.GetBytes(m_location.Mailbox); type = MapiPropertyType.Binary; break;  // PR_STORE_ENTRYID
                case 0x3001: value = DisplayName; break;                                                               // PR_DISPLAY_NAME
                case 0x3602: value = EwsStore.ChildItems(m_location).Count; type = MapiPropertyType.Integer; break;     // PR_CONTENT_COUNT
                case 0x6638: value = EwsStore.ChildFolders(m_location).Count; type = MapiPropertyType.Integer; break;   // PR_FOLDER_CHILD_COUNT
                default: return null;
            }
            return definition.MapiType == type ? value : null;
        }
    }
}
