// Stand-in for the EWS Managed API, played over the folder store of ExchangeStore.cs: not the real library.
// Only what the back end calls. This file: items (an item is a `.item` folder with message.txt,
// attachment files and properties.txt), e-mail addresses, bodies and file attachments.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using ExchangeStandIn;

namespace Microsoft.Exchange.WebServices.Data
{
    public class Item
    {
        internal readonly ExchangeService Service;
        internal readonly PropertyBag Bag;
        /// <summary>Extended properties set since the item was loaded, saved by Update.</summary>
        private readonly Dictionary<string, ExtendedProperty> m_changes = new Dictionary<string, ExtendedProperty>();

        internal Item(EwsItemSource source, PropertySet propertySet)
        {
            Service = source.Service;
            Id = new ItemId(source.Location.UniqueId);
            Bag = new PropertyBag(propertySet, source, EwsSchemas.ItemFirstClass);
        }

        public ItemId Id { get; }
        public string ItemClass => Bag.Get<string>(ItemSchema.ItemClass);
        public string Subject => Bag.Get<string>(ItemSchema.Subject);
        /// <summary>True when the item has an attachment that is not inline.</summary>
        public bool HasAttachments => Bag.Get<bool>(ItemSchema.HasAttachments);
        public MessageBody Body => Bag.Get<MessageBody>(ItemSchema.Body);
        public AttachmentCollection Attachments => Bag.Get<AttachmentCollection>(ItemSchema.Attachments);
        public ExtendedPropertyCollection ExtendedProperties => Bag.Extended;
        public DateTime LastModifiedTime => Bag.Get<DateTime>(ItemSchema.LastModifiedTime);
        /// <summary>
        /// In this stub this is the same value as the received time, from the Date: header or the
        /// file time, whereas Exchange keeps a separate submit time for DateTimeSent.
        /// </summary>
        public DateTime DateTimeSent => Bag.Get<DateTime>(ItemSchema.DateTimeSent);

        public bool TryGetProperty<T>(PropertyDefinitionBase propertyDefinition, out T propertyValue)
        {
            return Bag.TryGet(propertyDefinition, out propertyValue);
        }

        public void SetExtendedProperty(ExtendedPropertyDefinition extendedPropertyDefinition, object value)
        {
            if (extendedPropertyDefinition == null)
                throw new ArgumentNullException(nameof(extendedPropertyDefinition));
            object stored = EwsStore.Coerce(extendedPropertyDefinition.MapiType, value);
            Bag.Extended.Set(extendedPropertyDefinition, stored);
            m_changes[extendedPropertyDefinition.FullKey] = new ExtendedProperty(extendedPropertyDefinition, stored);
        }

        /// <summary>Saves the extended properties set since the load into the item's properties.txt.</summary>
        public void Update(ConflictResolutionMode conflictResolutionMode)
        {
            // conflictResolutionMode is ignored here, whereas the library sends it to the server
            // to decide how changes made since the load are handled; only extended properties set
            // through SetExtendedProperty are saved, never other properties.
            EwsLocation location = Service.Request().LocateItem(Id);
            if (m_changes.Count == 0)
                return;
            EwsStore.WriteProperties(location.FullPath, m_changes.Values);
            m_changes.Clear();
        }

        public static Item Bind(ExchangeService service, ItemId id)
        {
            return Bind(service, id, PropertySet.FirstClass);
        }

        public static Item Bind(ExchangeService service, ItemId id, PropertySet propertySet)
        {
            if (service == null)
                throw new ArgumentNullException(nameof(service));
            if (id == null)
                throw new ArgumentNullException(nameof(id));
            return Create(new EwsItemSource(service, service.Request().LocateItem(id)), propertySet);
        }

        /// <summary>An Appointment for IPM.Appointment*, an EmailMessage for mail classes, otherwise an Item.</summary>
        internal static Item Create(EwsItemSource source, PropertySet propertySet)
        {
            string strClass = source.ItemClass;
            if (strClass.StartsWith("IPM.Appointment", StringComparison.OrdinalIgnoreCase))
                return new Appointment(source, propertySet);
            // Contacts, tasks and other classes come back as a plain Item in this stub, where the
            // library returns its typed subclasses such as Contact and Task; meeting messages come
            // back as a plain EmailMessage rather than the library's meeting subclasses of
            // EmailMessage.
            if (new[] { "IPM.Note", "IPM.Schedule.Meeting", "REPORT." }.Any(s => strClass.StartsWith(s, StringComparison.OrdinalIgnoreCase)))
                return new EmailMessage(source, propertySet);
            return new Item(source, propertySet);
        }

        internal static T BindAs<T>(ExchangeService service, ItemId id, PropertySet propertySet) where T : Item
        {
            Item item = Bind(service, id, propertySet);
            var typed = item as T;
            if (typed == null)
                throw new InvalidOperationException(string.Format("The item type returned by the service ({0}) isn't compatible with the requested item type ({1}).", item.GetType().Name, typeof(T).Name));
            return typed;
        }
    }

    public class EmailMessage : Item
    {
        internal EmailMessage(EwsItemSource source, PropertySet propertySet) : base(source, propertySet) { }

        public EmailAddress From => Bag.Get<EmailAddress>(EmailMessageSchema.From);
        public EmailAddressCollection ToRecipients => Bag.Get<EmailAddressCollection>(EmailMessageSchema.ToRecipients);
        public EmailAddressCollection CcRecipients => Bag.Get<EmailAddressCollection>(EmailMessageSchema.CcRecipients);
        public EmailAddressCollection BccRecipients => Bag.Get<EmailAddressCollection>(EmailMessageSchema.BccRecipients);

        public static new EmailMessage Bind(ExchangeService service, ItemId id, PropertySet propertySet)
        {
            return BindAs<EmailMessage>(service, id, propertySet);
        }
    }

    public class Appointment : Item
    {
        internal Appointment(EwsItemSource source, PropertySet propertySet) : base(source, propertySet) { }

        public static new Appointment Bind(ExchangeService service, ItemId id)
        {
            return BindAs<Appointment>(service, id, PropertySet.FirstClass);
        }
    }

    public sealed class MessageBody
    {
        private readonly string m_text;

        internal MessageBody(string text)
        {
            m_text = text;
        }

        public override string ToString() => m_text;

        public static implicit operator string(MessageBody messageBody) => messageBody?.m_text;
    }

    public class EmailAddress
    {
        private readonly string m_name;

        internal EmailAddress(string name, string address)
        {
            m_name = name;
            Address = address;
        }

        /// <summary>
        /// ToString below always writes the name and the SMTP form, even when the address is empty,
        /// where the library returns an empty string for an empty address.
        /// </summary>
        public string Address { get; }

        /// <summary>"Name &lt;SMTP:address&gt;"; an address given bare is its own name.</summary>
        public override string ToString() => m_name + " <SMTP:" + Address + ">";
    }

    public sealed class EmailAddressCollection : IEnumerable<EmailAddress>
    {
        private readonly List<EmailAddress> m_addresses;

        internal EmailAddressCollection(List<EmailAddress> addresses)
        {
            m_addresses = addresses;
        }

        public IEnumerator<EmailAddress> GetEnumerator() => m_addresses.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Attachment
    {
        internal Attachment(string name, bool isInline)
        {
            Name = name;
            IsInline = isInline;
        }

        public string Name { get; }
        /// <summary>True for the files under the item's inline/ folder.</summary>
        public bool IsInline { get; }
    }

    /// <summary>A file of the item folder; its content is read from the store by Load.</summary>
    public sealed class FileAttachment : Attachment
    {
        private readonly ExchangeService m_service;
        private readonly string m_path;

        internal FileAttachment(ExchangeService service, string path, bool isInline) : base(Path.GetFileName(path), isInline)
        {
            m_service = service;
            m_path = path;
        }

        /// <summary>Writes the content at the stream's position.</summary>
        public void Load(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));
            byte[] content = ReadContent();
            stream.Write(content, 0, content.Length);
        }

        /// <summary>Writes the content to the file, replacing it.</summary>
        public void Load(string fileName)
        {
            File.WriteAllBytes(fileName, ReadContent());
        }

        private byte[] ReadContent()
        {
            m_service.Request();
            try
            {
                return File.ReadAllBytes(m_path);
            }
            catch (FileNotFoundException)
            {
                throw new ServiceResponseException(EwsStore.ObjectNotFound);
            }
            catch (DirectoryNotFoundException)
            {
                throw new ServiceResponseException(EwsStore.ObjectNotFound);
            }
        }
    }

    public sealed class AttachmentCollection : IEnumerable<Attachment>
    {
        private readonly List<Attachment> m_attachments;

        internal AttachmentCollection(List<Attachment> attachments)
        {
            m_attachments = attachments;
        }

        public IEnumerator<Attachment> GetEnumerator() => m_attachments.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class FindItemsResults<TItem> where TItem : Item
    {
        internal FindItemsResults(IList<TItem> items, int totalCount, bool moreAvailable)
        {
            Items = new Collection<TItem>(items);
            TotalCount = totalCount;
            MoreAvailable = moreAvailable;
        }

        public int TotalCount { get; }
        public bool MoreAvailable { get; }
        public Collection<TItem> Items { get; }
    }

    /// <summary>The values of one item, read from its folder when a load asks for them.</summary>
    internal sealed class EwsItemSource : IEwsPropertySource
    {
        internal readonly ExchangeService Service;
        internal readonly EwsLocation Location;
        private EwsMessage m_message;
        private Dictionary<string, object> m_saved;

        internal EwsItemSource(ExchangeService service, EwsLocation location)
        {
            Service = service;
            Location = location;
        }

        private EwsMessage Message => m_message ?? (m_message = EwsMessage.Read(Location.FullPath));
        internal string ItemClass => Message.Header("Class") ?? "IPM.Note";

        /// <summary>Date: of message.txt, else the time message.txt was written (UTC).</summary>
        internal DateTime Received => EwsStore.ParseDate(Message.Header("Date")) ?? FileTime(EwsStore.MessageFile).Value;

        /// <summary>The latest write of message.txt or properties.txt (UTC).</summary>
        private DateTime Modified
        {
            get
            {
                DateTime? saved = FileTime(EwsStore.PropertiesFile), written = FileTime(EwsStore.MessageFile);
                return saved > written ? saved.Value : written ?? DateTime.UtcNow;
            }
        }

        private DateTime? FileTime(string strFile)
        {
            string strPath = Path.Combine(Location.FullPath, strFile);
            return File.Exists(strPath) ? File.GetLastWriteTimeUtc(strPath) : (DateTime?)null;
        }

        private List<Attachment> ReadAttachments()
        {
            var attachments = new List<Attachment>();
            foreach (bool bInline in new[] { false, true })
            {
                string strDir = bInline ? Path.Combine(Location.FullPath, EwsStore.InlineFolder) : Location.FullPath;
                if (!Directory.Exists(strDir))
                    continue;
                foreach (string strPath in Directory.GetFiles(strDir).OrderBy(s => s, StringComparer.OrdinalIgnoreCase))
                {
                    string strName = Path.GetFileName(strPath);
                    if (bInline || (!strName.Equals(EwsStore.MessageFile, StringComparison.OrdinalIgnoreCase) && !strName.Equals(EwsStore.PropertiesFile, StringComparison.OrdinalIgnoreCase)))
                        attachments.Add(new FileAttachment(Service, strPath, bInline));
                }
            }
            return attachments;
        }

        public bool TryGetValue(PropertyDefinitionBase definition, out object value)
        {
            var extended = definition as ExtendedPropertyDefinition;
            if (extended != null)
            {
                if (m_saved == null)
                    m_saved = EwsStore.ReadProperties(Location.FullPath);
                if (!m_saved.TryGetValue(extended.FullKey, out value))
                    value = WellKnownTag(extended);
            }
            else if (definition == ItemSchema.Subject)
                value = Message.Header("Subject") ?? "";
            else if (definition == ItemSchema.ItemClass)
                value = ItemClass;
            else if (definition == ItemSchema.Body)
                value = new MessageBody(Message.Body);
            else if (definition == ItemSchema.DateTimeReceived || definition == ItemSchema.DateTimeSent)
                value = Received.ToLocalTime();
            else if (definition == ItemSchema.LastModifiedTime)
                value = Modified.ToLocalTime();
            else if (definition == ItemSchema.Attachments)
                value = new AttachmentCollection(ReadAttachments());
            else if (definition == ItemSchema.HasAttachments)
                value = ReadAttachments().Any(a => !a.IsInline);
            else if (definition == EmailMessageSchema.From)
                value = EwsStore.ParseAddresses(Message.Header("From")).FirstOrDefault();
            else if (definition == EmailMessageSchema.ToRecipients)
                value = new EmailAddressCollection(EwsStore.ParseAddresses(Message.Header("To")));
            else if (definition == EmailMessageSchema.CcRecipients)
                value = new EmailAddressCollection(EwsStore.ParseAddresses(Message.Header("Cc")));
            else if (definition == EmailMessageSchema.BccRecipients)
                value = new EmailAddressCollection(EwsStore.ParseAddresses(Message.Header("Bcc")));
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
                // As for folders, this is the UTF-8 bytes of the store's unique id (and the
                // mailbox name for the store entry ID), not a MAPI entry ID as Exchange returns.
                case 0x0FFF: value = Encoding.UTF8.GetBytes(Location.UniqueId); type = MapiPropertyType.Binary; break; // PR_ENTRYID
                case 0x0FFB: value = Encoding.UTF8.GetBytes(Location.Mailbox); type = MapiPropertyType.Binary; break; // PR_STORE_ENTRYID
                case 0x1035: value = Message.Header("Message-Id"); break;                                            // PR_INTERNET_MESSAGE_ID
                case 0x0E06: value = Received; type = MapiPropertyType.SystemTime; break;                            // PR_MESSAGE_DELIVERY_TIME
                case 0x3008: value = Modified; type = MapiPropertyType.SystemTime; break;                            // PR_LAST_MODIFICATION_TIME
                case 0x0037: value = Message.Header("Subject"); break;                                               // PR_SUBJECT
                case 0x001A: value = ItemClass; break;                                                               // PR_MESSAGE_CLASS
                case 0x1000: value = Message.Body; break;                                                            // PR_BODY
                default: return null;
            }
            return definition.MapiType == type ? value : null;
        }
    }
}
