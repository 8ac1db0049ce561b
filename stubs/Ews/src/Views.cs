// Stand-in for the EWS Managed API (Microsoft.Exchange.WebServices.Data), for local runs and tests;
// not the real library. Ids, property sets, views and the paged results of FindFolders/FindItems.

using System;
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;

namespace Microsoft.Exchange.WebServices.Data
{
    /// <summary>Base of FolderId and ItemId.</summary>
    public abstract class ServiceId
    {
        internal ServiceId(string uniqueId)
        {
            UniqueId = uniqueId;
        }

        /// <summary>The server's id; null for a well-known folder named by WellKnownFolderName.</summary>
        public string UniqueId { get; }

        internal static string Check(string uniqueId, string paramName)
        {
            if (uniqueId == null)
                throw new ArgumentNullException(paramName);
            if (uniqueId.Length == 0)
                throw new ArgumentException("The id cannot be empty.", paramName);
            return uniqueId;
        }

        public override string ToString() => UniqueId ?? string.Empty;
    }

    /// <summary>A folder, by its id or as a well-known root (of a given mailbox, or of the impersonated one).</summary>
    public class FolderId : ServiceId
    {
        public FolderId(string uniqueId) : base(Check(uniqueId, nameof(uniqueId)))
        {
        }

        public FolderId(WellKnownFolderName folderName) : base(null)
        {
            FolderName = folderName;
        }

        public FolderId(WellKnownFolderName folderName, Mailbox mailbox) : this(folderName)
        {
            Mailbox = mailbox;
        }

        internal WellKnownFolderName? FolderName { get; }
        internal Mailbox Mailbox { get; }

        /// <summary>The protocol's FolderRef.</summary>
        internal JsonObject ToWire()
        {
            if (!FolderName.HasValue)
                return new JsonObject { ["Id"] = UniqueId };
            var wire = new JsonObject { ["WellKnownName"] = FolderName.Value.ToString() };
            if (!string.IsNullOrEmpty(Mailbox?.Address))
                wire["Mailbox"] = Mailbox.Address;
            return wire;
        }

        public override string ToString()
        {
            if (!FolderName.HasValue)
                return UniqueId;
            return string.IsNullOrEmpty(Mailbox?.Address) ? FolderName.Value.ToString() : FolderName.Value + " (" + Mailbox.Address + ")";
        }
    }

    public class ItemId : ServiceId
    {
        public ItemId(string uniqueId) : base(Check(uniqueId, nameof(uniqueId)))
        {
        }
    }

    /// <summary>Base of the property names a PropertySet may list.</summary>
    public abstract class PropertyDefinitionBase
    {
        internal PropertyDefinitionBase(string name)
        {
            Name = name;
        }

        internal string Name { get; }

        public override string ToString() => Name;
    }

    public sealed class PropertyDefinition : PropertyDefinitionBase
    {
        internal PropertyDefinition(string name) : base(name)
        {
        }
    }

    public static class ItemSchema
    {
        public static readonly PropertyDefinition Subject = new PropertyDefinition("Subject");
    }

    /// <summary>
    /// The properties asked for. Kept but not sent: FindItem always answers ItemType, Id and
    /// Subject, GetItem every stored field, and bodies come back as they were stored.
    /// </summary>
    public sealed class PropertySet
    {
        public PropertySet(BasePropertySet basePropertySet, params PropertyDefinitionBase[] additionalProperties)
        {
            BasePropertySet = basePropertySet;
            AdditionalProperties = additionalProperties ?? new PropertyDefinitionBase[0];
        }

        internal BasePropertySet BasePropertySet { get; }
        internal PropertyDefinitionBase[] AdditionalProperties { get; }
        public BodyType? RequestedBodyType { get; set; }
    }

    /// <summary>Base of the paged views: a page of PageSize entries starting at Offset.</summary>
    public abstract class ViewBase
    {
        internal ViewBase(int pageSize, int offset)
        {
            if (pageSize <= 0)
                throw new ArgumentException("The page size must be greater than zero.", nameof(pageSize));
            if (offset < 0)
                throw new ArgumentException("The offset cannot be negative.", nameof(offset));
            PageSize = pageSize;
            Offset = offset;
        }

        internal int PageSize { get; }
        internal int Offset { get; }
        public PropertySet PropertySet { get; set; }
    }

    public sealed class FolderView : ViewBase
    {
        public FolderView(int pageSize, int offset) : base(pageSize, offset)
        {
        }

        public FolderTraversal Traversal { get; set; }
    }

    public sealed class ItemView : ViewBase
    {
        public ItemView(int pageSize, int offset) : base(pageSize, offset)
        {
        }
    }

    public sealed class FindFoldersResults
    {
        internal FindFoldersResults(Collection<Folder> folders, bool moreAvailable, int? nextPageOffset)
        {
            Folders = folders;
            MoreAvailable = moreAvailable;
            NextPageOffset = nextPageOffset;
        }

        public Collection<Folder> Folders { get; }
        public bool MoreAvailable { get; }
        public int? NextPageOffset { get; }
    }

    public sealed class FindItemsResults<TItem> where TItem : Item
    {
        internal FindItemsResults(Collection<TItem> items, bool moreAvailable, int? nextPageOffset)
        {
            Items = items;
            MoreAvailable = moreAvailable;
            NextPageOffset = nextPageOffset;
        }

        public Collection<TItem> Items { get; }
        public bool MoreAvailable { get; }
        public int? NextPageOffset { get; }
    }
}
