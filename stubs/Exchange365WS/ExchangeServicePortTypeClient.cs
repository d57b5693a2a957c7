// Replacement of the generated client of the legacy Exchange web service, whose server can't be
// had here: only the types and members that LegacyApi calls. FindItem answers in the process and
// sends nothing. It serves the mailbox in the JSON file that the environment variable
// EXCHANGE_WS_MAILBOX names: { "UserName", "Password", "Items": [ { "ItemId": { "Id" }, "Subject",
// "Start", "End", "IsAllDayEvent", "Location", "Categories" } ] }. Other credentials are refused as
// the service refuses them, with HTTP 401, which WCF raises as a MessageSecurityException. Without
// the variable the call fails as an unreachable server does.
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using Newtonsoft.Json;

namespace Exchange365WS
{
    public class ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress)
    {
        public const string MailboxFileVariable = "EXCHANGE_WS_MAILBOX";

        public ClientCredentials ClientCredentials { get; } = new();

        public FindItemResponse FindItem(FindItemRequest request)
        {
            var file = Environment.GetEnvironmentVariable(MailboxFileVariable);
            if (string.IsNullOrEmpty(file))
                throw new EndpointNotFoundException($"There was no endpoint listening at {remoteAddress.Uri} that could accept the message.");
            var mailbox = JsonConvert.DeserializeObject<Mailbox>(File.ReadAllText(file));
            if (ClientCredentials.UserName.UserName != mailbox.UserName || ClientCredentials.UserName.Password != mailbox.Password)
                throw new MessageSecurityException("The HTTP request is unauthorized with client authentication scheme 'Basic'.");

            var view = (CalendarViewType)request.FindItem.Item;
            var items = (mailbox.Items ?? [])
                .Where(i => i.Start.ToUniversalTime() < view.EndDate.ToUniversalTime() && i.End.ToUniversalTime() > view.StartDate.ToUniversalTime())
                .ToArray();
            var message = new FindItemResponseMessageType
            {
                ResponseClass = ResponseClassType.Success,
                RootFolder = new FindItemParentType { Item = new ArrayOfRealItemsType { Items = items.Length == 0 ? null : items } }
            };
            return new FindItemResponse { FindItemResponse1 = new FindItemResponseType { ResponseMessages = new ArrayOfResponseMessagesType { Items = [message] } } };
        }

        private class Mailbox
        {
            public string UserName { get; set; }
            public string Password { get; set; }
            public CalendarItemType[] Items { get; set; }
        }
    }

    public class FindItemRequest(object exchangeImpersonation, object serializedSecurityContext, string mailboxCulture,
        object requestVersion, DateTimePrecisionType dateTimePrecision, object timeZoneContext, FindItemType findItem)
    {
        public FindItemType FindItem { get; } = findItem;
    }

    public class FindItemResponse
    {
        public FindItemResponseType FindItemResponse1;
    }

    public class FindItemType
    {
        public ItemResponseShapeType ItemShape { get; set; }

        public object Item { get; set; }

        public BaseFolderIdType[] ParentFolderIds { get; set; }

        public ItemQueryTraversalType Traversal { get; set; }
    }

    public class ItemResponseShapeType
    {
        public DefaultShapeNamesType BaseShape { get; set; }
    }

    public class CalendarViewType
    {
        public int MaxEntriesReturned { get; set; }

        public bool MaxEntriesReturnedSpecified { get; set; }

        public DateTime StartDate { get; set; }

        public DateTime EndDate { get; set; }
    }

    public abstract class BaseFolderIdType
    {
    }

    public class DistinguishedFolderIdType : BaseFolderIdType
    {
        public DistinguishedFolderIdNameType Id { get; set; }
    }

    public enum DistinguishedFolderIdNameType
    {
        calendar
    }

    public enum DefaultShapeNamesType
    {
        AllProperties
    }

    public enum ItemQueryTraversalType
    {
        Shallow
    }

    public enum DateTimePrecisionType
    {
        Seconds
    }

    public enum ResponseClassType
    {
        Success
    }

    public class FindItemResponseType
    {
        public ArrayOfResponseMessagesType ResponseMessages { get; set; }
    }

    public class ArrayOfResponseMessagesType
    {
        public FindItemResponseMessageType[] Items { get; set; }
    }

    public class FindItemResponseMessageType
    {
        public string MessageText { get; set; }

        public string ResponseCode { get; set; }

        public ResponseClassType ResponseClass { get; set; }

        public FindItemParentType RootFolder { get; set; }
    }

    public class FindItemParentType
    {
        public object Item { get; set; }
    }

    public class ArrayOfRealItemsType
    {
        public CalendarItemType[] Items { get; set; }
    }

    public class ItemIdType
    {
        public string Id { get; set; }
    }

    public class CalendarItemType
    {
        public ItemIdType ItemId { get; set; }

        public string Subject { get; set; }

        public string[] Categories { get; set; }

        public DateTime Start { get; set; }

        public DateTime End { get; set; }

        public bool IsAllDayEvent { get; set; }

        public string Location { get; set; }
    }
}
