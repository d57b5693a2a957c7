// Replacement of the generated client of the legacy Exchange web service, whose server can't be
// had here: only the types and members that LegacyApi calls. The FindItem request goes out through
// WCF as a SOAP message; with no server to answer, the call fails to connect.
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

namespace Exchange365WS
{
    internal static class Namespaces
    {
        public const string Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
        public const string Types = "http://schemas.microsoft.com/exchange/services/2006/types";
    }

    [ServiceContract(Namespace = Namespaces.Messages)]
    [XmlSerializerFormat]
    public interface ExchangeServicePortType
    {
        [OperationContract(Action = Namespaces.Messages + "/FindItem", ReplyAction = "*")]
        FindItemResponse FindItem(FindItemRequest request);
    }

    public class ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress)
        : ClientBase<ExchangeServicePortType>(binding, remoteAddress), ExchangeServicePortType
    {
        public FindItemResponse FindItem(FindItemRequest request) => Channel.FindItem(request);
    }

    /// <summary>The request; of its optional headers only the date-time precision is sent.</summary>
    [MessageContract(IsWrapped = false)]
    public class FindItemRequest
    {
        [MessageHeader(Namespace = Namespaces.Types)]
        public DateTimePrecisionType DateTimePrecision;

        [MessageBodyMember(Namespace = Namespaces.Messages, Order = 0)]
        public FindItemType FindItem;

        public FindItemRequest()
        {
        }

        public FindItemRequest(object exchangeImpersonation, object serializedSecurityContext, string mailboxCulture,
            object requestVersion, DateTimePrecisionType dateTimePrecision, object timeZoneContext, FindItemType findItem)
        {
            DateTimePrecision = dateTimePrecision;
            FindItem = findItem;
        }
    }

    [MessageContract(IsWrapped = false)]
    public class FindItemResponse
    {
        [MessageBodyMember(Name = "FindItemResponse", Namespace = Namespaces.Messages, Order = 0)]
        public FindItemResponseType FindItemResponse1;
    }

    [XmlType(Namespace = Namespaces.Messages)]
    public class FindItemType
    {
        public ItemResponseShapeType ItemShape { get; set; }

        [XmlElement("CalendarView", typeof(CalendarViewType))]
        public object Item { get; set; }

        [XmlArrayItem("DistinguishedFolderId", typeof(DistinguishedFolderIdType), Namespace = Namespaces.Types)]
        public BaseFolderIdType[] ParentFolderIds { get; set; }

        [XmlAttribute]
        public ItemQueryTraversalType Traversal { get; set; }
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class ItemResponseShapeType
    {
        public DefaultShapeNamesType BaseShape { get; set; }
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class CalendarViewType
    {
        [XmlAttribute]
        public int MaxEntriesReturned { get; set; }

        [XmlIgnore]
        public bool MaxEntriesReturnedSpecified { get; set; }

        [XmlAttribute]
        public DateTime StartDate { get; set; }

        [XmlAttribute]
        public DateTime EndDate { get; set; }
    }

    [XmlInclude(typeof(DistinguishedFolderIdType))]
    [XmlType(Namespace = Namespaces.Types)]
    public abstract class BaseFolderIdType
    {
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class DistinguishedFolderIdType : BaseFolderIdType
    {
        [XmlAttribute]
        public DistinguishedFolderIdNameType Id { get; set; }
    }

    [XmlType(Namespace = Namespaces.Types)]
    public enum DistinguishedFolderIdNameType
    {
        calendar
    }

    [XmlType(Namespace = Namespaces.Types)]
    public enum DefaultShapeNamesType
    {
        IdOnly,
        Default,
        AllProperties
    }

    [XmlType(Namespace = Namespaces.Types)]
    public enum ItemQueryTraversalType
    {
        Shallow,
        SoftDeleted,
        Associated
    }

    [XmlType(Namespace = Namespaces.Types)]
    public enum DateTimePrecisionType
    {
        Seconds,
        Milliseconds
    }

    [XmlType(Namespace = Namespaces.Types)]
    public enum ResponseClassType
    {
        Success,
        Warning,
        Error
    }

    [XmlType(Namespace = Namespaces.Messages)]
    public class FindItemResponseType
    {
        public ArrayOfResponseMessagesType ResponseMessages { get; set; }
    }

    [XmlType(Namespace = Namespaces.Messages)]
    public class ArrayOfResponseMessagesType
    {
        [XmlElement("FindItemResponseMessage", typeof(FindItemResponseMessageType))]
        public ResponseMessageType[] Items { get; set; }
    }

    [XmlInclude(typeof(FindItemResponseMessageType))]
    [XmlType(Namespace = Namespaces.Messages)]
    public class ResponseMessageType
    {
        public string MessageText { get; set; }

        public string ResponseCode { get; set; }

        [XmlAttribute]
        public ResponseClassType ResponseClass { get; set; }
    }

    [XmlType(Namespace = Namespaces.Messages)]
    public class FindItemResponseMessageType : ResponseMessageType
    {
        public FindItemParentType RootFolder { get; set; }
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class FindItemParentType
    {
        [XmlElement("Items", typeof(ArrayOfRealItemsType))]
        public object Item { get; set; }
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class ArrayOfRealItemsType
    {
        [XmlElement("CalendarItem", typeof(CalendarItemType))]
        public ItemType[] Items { get; set; }
    }

    [XmlInclude(typeof(CalendarItemType))]
    [XmlType(Namespace = Namespaces.Types)]
    public class ItemType
    {
        public ItemIdType ItemId { get; set; }

        public string Subject { get; set; }

        [XmlArrayItem("String")]
        public string[] Categories { get; set; }
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class ItemIdType
    {
        [XmlAttribute]
        public string Id { get; set; }
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class CalendarItemType : ItemType
    {
        public DateTime Start { get; set; }

        public DateTime End { get; set; }

        public bool IsAllDayEvent { get; set; }

        public string Location { get; set; }
    }
}
