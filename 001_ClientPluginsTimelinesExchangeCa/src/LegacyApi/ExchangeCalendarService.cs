/*
 * Fetches calendar items in a date range from an Exchange Web Services endpoint over SOAP. The
 * public method builds an HTTPS binding with basic credentials and a calendar view, then passes
 * both to the private overload. That overload sends one FindItem request against the calendar
 * folder and either returns the items or throws on a non-success response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Exchange365WS;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;

public class ExchangeCalendarService
{
    public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
    {
        var serviceEndpoint = new Uri("https://pod51012.outlook.com/EWS/Exchange.asmx");

        var binding = new BasicHttpBinding();
        // Transport mode puts TLS on the channel, so the Basic credentials set below are sent
        // inside the encrypted connection.
        binding.Security.Mode = BasicHttpSecurityMode.Transport;
        binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;

        var endpoint = new EndpointAddress(serviceEndpoint);
        var client = new ExchangeServicePortTypeClient(binding, endpoint);

        client.ClientCredentials.UserName.UserName = username;
        client.ClientCredentials.UserName.Password = password;

        // The Specified flag must be true or the serializer omits MaxEntriesReturned and the
        // 5000-entry cap is not sent.
        var calendarView = new CalendarViewType
        {
            StartDate = from,
            EndDate = to,
            MaxEntriesReturned = 5000,
            MaxEntriesReturnedSpecified = true,
        };

        return GetCalendarItems(client, calendarView);
    }

    private static IEnumerable<CalendarItemType> GetCalendarItems(ExchangeServicePortTypeClient client, CalendarViewType calendarView)
    {
        FindItemType request;
        ItemResponseShapeType respShape;
        FindItemResponse itemResponse;

        var requestType = new FindItemType();

        requestType.ParentFolderIds = new BaseFolderIdType[]
        {
            new DistinguishedFolderIdType()
        };
        request = requestType;
        respShape = new ItemResponseShapeType {BaseShape = DefaultShapeNamesType.AllProperties};
        request.Item = calendarView;
        request.ItemShape = respShape;
        ((DistinguishedFolderIdType) request.ParentFolderIds[0]).Id = DistinguishedFolderIdNameType.calendar;
        // Shallow lists only items directly in that folder, not in subfolders.
        request.Traversal = ItemQueryTraversalType.Shallow;

        itemResponse = client.FindItem(new FindItemRequest(null, null, null, null,
            DateTimePrecisionType.Seconds, null, request));

        // Only the first response message is checked, because the request names a single folder.
        if (itemResponse.FindItemResponse1.ResponseMessages.Items[0].ResponseClass !=
            ResponseClassType.Success)
            throw new Exception(string.Format("Unexpected exchange error {0} '{1}'",
                itemResponse.FindItemResponse1.ResponseMessages.Items[0].ResponseCode,
                itemResponse.FindItemResponse1.ResponseMessages.Items[0].MessageText));

        var items = (ArrayOfRealItemsType) ((FindItemResponseMessageType) itemResponse.FindItemResponse1.ResponseMessages.Items[0]).RootFolder.Item;

        // A range with no items leaves Items null, so an empty sequence is returned instead.
        if (items.Items == null)
            return [];

        // Cast is lazy, so an element that is not a calendar item throws only when the result is
        // enumerated.
        return items.Items.Cast<CalendarItemType>();
    }
}
