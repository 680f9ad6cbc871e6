/*
 * Stores ticket order issuance records and reserves a pending order for invoice processing, keyed
 * by store id and order id. Creation checks for an existing row first, then treats a
 * unique-constraint violation as a concurrent insert of the same order. Reservation reloads the
 * order with its lines, checks the invoice, event, status and capacity, and then either moves the
 * order to manual review or extends its reservation expiry. Each reservation attempt uses a fresh
 * context and transaction, and concurrency or serialization failures are retried up to ten times.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using BTCPayServer.Plugins.TalleTo.EventTickets.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql;

namespace BTCPayServer.Plugins.TalleTo.EventTickets.Data;

public sealed partial class EventTicketRecordStore
{
    public async Task<bool> TryCreateIssuanceRecordAsync(string storeId, TicketOrder order,
        string eventName, CancellationToken cancellationToken = default)
    {
        await using var context = await _contexts.CreateDbContextAsync(cancellationToken);
        // This pre-check only skips the common duplicate case. Another writer can still insert the
        // same order before the save, and the catch below covers that.
        if (await context.Orders.AsNoTracking().AnyAsync(value => value.StoreId == storeId && value.Id == order.Id, cancellationToken))
            return false;

        var record = new EventTicketOrderData { StoreId = storeId, Id = order.Id };
        ApplyOrder(record, order, eventName);
        context.Orders.Add(record);
        try
        {
            await context.SaveChangesAsync(cancellationToken);
            return true;
        }
        catch (DbUpdateException ex) when (IsUniqueViolation(ex))
        {
            // A row for this store and order was inserted concurrently, so the call reports false
            // exactly as the pre-check does.
            return false;
        }
    }

    public async Task<ProcessingReservationResult> TryReserveProcessingInvoiceAsync(string storeId, string orderId,
        string invoiceId, TicketEvent item, DateTimeOffset now, DateTimeOffset monitoringExpiration,
        CancellationToken cancellationToken = default)
    {
        // Catch filters apply only while attempt is below 9, so a failure on the tenth attempt
        // propagates instead of being swallowed.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            await using var context = await _contexts.CreateDbContextAsync(cancellationToken);
            // Under PostgreSQL serializable isolation, overlapping reservations that read and
            // change capacity fail with SQLSTATE 40001, and the catches below retry them.
            await using var transaction = await BeginSerializable(context, cancellationToken);
            try
            {
                EventTicketOrderData? record = await context.Orders
                    .Include(value => value.Lines)
                    .SingleOrDefaultAsync(value => value.StoreId == storeId && value.Id == orderId, cancellationToken);
                if (record is null)
                    return ProcessingReservationResult.NotReserved;

                TicketOrder? order = DeserializeOrder(record.Payload, record.Status, record.InvoiceId);
                // The invoice id must match exactly, while the event id ignores case. A null order
                // is also reported as Unavailable.
                if (order is null || !string.Equals(record.InvoiceId, invoiceId, StringComparison.Ordinal) ||
                    !string.Equals(record.EventId, item.Id, StringComparison.OrdinalIgnoreCase))
                    return new ProcessingReservationResult(ProcessingReservationStatus.Unavailable, order);
                if (order.Status == TicketOrderStatus.ManualReview)
                    return new ProcessingReservationResult(ProcessingReservationStatus.ManualReview, order);
                // A monitoring window that has already ended, such as expiration equal to now,
                // makes the order unavailable even when it is still Pending.
                if (order.Status != TicketOrderStatus.Pending || monitoringExpiration <= now)
                    return new ProcessingReservationResult(ProcessingReservationStatus.Unavailable, order);

                // Payment has already arrived but no capacity is left, so the order is committed
                // to manual review rather than failing the call.
                if (!await HasCapacityAsync(record, item, now, context, cancellationToken))
                {
                    MoveToManualReview(context, record, order,
                        TicketManualReviewReason.CapacityUnavailableAfterPayment, now);
                    await context.SaveChangesAsync(cancellationToken);
                    if (transaction is not null)
                        await transaction.CommitAsync(cancellationToken);
                    return new ProcessingReservationResult(ProcessingReservationStatus.ManualReview, order);
                }

                // The expiry is only ever extended. For example, a stored 10:15 with monitoring
                // ending at 10:30 becomes 10:30, while a stored 10:45 is kept unchanged.
                if (record.ReservationExpiresAt < monitoringExpiration)
                {
                    order.ReservationExpiresAt = monitoringExpiration;
                    record.ReservationExpiresAt = monitoringExpiration;
                    record.Payload = Serialize(order);
                    record.Version++;
                    await context.SaveChangesAsync(cancellationToken);
                }

                // The commit also runs when nothing was written, so the checks above complete
                // inside the transaction.
                if (transaction is not null)
                    await transaction.CommitAsync(cancellationToken);
                return new ProcessingReservationResult(ProcessingReservationStatus.Held, order);
            }
            catch (DbUpdateConcurrencyException) when (attempt < 9)
            {
            }
            catch (DbUpdateException ex) when (attempt < 9 && IsSerializationFailure(ex))
            {
            }
            catch (PostgresException ex) when (attempt < 9 && ex.SqlState == "40001")
            {
            }
            catch (Exception ex) when (attempt < 9 && IsSerializationFailure(ex))
            {
            }
        }

        throw new DbUpdateConcurrencyException("The processing invoice reservation changed repeatedly.");
    }
}
