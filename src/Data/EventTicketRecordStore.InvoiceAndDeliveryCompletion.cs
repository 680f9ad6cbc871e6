/*
 * Both methods update one stored ticket order in a retry loop. Each attempt opens a fresh context,
 * reloads the row, checks a claim token, then writes the serialized payload and its mirrored
 * columns together and increments Version. CompleteInvoice works inside the transaction from
 * BeginSerializable and attaches an invoice while clearing the invoice-creation claim.
 * FinishDeliveryAttempt records a delivery outcome on a paid order and clears the delivery claim.
 */
using System;
using System.Data.Common;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using BTCPayServer.Plugins.TalleTo.EventTickets.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql;

namespace BTCPayServer.Plugins.TalleTo.EventTickets.Data;

public sealed partial class EventTicketRecordStore
{
    /// <summary>
    /// Attaches a created invoice to a pending order while the caller still holds the live
    /// invoice-creation claim. An order that already has this invoice is returned as stored.
    /// </summary>
    public async Task<TicketOrder?> CompleteInvoice(
        string storeId, string orderId, string invoiceId, CancellationToken cancellationToken,
        string? claimToken = null, DateTimeOffset now = default, DateTimeOffset? reservationExpiresAt = null)
    {
        // A new context and transaction per attempt means a retry rereads the committed row
        // instead of reusing stale tracked state.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            await using var context = await _contexts.CreateDbContextAsync(cancellationToken);
            // The transaction can be null, which is why the commit below is guarded.
            await using var transaction = await BeginSerializable(context, cancellationToken);
            var row = await context.Orders.SingleOrDefaultAsync(
                value => value.StoreId == storeId && value.Id == orderId, cancellationToken);
            if (row is null)
                return null;
            var order = DeserializeOrder(row.Payload, row.Status, row.InvoiceId);
            if (order is null)
                return null;
            // Once an invoice is attached, repeating the call with the same id returns the stored
            // order, while a different id returns null, so the first invoice is never replaced.
            if (!string.IsNullOrWhiteSpace(row.InvoiceId))
                return string.Equals(row.InvoiceId, invoiceId, StringComparison.Ordinal) ? order : null;
            // A missing, foreign or expired claim cannot attach the invoice.
            if (string.IsNullOrWhiteSpace(claimToken) ||
                string.IsNullOrWhiteSpace(invoiceId) ||
                order.Status != TicketOrderStatus.Pending ||
                !string.Equals(row.InvoiceCreationToken, claimToken, StringComparison.Ordinal) ||
                row.InvoiceCreationExpiresAt is null || row.InvoiceCreationExpiresAt <= now)
                return null;

            // The claim matched and its expiry is later than now; if the caller leaves now at its
            // default of DateTimeOffset.MinValue, any stored expiry passes.
            order.InvoiceId = invoiceId;
            // Without a new value the order keeps its reservation expiry, and the row copies
            // whichever value the order ends up with.
            if (reservationExpiresAt is not null)
                order.ReservationExpiresAt = reservationExpiresAt.Value;
            row.InvoiceId = invoiceId;
            row.ReservationExpiresAt = order.ReservationExpiresAt;
            // Clearing the token and expiry releases the claim, so the same token cannot attach a
            // second invoice.
            row.InvoiceCreationToken = null;
            row.InvoiceCreationExpiresAt = null;
            row.Payload = Serialize(order);
            row.Version++;
            try
            {
                // On attempts 0 to 8 the catch filters swallow EF concurrency conflicts and
                // Postgres serialization failures (SQLSTATE 40001), and the loop retries; on the
                // tenth attempt they propagate.
                await context.SaveChangesAsync(cancellationToken);
                if (transaction is not null)
                    await transaction.CommitAsync(cancellationToken);
                return order;
            }
            catch (DbUpdateConcurrencyException) when (attempt < 9) { }
            catch (DbUpdateException exception) when (attempt < 9 && IsSerializationFailure(exception)) { }
            catch (PostgresException exception) when (attempt < 9 && exception.SqlState == "40001") { }
            catch (Exception exception) when (attempt < 9 && IsSerializationFailure(exception)) { }
        }

        throw new DbUpdateConcurrencyException("The invoice completion changed repeatedly.");
    }

    /// <summary>
    /// Records the outcome of the claimed delivery attempt and releases the claim. Only the
    /// holder of the current claim on a paid order can record it.
    /// </summary>
    public async Task<bool> FinishDeliveryAttempt(
        string storeId, string orderId, string claimToken, bool sent, DateTimeOffset? nextAttemptAt,
        CancellationToken cancellationToken, DateTimeOffset attemptedAt)
    {
        for (var attempt = 0; attempt < 10; attempt++)
        {
            // No explicit transaction is used here, and only DbUpdateConcurrencyException is
            // retried, so other failures surface at once.
            await using var context = await _contexts.CreateDbContextAsync(cancellationToken);
            var row = await context.Orders.SingleOrDefaultAsync(
                value => value.StoreId == storeId && value.Id == orderId, cancellationToken);
            if (row is null ||
                !string.Equals(row.DeliveryToken, claimToken, StringComparison.Ordinal))
                return false;
            // The claim token is checked before the payload is read, and only paid orders can
            // record a delivery.
            var order = DeserializeOrder(row.Payload, row.Status, row.InvoiceId);
            if (order is null || order.Status != TicketOrderStatus.Paid)
                return false;
            // Every recorded attempt counts, whether sent or not; for example, 2 becomes 3.
            order.DeliveryAttempts++;
            order.DeliveryLastAttemptedAt = attemptedAt;
            order.DeliverySent = sent;
            // A successful send clears the next attempt time, and a failure stores the caller's
            // nextAttemptAt, which may itself be null.
            order.DeliveryNextAttemptAt = sent ? null : nextAttemptAt;
            row.DeliverySent = order.DeliverySent;
            row.DeliveryNextAttemptAt = order.DeliveryNextAttemptAt;
            // Releasing the delivery claim here means a later attempt needs a fresh claim.
            row.DeliveryToken = null;
            row.DeliveryTokenExpiresAt = null;
            row.Payload = Serialize(order);
            row.Version++;
            try
            {
                await context.SaveChangesAsync(cancellationToken);
                return true;
            }
            catch (DbUpdateConcurrencyException) when (attempt < 9) { }
        }
        throw new DbUpdateConcurrencyException("The ticket delivery result changed repeatedly.");
    }
}
