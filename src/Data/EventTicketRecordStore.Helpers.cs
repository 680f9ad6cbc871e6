using BTCPayServer.Plugins.TalleTo.EventTickets.Models;
using BTCPayServer.Plugins.TalleTo.EventTickets.Services;
using Microsoft.EntityFrameworkCore;

namespace BTCPayServer.Plugins.TalleTo.EventTickets.Data;

public sealed partial class EventTicketRecordStore
{
    private static TicketOrder ToOrder(EventTicketOrderData record) =>
        DeserializeOrder(record.Payload, record.Status, record.InvoiceId);

    /// <summary>
    /// Takes the store's advisory lock for the rest of the open transaction, so writers that
    /// count and insert for one store go one at a time.
    /// </summary>
    private static Task LockStore(EventTicketsDbContext db, string storeId, CancellationToken cancellationToken) =>
        db.Database.ExecuteSqlAsync($"SELECT pg_advisory_xact_lock(hashtext({storeId}))", cancellationToken);

    /// <summary>
    /// Sets the order's lines and total from its stored lines; without stored lines the order is
    /// returned as it is.
    /// </summary>
    private static TicketOrder SyncTotals(TicketOrder order, List<TicketOrderLine> lines)
    {
        if (lines is null) return order;
        order.Lines = lines;
        order.Total = lines.Sum(line => line.Quantity * line.UnitPrice);
        return order;
    }

    private static TicketEventOrderSummary OrderSummary(TicketEvent item, DateTimeOffset now) =>
        new(item.Id, item.Name, TicketEventSalePolicy.CanStartCheckout(item, now));

    private async Task<bool> ClearInvoiceCreationClaim(string storeId, string orderId, string claimToken, bool cancelUnlinkedOrder, CancellationToken cancellationToken)
    {
        if (cancelUnlinkedOrder)
            return await TryCancelPendingInvoiceCreation(storeId, orderId, claimToken, cancellationToken);
        await ReleaseInvoiceCreation(storeId, orderId, claimToken, cancellationToken);
        return true;
    }
}
