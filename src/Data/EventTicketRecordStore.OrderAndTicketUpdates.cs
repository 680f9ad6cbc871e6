/*
 * Applies caller-supplied edits to stored ticket orders and issued tickets, retrying when a save
 * hits a concurrency conflict. Each method opens a fresh context for every attempt, loads the row,
 * deserializes its payload, lets the mutation edit the object, copies it back with Version
 * incremented and saves. A mutation that returns false skips the write entirely. Each method makes
 * at most ten attempts, and a conflict on the last one reaches the caller.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BTCPayServer.Abstractions.Extensions;
using BTCPayServer.Plugins.TalleTo.EventTickets.Models;
using Microsoft.EntityFrameworkCore;
using BTCPayServer.Data;

namespace BTCPayServer.Plugins.TalleTo.EventTickets.Data;

public sealed partial class EventTicketRecordStore
{
    /// <summary>
    /// Returns null when no row matches the store and id. Returns the deserialized order unsaved
    /// when it is null or the mutation declines. Otherwise returns the mutated order once it is
    /// saved.
    /// </summary>
    public async Task<TicketOrder> UpdateOrderAsync(
        string storeId,
        string orderId,
        Func<TicketOrder, bool> mutation,
        CancellationToken cancellationToken = default)
    {
        for (var attempt = 0; attempt < 10; attempt++)
        {
            // A new context per attempt makes a retry reread the current row instead of reusing
            // the entity tracked by the failed save.
            await using var context = await _contexts.CreateDbContextAsync(cancellationToken);
            var record = await context.Orders
                .Include(value => value.Lines)
                .SingleOrDefaultAsync(value => value.StoreId == storeId && value.Id == orderId, cancellationToken);
            if (record is null)
                return null;
            var order = DeserializeOrder(record.Payload, record.Status, record.InvoiceId);
            if (order is null || !mutation(order))
                return order;

            // Existing line rows are deleted and the collection emptied before ApplyOrder runs, so
            // the saved lines come only from what ApplyOrder adds.
            context.OrderLines.RemoveRange(record.Lines);
            record.Lines.Clear();
            ApplyOrder(record, order);
            record.Version++;
            // A concurrency conflict on attempts 0 to 8 is swallowed and the loop reloads the row;
            // on attempt 9 the filter fails and the exception propagates.
            try
            {
                await context.SaveChangesAsync(cancellationToken);
                return order;
            }
            catch (DbUpdateConcurrencyException) when (attempt < 9)
            {
            }
        }

        throw new DbUpdateConcurrencyException("The ticket order changed repeatedly while it was being updated.");
    }

    public async Task<TicketOrder> UpdatePendingWithoutInvoiceAsync(
        string storeId,
        string orderId,
        DateTimeOffset now,
        Func<TicketOrder, bool> mutation,
        CancellationToken cancellationToken = default)
    {
        for (var attempt = 0; attempt < 10; attempt++)
        {
            await using var context = await _contexts.CreateDbContextAsync(cancellationToken);
            var record = await context.Orders
                .Include(value => value.Lines)
                .SingleOrDefaultAsync(value => value.StoreId == storeId && value.Id == orderId, cancellationToken);
            if (record is null)
                return null;
            var order = DeserializeOrder(record.Payload, record.Status, record.InvoiceId);
            // The mutation runs only while the order is Pending, the record has neither an invoice
            // id nor an invoice creation token, and the reservation ends strictly after now. For
            // example, an expiry equal to now counts as expired. Every refusal returns the
            // unchanged order rather than null, so callers must inspect it.
            if (order is null || order.Status != TicketOrderStatus.Pending || !string.IsNullOrWhiteSpace(record.InvoiceId) || record.ReservationExpiresAt <= now || !string.IsNullOrWhiteSpace(record.InvoiceCreationToken) || !mutation(order))
                return order;

            context.OrderLines.RemoveRange(record.Lines);
            record.Lines.Clear();
            ApplyOrder(record, order);
            record.Version++;
            try
            {
                await context.SaveChangesAsync(cancellationToken);
                return order;
            }
            catch (DbUpdateConcurrencyException) when (attempt < 9)
            {
            }
        }

        throw new DbUpdateConcurrencyException("The pending ticket order changed repeatedly while it was updated.");
    }

    /// <summary>
    /// Returns false only when no ticket row matches. Returns true when the save succeeds, and also
    /// when the payload deserializes to null or the mutation declines.
    /// </summary>
    public async Task<bool> UpdateIssuedTicketAsync(
        string storeId,
        string codeHash,
        Func<IssuedTicket, bool> mutation,
        CancellationToken cancellationToken = default)
    {
        for (var attempt = 0; attempt < 10; attempt++)
        {
            await using var context = await _contexts.CreateDbContextAsync(cancellationToken);
            var record = await context.Tickets.SingleOrDefaultAsync(value => value.StoreId == storeId && value.CodeHash == codeHash, cancellationToken);
            if (record is null)
                return false;
            var ticket = Deserialize<IssuedTicket>(record.Payload);
            if (ticket is null || !mutation(ticket))
                return true;
            ApplyTicket(record, ticket);
            record.Version++;
            try
            {
                await context.SaveChangesAsync(cancellationToken);
                return true;
            }
            catch (DbUpdateConcurrencyException) when (attempt < 9)
            {
            }
        }

        throw new DbUpdateConcurrencyException("The issued ticket changed repeatedly.");
    }
}
