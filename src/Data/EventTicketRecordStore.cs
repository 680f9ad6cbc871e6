/*
 * Persists ticket orders and issued tickets through EF Core, creating a fresh short-lived context
 * from the factory in every method. Orders move between Pending, Paid, ManualReview and Cancelled,
 * and seats are counted by summing the order lines of orders that still hold a reservation. Three
 * token-plus-expiry leases guard the multi-step work on an order. Invoice creation is claimed,
 * then completed, cancelled or released. Fulfillment is claimed, then completed or released, and
 * delivery is claimed, then completed or failed. Most writes bump Version and rerun their
 * read-modify-write in a new context when SaveChanges reports a concurrency conflict.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BTCPayServer.Plugins.TalleTo.EventTickets.Models;
using BTCPayServer.Plugins.TalleTo.EventTickets.Services;
using Microsoft.EntityFrameworkCore;

namespace BTCPayServer.Plugins.TalleTo.EventTickets.Data
{
    public sealed partial class EventTicketRecordStore
    {
        /// <summary>
        /// Each method disposes the context it creates, so no tracked entity survives between calls
        /// and every retry iteration reloads the row from the database.
        /// </summary>
        private readonly IDbContextFactory<EventTicketsDbContext> _contexts;

        public EventTicketRecordStore(IDbContextFactory<EventTicketsDbContext> contexts)
        {
            _contexts = contexts;
        }

        /// <summary>
        /// Both store and id must match, so an id belonging to another store is reported as missing
        /// (null). The row is read untracked and converted with ToOrder.
        /// </summary>
        public async Task<TicketOrder> GetOrder(string storeId, string orderId, CancellationToken cancellationToken = default)
        {
            await using var db = await _contexts.CreateDbContextAsync(cancellationToken);
            var record = await db.Orders.AsNoTracking().SingleOrDefaultAsync(value => value.StoreId == storeId && value.Id == orderId, cancellationToken);
            return record is null ? null : ToOrder(record);
        }

        /// <summary>
        /// Status is stored as the enum member's name, so the filter compares against
        /// status.ToString() and the count runs in the database.
        /// </summary>
        public async Task<int> CountOrders(string storeId, TicketOrderStatus status, CancellationToken cancellationToken = default)
        {
            await using var db = await _contexts.CreateDbContextAsync(cancellationToken);
            var statusText = status.ToString();
            return await db.Orders.AsNoTracking().CountAsync(value => value.StoreId == storeId && value.Status == statusText, cancellationToken);
        }

        /// <summary>
        /// take is clamped to 1..1000, so 0 or a negative value returns one order and 5000 returns
        /// 1000. Only the Payload column is read, so the list reflects the serialized order rather
        /// than the separate columns.
        /// </summary>
        public async Task<IReadOnlyList<TicketOrder>> ListOrders(string storeId, int take = 1000, CancellationToken cancellationToken = default)
        {
            await using var db = await _contexts.CreateDbContextAsync(cancellationToken);
            var records = await db.Orders.AsNoTracking()
                .Where(value => value.StoreId == storeId)
                .OrderByDescending(value => value.CreatedAt)
                .Take(Math.Clamp(take, 1, 1000))
                .Select(value => value.Payload)
                .ToListAsync(cancellationToken);
            return records.Select(value => Deserialize<TicketOrder>(value)).ToArray();
        }

        public async Task<EventTicketOrderPage> PageOrders(string storeId, IReadOnlyCollection<TicketEvent> events, EventTicketOrderQuery request, CancellationToken cancellationToken = default)
        {
            // Page size is clamped to 1..100 before anything is queried.
            var take = Math.Clamp(request.OrderPageSize, 1, 100);
            await using var db = await _contexts.CreateDbContextAsync(cancellationToken);
            var query = db.Orders.AsNoTracking().Where(value => value.StoreId == storeId);
            if (!string.IsNullOrWhiteSpace(request.EventName))
            {
                // The name is trimmed and then compared by exact equality with the stored
                // EventName. A blank or whitespace name applies no event filter.
                var eventName = request.EventName.Trim();
                query = query.Where(value => value.EventName == eventName);
            }
            // Duplicate statuses are removed. A null or empty list applies no status filter.
            var statuses = request.Statuses?.Distinct().ToArray();
            if (statuses is { Length: > 0 })
            {
                var values = statuses.Select(value => value.ToString()).ToArray();
                query = query.Where(value => values.Contains(value.Status));
            }
            // The date filter applies only when both bounds are set, with from inclusive and until
            // exclusive. A single bound on its own is ignored.
            if (request is { FromCreatedAt: { } from, ToCreatedAt: { } until })
                query = query.Where(value => from <= value.CreatedAt && value.CreatedAt < until);
            var total = await query.CountAsync(cancellationToken);
            // The page is clamped after counting, so an out-of-range page returns the last page
            // instead of an empty one. Example: 250 matches at size 100 gives totalPages 3, and a
            // request for page 7 serves page 3 with Skip(200) and 50 items. Zero matches still
            // gives totalPages 1 with an empty page 1.
            var totalPages = Math.Max(1, (int)Math.Ceiling(total / (double)take));
            var page = Math.Clamp(request.OrderPage, 1, totalPages);
            // Id breaks ties on CreatedAt so the ordering is total, which keeps consecutive pages
            // from repeating or skipping orders that share a timestamp.
            var items = await query.OrderByDescending(value => value.CreatedAt)
                .ThenByDescending(value => value.Id)
                .Skip((page - 1) * take)
                .Take(take)
                .ToListAsync(cancellationToken);
            // DistinctBy keeps the first event per name so ToDictionary cannot throw on duplicate
            // names. Summaries are built for every event passed in, regardless of the filters
            // applied to the page.
            var summaries = events.DistinctBy(value => value.Name).ToDictionary(value => value.Name, value => OrderSummary(value, now: DateTimeOffset.UtcNow));
            return new EventTicketOrderPage(items.Select(ToOrder).ToArray(), summaries, total, page, totalPages);
        }

        /// <summary>
        /// Returns false, without inserting, when the order would exceed the event capacity. The
        /// uncommitted transaction is then rolled back on dispose.
        /// </summary>
        public async Task<bool> TryInsertOrderWithCapacity(string storeId, TicketEvent item, TicketOrder order, CancellationToken cancellationToken = default)
        {
            await using var db = await _contexts.CreateDbContextAsync(cancellationToken);
            await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
            // LockStore runs inside the transaction before the seat count is read, so the count,
            // the check and the insert all happen within one transaction.
            await LockStore(db, storeId, cancellationToken);
            var now = DateTimeOffset.UtcNow;
            // An order holds seats while it is Pending, Paid or ManualReview and its reservation
            // is still in the future.
            var active = await db.Orders.Include(value => value.Lines).Where(value => value.StoreId == storeId && value.EventName == item.Name && (value.Status == "Pending" || value.Status == "Paid" || value.Status == "ManualReview") && value.ReservationExpiresAt > now).ToListAsync(cancellationToken);
            // The sum runs on the client after ToListAsync. DefaultIfEmpty(0) lets an order with
            // no lines, such as one moved to ManualReview, add zero.
            var reservedQuantity = active.Sum(value => value.Lines.Select(line => line.Quantity).DefaultIfEmpty(0).Sum());
            // This compares order.Quantity, not the order's lines, against the remaining seats.
            // Example: capacity 100 with 97 held accepts a quantity of 3 (exactly 100) and rejects
            // 4.
            if (reservedQuantity + order.Quantity > item.Capacity) return false;
            // The row is first saved with only its key columns. It is then reloaded, filled by
            // ApplyOrder and saved again, and the commit makes both writes visible together.
            db.Orders.Add(new EventTicketOrderData { Id = order.Id, StoreId = storeId });
            await db.SaveChangesAsync(cancellationToken);
            ApplyOrder(await db.Orders.SingleAsync(value => value.Id == order.Id && value.StoreId == storeId, cancellationToken), order, item.Name);
            await db.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            return true;
        }

        /// <summary>
        /// No capacity check runs here. Any DbUpdateException, such as an order id that already
        /// exists, is reported as false rather than thrown.
        /// </summary>
        public async Task<bool> TryInsertOrder(string storeId, TicketOrder order, string eventName = null, CancellationToken cancellationToken = default)
        {
            await using var db = await _contexts.CreateDbContextAsync(cancellationToken);
            db.Orders.Add(new EventTicketOrderData { Id = order.Id, StoreId = storeId });
            // Local finds the entity just added, which is tracked but not yet saved, so ApplyOrder
            // fills the same instance that SaveChanges inserts.
            ApplyOrder(db.Orders.Local.Single(value => value.Id == order.Id && value.StoreId == storeId), order, eventName);
            try { await db.SaveChangesAsync(cancellationToken); return true; }
            catch (DbUpdateException) { return false; }
        }

        /// <summary>
        /// Loads the order with its lines, converts it, and lets the mutation edit the copy. A
        /// false from the mutation returns the unchanged order without saving. Returns null when no
        /// order matches. After a conflict the mutation runs again on a freshly loaded copy, so it
        /// must give the right result when repeated.
        /// </summary>
        public async Task<TicketOrder> UpdateOrder(string storeId, string orderId, Func<TicketOrder, bool> mutation, CancellationToken cancellationToken = default)
        {
            for (var attempt = 0; attempt < 10; attempt++)
            {
                await using var db = await _contexts.CreateDbContextAsync(cancellationToken);
                var record = await db.Orders.Include(value => value.Lines).SingleOrDefaultAsync(value => value.StoreId == storeId && value.Id == orderId, cancellationToken);
                if (record is null) return null;
                var order = ToOrder(record);
                if (!mutation(order)) return order;
                ApplyOrder(record, order);
                // Bumping Version on every accepted change is part of the optimistic scheme the
                // retry loop depends on. The same bump appears in every write below.
                record.Version++;
                try { await db.SaveChangesAsync(cancellationToken); return order; }
                catch (DbUpdateConcurrencyException) when (attempt < 9) { }
            }
            throw new InvalidOperationException("The ticket order changed while it was being updated.");
        }

        /// <summary>
        /// Works like UpdateOrder but takes the caller's clock. An order whose reservation ends
        /// exactly at now already counts as expired.
        /// </summary>
        public async Task<TicketOrder> UpdatePendingOrder(string storeId, string orderId, DateTimeOffset now, Func<TicketOrder, bool> mutation, CancellationToken cancellationToken = default)
        {
            for (var attempt = 0; attempt < 10; attempt++)
            {
                await using var db = await _contexts.CreateDbContextAsync(cancellationToken);
                var record = await db.Orders.Include(value => value.Lines).SingleOrDefaultAsync(value => value.StoreId == storeId && value.Id == orderId, cancellationToken);
                // Expired, missing or non-Pending orders return null.
                if (record is null || record.Status != "Pending" || record.ReservationExpiresAt <= now) return null;
                var order = ToOrder(record);
                if (!mutation(order)) return order;
                ApplyOrder(record, order);
                record.Version++;
                try { await db.SaveChangesAsync(cancellationToken); return order; }
                catch (DbUpdateConcurrencyException) when (attempt < 9) { }
            }
            throw new InvalidOperationException("The ticket order changed while it was being updated.");
        }

        /// <summary>
        /// Links invoiceId to a Pending order and stretches its reservation to
        /// monitoringExpiration. The result tells the caller whether the original hold was kept or
        /// seats were re-checked. A blank invoiceId never reserves.
        /// </summary>
        public async Task<ProcessingReservationResult> ReserveProcessingOrder(string storeId, string orderId, string invoiceId, TicketEvent item, DateTimeOffset monitoringExpiration, DateTimeOffset now, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(invoiceId))
                return ProcessingReservationResult.NotReserved;
            for (var attempt = 0; attempt < 10; attempt++)
            {
                await using var db = await _contexts.CreateDbContextAsync(cancellationToken);
                var record = await db.Orders.Include(value => value.Lines).SingleOrDefaultAsync(value => value.StoreId == storeId && value.Id == orderId, cancellationToken);
                if (record is null || record.Status != "Pending")
                    return ProcessingReservationResult.NotReserved;
                var order = ToOrder(record);
                // A Pending order whose payload already carries ManualReviewAt is moved into
                // ManualReview with reason AssociationConflict at that recorded time, and no
                // invoice is linked. This save is outside the retry try, so a conflict here
                // propagates.
                if (order.ManualReviewAt is { } queued)
                {
                    MoveToManualReview(db, record, order, TicketManualReviewReason.AssociationConflict, queued);
                    await db.SaveChangesAsync(cancellationToken);
                    return ProcessingReservationResult.NotReserved;
                }
                // An order already linked to any invoice, even the same one, is not relinked.
                if (order.InvoiceId is not null)
                    return ProcessingReservationResult.NotReserved;
                // A live invoice-creation lease blocks linking, while an expired one does not.
                if (record.InvoiceCreationToken is not null &&
                    record.InvoiceCreationExpiresAt is { } invoiceClaim &&
                    invoiceClaim > now)
                    return ProcessingReservationResult.NotReserved;
                // Only a reservation still in the future counts as the grace window. Inside it the
                // order keeps the seats it already holds and skips the capacity check.
                var withinGraceWindow = order.ReservationExpiresAt > now;
                // Once the hold has lapsed, linking is only allowed while a live fulfillment lease
                // exists, and seats must then be re-checked.
                if (!withinGraceWindow)
                {
                    if (record.FulfillmentToken is null ||
                        record.FulfillmentExpiresAt is null ||
                        record.FulfillmentExpiresAt <= now)
                        return ProcessingReservationResult.NotReserved;
                }
                // Example: the hold ended at 10:00, it is now 10:05 and a fulfillment lease runs
                // until 10:10. HasCapacityAsync then decides, and if the seats were taken
                // meanwhile the result is NotReserved.
                if (!withinGraceWindow && !await HasCapacityAsync(record, item, now, db, cancellationToken))
                    return ProcessingReservationResult.NotReserved;
                order.PaymentId = invoiceId;
                order.InvoiceId = invoiceId;
                order.ReservationExpiresAt = monitoringExpiration;
                // The fulfillment lease is consumed by linking, so its token can no longer be used
                // to complete fulfillment.
                record.FulfillmentToken = null;
                record.FulfillmentExpiresAt = null;
                ApplyOrder(record, order, null);
                record.Version++;
                try
                {
                    await db.SaveChangesAsync(cancellationToken);
                    return withinGraceWindow
                        ? ProcessingReservationResult.ReservedOriginalHold
                        : ProcessingReservationResult.ReservedAfterCapacityCheck;
                }
                catch (DbUpdateConcurrencyException) when (attempt < 9) { }
            }
            throw new InvalidOperationException("The ticket order changed while it was being updated.");
        }

        /// <summary>
        /// Routes an order paid through invoiceId into manual review. A repeat call with the same
        /// reason and invoice returns true without writing. Paid orders return false, as do orders
        /// linked to a different invoice. Orders not yet linked are accepted.
        /// </summary>
        public async Task<bool> MarkManualReview(string storeId, string orderId, string invoiceId, TicketManualReviewReason reason, DateTimeOffset detectedAt, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(invoiceId))
                return false;
            for (var attempt = 0; attempt < 10; attempt++)
            {
                await using var db = await _contexts.CreateDbContextAsync(cancellationToken);
                var record = await db.Orders.Include(value => value.Lines).SingleOrDefaultAsync(value => value.StoreId == storeId && value.Id == orderId, cancellationToken);
                if (record is null)
                    return false;
                if (record.Status == "ManualReview" &&
                    ToOrder(record).ManualReviewReason == reason &&
                    ToOrder(record).PaymentId == invoiceId &&
                    record.InvoiceId == invoiceId)
                    return true;
                // Only Pending or Cancelled orders may move, so a cancelled order that later
                // receives a payment can still be flagged.
                if (record.Status is not ("Pending" or "Cancelled"))
                    return false;
                var order = ToOrder(record);
                if (order.InvoiceId is not null && order.InvoiceId != invoiceId)
                    return false;
                // MoveToManualReview clears the invoice and fulfillment leases, removes the lines
                // and bumps Version. The save below persists all of it.
                MoveToManualReview(db, record, order, reason, detectedAt);
                try
                {
                    await db.SaveChangesAsync(cancellationToken);
                    return true;
                }
                catch (DbUpdateConcurrencyException) when (attempt < 9) { }
            }
            throw new InvalidOperationException("The ticket order changed while it was being updated.");
        }

        /// <summary>
        /// Returns false when the order is missing, is not Pending, or still has a reservation in
        /// the future. An expiry equal to now counts as expired.
        /// </summary>
        public async Task<bool> CancelExpiredReservation(string storeId, string orderId, DateTimeOffset now, CancellationToken cancellationToken = default)
        {
            for (var attempt = 0; attempt < 10; attempt++)
            {
                await using var db = await _contexts.CreateDbContextAsync(cancellationToken);
                var record = await db.Orders.Include(value => value.Lines).SingleOrDefaultAsync(value => value.StoreId == storeId && value.Id == orderId, cancellationToken);
                if (record is null || record.Status != "Pending" || record.ReservationExpiresAt > now) return false;
                record.Status = nameof(TicketOrderStatus.Cancelled);
                // Clearing every lease means an earlier holder's token no longer matches, so its
                // later complete or release call finds nothing to act on.
                record.InvoiceCreationToken = null;
                record.InvoiceCreationExpiresAt = null;
                record.FulfillmentToken = null;
                record.FulfillmentExpiresAt = null;
                // The payload keeps the whole order, now Cancelled.
                var order = ToOrder(record);
                order.Status = TicketOrderStatus.Cancelled;
                ApplyOrder(record, order);
                record.Version++;
                try { await db.SaveChangesAsync(cancellationToken); return true; }
                catch (DbUpdateConcurrencyException) when (attempt < 9) { }
            }
            throw new InvalidOperationException("The ticket order changed while the reservation was being cancelled.");
        }

        /// <summary>
        /// The lease must be positive. The possible results are NotClaimed, InProgress (a live
        /// lease exists, returned with the order but no token) and Acquired with a new token. Only
        /// an unlinked Pending order with a future reservation and no queued review can be claimed.
        /// </summary>
        public async Task<InvoiceCreationClaim> ClaimInvoiceCreation(string storeId, string orderId, DateTimeOffset now, TimeSpan lease, CancellationToken cancellationToken = default)
        {
            if (lease <= TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(nameof(lease));
            for (var attempt = 0; attempt < 10; attempt++)
            {
                await using var db = await _contexts.CreateDbContextAsync(cancellationToken);
                var record = await db.Orders.SingleOrDefaultAsync(value => value.StoreId == storeId && value.Id == orderId, cancellationToken);
                if (record is null ||
                    record.Status != "Pending" ||
                    ToOrder(record).ManualReviewAt is not null ||
                    record.ReservationExpiresAt <= now ||
                    record.InvoiceId is not null)
                    return InvoiceCreationClaim.NotClaimed;
                if (record.InvoiceCreationToken is not null &&
                    record.InvoiceCreationExpiresAt is { } existing &&
                    existing > now)
                    return new InvoiceCreationClaim(InvoiceCreationClaimStatus.InProgress, ToOrder(record));

                // The new expiry must be strictly later than any stored expiry, so a claim never
                // moves a lease backwards. Example: previous 10:00, now 10:01 and a 5-minute lease
                // gives 10:06, which is accepted.
                var expiresAt = now + lease;
                if (record.InvoiceCreationExpiresAt is { } previous && expiresAt <= previous)
                    return InvoiceCreationClaim.NotClaimed;
                // The "N" format gives 32 hex digits with no hyphens. The caller must present
                // exactly this token to complete, cancel or release the claim.
                var token = Guid.NewGuid().ToString("N");
                record.InvoiceCreationToken = token;
                record.InvoiceCreationExpiresAt = expiresAt;
                record.Version++;
                try
                {
                    await db.SaveChangesAsync(cancellationToken);
                    return new InvoiceCreationClaim(InvoiceCreationClaimStatus.Acquired, ToOrder(record), token);
                }
                catch (DbUpdateConcurrencyException) when (attempt < 9) { }
            }
            throw new InvalidOperationException("The ticket order changed while the invoice creation claim was being updated.");
        }

        /// <summary>
        /// Finishes an acquired invoice-creation claim by linking invoiceId and clearing the lease.
        /// Unlike the claim methods, it throws when the token is stale or when the order is no
        /// longer an unlinked, unreviewed Pending order with a future reservation and no
        /// fulfillment lease. Returns null only when the order is missing.
        /// </summary>
        public async Task<TicketOrder> CompleteInvoiceCreation(string storeId, string orderId, string claimToken, string invoiceId, DateTimeOffset now, CancellationToken cancellationToken = default, DateTimeOffset? reservationExpiresAt = null)
        {
            for (var attempt = 0; attempt < 10; attempt++)
            {
                await using var db = await _contexts.CreateDbContextAsync(cancellationToken);
                var record = await db.Orders.Include(value => value.Lines).SingleOrDefaultAsync(value => value.StoreId == storeId && value.Id == orderId, cancellationToken);
                if (record is null)
                    return null;
                if (string.IsNullOrEmpty(claimToken) ||
                    record.InvoiceCreationToken != claimToken ||
                    record.InvoiceCreationExpiresAt is not { } expiresAt ||
                    expiresAt <= now)
                    throw new InvalidOperationException("The ticket invoice creation claim is no longer active.");
                if (record.FulfillmentToken is not null ||
                    record.Status != "Pending" ||
                    ToOrder(record).ManualReviewAt is not null ||
                    record.InvoiceId is not null ||
                    record.ReservationExpiresAt <= now)
                    throw new InvalidOperationException("The ticket order can no longer be linked to the invoice.");

                var order = ToOrder(record);
                order.PaymentId = invoiceId;
                order.InvoiceId = invoiceId;
                // Without an explicit expiry, the reservation restarts at now plus
                // EventTicketProcessor.PaymentDeadline, measured from completion rather than from
                // the original hold.
                order.ReservationExpiresAt = reservationExpiresAt ?? now.Add(EventTicketProcessor.PaymentDeadline);
                record.InvoiceCreationToken = null;
                record.InvoiceCreationExpiresAt = null;
                ApplyOrder(record, order, null);
                record.Version++;
                try
                {
                    await db.SaveChangesAsync(cancellationToken);
                    return order;
                }
                catch (DbUpdateConcurrencyException) when (attempt < 9)
                {
                    // After a conflict the row is reread untracked. If a concurrent writer already
                    // linked this same invoice, that stored order is returned as success. Retrying
                    // instead would throw, because the lease has already been cleared.
                    var concurrentlyCompleted = await db.Orders.AsNoTracking().SingleOrDefaultAsync(value => value.StoreId == storeId && value.Id == orderId, cancellationToken);
                    if (concurrentlyCompleted?.InvoiceId == invoiceId)
                        return ToOrder(concurrentlyCompleted);
                }
            }
            throw new InvalidOperationException("The ticket order changed while the invoice creation claim was being completed.");
        }

        public Task<bool> CancelClaimedInvoiceCreation(string storeId, string orderId, string claimToken, CancellationToken cancellationToken = default)
        {
            return ClearInvoiceCreationClaim(storeId, orderId, claimToken, cancelUnlinkedOrder: true, cancellationToken);
        }

        /// <summary>
        /// Does nothing when the order is missing or the token differs by ordinal comparison, so a
        /// stale holder cannot clear a newer claim. Only the lease fields and Version change, and
        /// status and reservation are left alone.
        /// </summary>
        public async Task ReleaseInvoiceCreation(string storeId, string orderId, string claimToken, CancellationToken cancellationToken = default)
        {
            for (var attempt = 0; attempt < 10; attempt++)
            {
                await using var db = await _contexts.CreateDbContextAsync(cancellationToken);
                var record = await db.Orders.SingleOrDefaultAsync(value => value.StoreId == storeId && value.Id == orderId, cancellationToken);
                if (record is null || !string.Equals(record.InvoiceCreationToken, claimToken, StringComparison.Ordinal))
                    return;
                record.InvoiceCreationToken = null;
                record.InvoiceCreationExpiresAt = null;
                record.Version++;
                try
                {
                    await db.SaveChangesAsync(cancellationToken);
                    return;
                }
                catch (DbUpdateConcurrencyException) when (attempt < 9) { }
            }
            throw new DbUpdateConcurrencyException("The invoice creation claim could not be released.");
        }

        /// <summary>
        /// The lease must be positive and invoiceId non-blank, otherwise
        /// ArgumentOutOfRangeException is thrown.
        /// </summary>
        public async Task<FulfillmentClaim> ClaimFulfillment(string storeId, string orderId, string invoiceId, DateTimeOffset now, TimeSpan lease, CancellationToken cancellationToken = default)
        {
            if (lease <= TimeSpan.Zero || string.IsNullOrWhiteSpace(invoiceId))
                throw new ArgumentOutOfRangeException(nameof(lease));
            for (var attempt = 0; attempt < 10; attempt++)
            {
                await using var db = await _contexts.CreateDbContextAsync(cancellationToken);
                var record = await db.Orders.Include(value => value.Lines).SingleOrDefaultAsync(value => value.StoreId == storeId && value.Id == orderId, cancellationToken);
                // Refused when the invoice differs, a review is queued or the reservation has
                // ended. For a Pending order it is also refused when any fulfillment or
                // invoice-creation token exists, even an expired one, or when an invoice-creation
                // lease is still running. && binds tighter than ||, so the last two tests form one
                // condition.
                if (record is null ||
                    record.InvoiceId != invoiceId ||
                    ToOrder(record).ManualReviewAt is not null ||
                    record.ReservationExpiresAt <= now ||
                    (record.Status == "Pending" &&
                     (record.FulfillmentToken is not null ||
                      record.InvoiceCreationToken is not null ||
                      record.InvoiceCreationExpiresAt is { } invoiceClaim &&
                      invoiceClaim > now)))
                    return FulfillmentClaim.NotClaimed;
                // A live fulfillment lease reports InProgress with no token, and the caller should
                // not run fulfillment itself.
                if (record.FulfillmentToken is not null &&
                    record.FulfillmentExpiresAt is { } existing &&
                    existing > now)
                    return new FulfillmentClaim(FulfillmentClaimStatus.InProgress, ToOrder(record));

                var expiresAt = now + lease;
                if (record.FulfillmentExpiresAt is { } previous && expiresAt <= previous)
                    return FulfillmentClaim.NotClaimed;
                var token = Guid.NewGuid().ToString("N");
                record.FulfillmentToken = token;
                record.FulfillmentExpiresAt = expiresAt;
                record.Version++;
                try
                {
                    await db.SaveChangesAsync(cancellationToken);
                    return new FulfillmentClaim(FulfillmentClaimStatus.Acquired, ToOrder(record), token);
                }
                catch (DbUpdateConcurrencyException) when (attempt < 9) { }
            }
            throw new InvalidOperationException("The ticket order changed while the fulfillment claim was being updated.");
        }

        /// <summary>
        /// Before touching the database, the fulfilled order must be Paid, match orderId and carry
        /// invoiceId as both PaymentId and InvoiceId. Every ticket must belong to this store, order
        /// and event, or the method throws. Lease expiry is checked against DateTimeOffset.UtcNow,
        /// not a caller-supplied time.
        /// </summary>
        public async Task<bool> CompleteFulfillment(string storeId, string orderId, string invoiceId, string claimToken, TicketOrder fulfilledOrder, IReadOnlyCollection<IssuedTicket> tickets, TicketEvent item, CancellationToken cancellationToken = default)
        {
            if (fulfilledOrder.Status != TicketOrderStatus.Paid ||
                fulfilledOrder.Id != orderId ||
                fulfilledOrder.PaymentId != invoiceId ||
                fulfilledOrder.InvoiceId != invoiceId ||
                tickets.Any(value => value.StoreId != storeId || value.OrderId != orderId || value.EventName != item.Name))
                throw new InvalidOperationException("The fulfilled ticket state is inconsistent.");
            for (var attempt = 0; attempt < 10; attempt++)
            {
                await using var db = await _contexts.CreateDbContextAsync(cancellationToken);
                var record = await db.Orders.Include(value => value.Lines).SingleOrDefaultAsync(value => value.StoreId == storeId && value.Id == orderId, cancellationToken);
                if (record is null ||
                    record.FulfillmentToken != claimToken ||
                    record.FulfillmentExpiresAt is null ||
                    record.FulfillmentExpiresAt <= DateTimeOffset.UtcNow ||
                    record.InvoiceId != invoiceId)
                    return false;
                // A repeat completion finds the order already Paid with this invoice and returns
                // true without adding tickets again. Any other non-Pending status returns false.
                if (record.Status != "Pending")
                    return record.Status == "Paid" && record.InvoiceId == invoiceId;
                ApplyOrder(record, fulfilledOrder);
                record.FulfillmentToken = null;
                record.FulfillmentExpiresAt = null;
                record.Version++;
                // Ticket rows are keyed by ticket id and store and filled by ApplyTicket. They are
                // saved in the same SaveChanges call as the order update, so a conflict retries
                // both together.
                foreach (var ticket in tickets)
                {
                    var row = new IssuedEventTicketData { Id = ticket.Id, StoreId = storeId };
                    ApplyTicket(row, ticket);
                    db.Tickets.Add(row);
                }
                try { await db.SaveChangesAsync(cancellationToken); return true; }
                catch (DbUpdateConcurrencyException) when (attempt < 9) { }
            }
            throw new InvalidOperationException("The ticket order changed during fulfillment.");
        }

        /// <summary>
        /// Seats held by other orders of the event are counted: ManualReview and Paid whatever
        /// their reservation time, and Pending only while reserved. The record itself and orders
        /// whose payload has ManualReviewReason InvalidTotal are excluded. record.Lines must
        /// already be loaded. Example: capacity 50 with 45 held passes 5 own seats (50 &lt;= 50)
        /// and rejects 6.
        /// </summary>
        private static async Task<bool> HasCapacityForOrder(EventTicketsDbContext db, EventTicketOrderData record, TicketEvent item, DateTimeOffset now, CancellationToken cancellationToken)
        {
            var active = await db.Orders.AsNoTracking()
                .Where(value => value.StoreId == record.StoreId
                    && value.EventName == item.Name
                    && (value.Status == "ManualReview" || value.Status == "Paid" ||
                        (value.Status == "Pending" && value.ReservationExpiresAt > now)))
                .Select(value => new
                {
                    value.Id,
                    value.Payload,
                    Quantities = value.Lines
                        .Select(line => line.Quantity)
                        .ToArray()
                })
                .ToListAsync(cancellationToken);
            // Filtering on the payload happens on the client, so every active order's payload is
            // deserialized.
            var reservedQuantity = active.Where(value => value.Id != record.Id
                    && Deserialize<TicketOrder>(value.Payload)?.ManualReviewReason != TicketManualReviewReason.InvalidTotal)
                .Sum(value => value.Quantities.DefaultIfEmpty(0).Sum());
            return reservedQuantity + record.Lines.Sum(line => line.Quantity) <= item.Capacity;
        }

        /// <summary>
        /// Changes the order object and the record together but does not save; the caller must call
        /// SaveChanges. The delivery lease is not cleared here.
        /// </summary>
        private static void MoveToManualReview(EventTicketsDbContext db, EventTicketOrderData record, TicketOrder order, TicketManualReviewReason reason, DateTimeOffset detectedAt)
        {
            order.Status = TicketOrderStatus.ManualReview;
            order.ManualReviewReason = reason;
            order.ManualReviewAt = detectedAt;
            record.InvoiceCreationToken = null;
            record.InvoiceCreationExpiresAt = null;
            record.FulfillmentToken = null;
            record.FulfillmentExpiresAt = null;
            // Removing the lines drops this order's quantity from every capacity sum. ManualReview
            // orders still match the status filters but add 0. Callers must have loaded
            // record.Lines, as the callers here do with Include. The lines are removed after
            // ApplyOrder, which rebuilds them from the payload.
            var lines = record.Lines.ToList();
            ApplyOrder(record, order);
            db.OrderLines.RemoveRange(lines);
            record.Lines.Clear();
            record.Version++;
        }

        /// <summary>
        /// Mirrors ReleaseInvoiceCreation for the fulfillment lease: a missing order or a
        /// mismatched token leaves the row unchanged.
        /// </summary>
        public async Task ReleaseFulfillment(string storeId, string orderId, string claimToken, CancellationToken cancellationToken = default)
        {
            for (var attempt = 0; attempt < 10; attempt++)
            {
                await using var db = await _contexts.CreateDbContextAsync(cancellationToken);
                var record = await db.Orders.SingleOrDefaultAsync(value => value.StoreId == storeId && value.Id == orderId, cancellationToken);
                if (record is null || !string.Equals(record.FulfillmentToken, claimToken, StringComparison.Ordinal))
                    return;
                record.FulfillmentToken = null;
                record.FulfillmentExpiresAt = null;
                record.Version++;
                try
                {
                    await db.SaveChangesAsync(cancellationToken);
                    return;
                }
                catch (DbUpdateConcurrencyException) when (attempt < 9) { }
            }
            throw new DbUpdateConcurrencyException("The ticket fulfillment claim could not be released.");
        }

        /// <summary>
        /// Only Paid, unreviewed, not-yet-sent orders with a due DeliveryNextAttemptAt can be
        /// claimed. A null next-attempt time means nothing is scheduled and the claim is refused.
        /// </summary>
        public async Task<DeliveryClaim> ClaimDelivery(string storeId, string orderId, DateTimeOffset now, TimeSpan lease, CancellationToken cancellationToken = default)
        {
            if (lease <= TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(nameof(lease));
            for (var attempt = 0; attempt < 10; attempt++)
            {
                await using var db = await _contexts.CreateDbContextAsync(cancellationToken);
                var record = await db.Orders.SingleOrDefaultAsync(value => value.StoreId == storeId && value.Id == orderId, cancellationToken);
                if (record is null ||
                    record.Status != "Paid" ||
                    ToOrder(record).ManualReviewAt is not null ||
                    record.DeliverySent ||
                    record.DeliveryNextAttemptAt is not { } nextAttempt ||
                    nextAttempt > now)
                    return DeliveryClaim.NotClaimed;
                if (record.DeliveryToken is not null &&
                    record.DeliveryTokenExpiresAt is { } existing &&
                    existing > now)
                    return new DeliveryClaim(DeliveryClaimStatus.InProgress, ToOrder(record));
                // The same lease rule as the other claims applies: the new expiry must move past
                // any stored expiry.
                var expiresAt = now + lease;
                if (record.DeliveryTokenExpiresAt is { } previous && expiresAt <= previous)
                    return DeliveryClaim.NotClaimed;
                var token = Guid.NewGuid().ToString("N");
                record.DeliveryToken = token;
                record.DeliveryTokenExpiresAt = expiresAt;
                record.Version++;
                try
                {
                    await db.SaveChangesAsync(cancellationToken);
                    return new DeliveryClaim(DeliveryClaimStatus.Acquired, ToOrder(record), token);
                }
                catch (DbUpdateConcurrencyException) when (attempt < 9) { }
            }
            throw new InvalidOperationException("The ticket order delivery changed while it was being claimed.");
        }

        /// <summary>
        /// Marks the order as sent and leaves no next attempt scheduled.
        /// </summary>
        public async Task<bool> CompleteDelivery(string storeId, string orderId, string claimToken, DateTimeOffset attemptedAt, CancellationToken cancellationToken = default)
        {
            return await FinishDelivery(storeId, orderId, claimToken, attemptedAt, null, true, cancellationToken);
        }

        /// <summary>
        /// Keeps the order unsent and schedules nextAttemptAt, after which ClaimDelivery can pick
        /// it up again.
        /// </summary>
        public async Task<bool> FailDelivery(string storeId, string orderId, string claimToken, DateTimeOffset attemptedAt, DateTimeOffset nextAttemptAt, CancellationToken cancellationToken = default)
        {
            return await FinishDelivery(storeId, orderId, claimToken, attemptedAt, nextAttemptAt, false, cancellationToken);
        }

        /// <summary>
        /// The lease must still be running at attemptedAt, strictly later, or the outcome is
        /// discarded and false is returned. Columns and payload are both updated so that queries on
        /// DeliverySent and DeliveryNextAttemptAt agree with the stored order. DeliveryAttempts
        /// exists only in the payload, so 2 becomes 3.
        /// </summary>
        private async Task<bool> FinishDelivery(string storeId, string orderId, string claimToken, DateTimeOffset attemptedAt, DateTimeOffset? nextAttemptAt, bool sent, CancellationToken cancellationToken)
        {
            for (var attempt = 0; attempt < 10; attempt++)
            {
                await using var db = await _contexts.CreateDbContextAsync(cancellationToken);
                var record = await db.Orders.SingleOrDefaultAsync(value => value.StoreId == storeId && value.Id == orderId, cancellationToken);
                if (record is null || record.DeliveryToken != claimToken || record.DeliveryTokenExpiresAt is null || record.DeliveryTokenExpiresAt <= attemptedAt)
                    return false;
                record.DeliveryToken = null;
                record.DeliveryTokenExpiresAt = null;
                record.DeliverySent = sent;
                record.DeliveryNextAttemptAt = nextAttemptAt;
                var order = ToOrder(record);
                order.DeliverySent = sent;
                order.DeliveryNextAttemptAt = nextAttemptAt;
                order.DeliveryAttempts++;
                order.DeliveryLastAttemptedAt = attemptedAt;
                // The payload is reserialized directly instead of going through ApplyOrder, so
                // only the delivery fields and the lease columns change.
                record.Payload = Serialize(order);
                record.Version++;
                try { await db.SaveChangesAsync(cancellationToken); return true; }
                catch (DbUpdateConcurrencyException) when (attempt < 9) { }
            }
            throw new InvalidOperationException("The ticket order delivery changed while it was being updated.");
        }

        /// <summary>
        /// Active orders are defined as in HasCapacityForOrder, without the InvalidTotal exclusion.
        /// eventIds.Contains becomes an IN filter, and an empty collection yields an empty
        /// dictionary.
        /// </summary>
        public async Task<IReadOnlyDictionary<string, Dictionary<string, int>>> GetReservedCounts(string storeId, IReadOnlyCollection<string> eventIds, DateTimeOffset now, CancellationToken cancellationToken = default)
        {
            await using var db = await _contexts.CreateDbContextAsync(cancellationToken);
            var rows = await db.Orders.AsNoTracking()
                .Where(value => value.StoreId == storeId && eventIds.Contains(value.EventId) &&
                    (value.Status == "ManualReview" || value.Status == "Paid" || (value.Status == "Pending" && value.ReservationExpiresAt > now)))
                .Select(value => new
                {
                    value.EventId,
                    Lines = value.Lines.Select(line => new { line.TicketTypeId, line.Quantity })
                })
                .ToListAsync(cancellationToken);
            // The result maps event id to ticket type id to total quantity. Several lines with the
            // same type are summed, and events with no active orders are absent. Two orders with
            // 2 and 3 seats of one type give 5.
            return rows.GroupBy(row => row.EventId)
                .ToDictionary(group => group.Key,
                    group => group.SelectMany(row => row.Lines).GroupBy(line => line.TicketTypeId)
                        .ToDictionary(line => line.Key, line => line.Sum(value => value.Quantity)));
        }

        public async Task<int> PurgeAbandonedOrders(string storeId, DateTimeOffset now, CancellationToken cancellationToken = default)
        {
            // The retention window is subtracted from now. Orders whose reservation ended before
            // that point, strictly earlier, qualify.
            var cutoff = now.Subtract(AbandonedOrderRetention);
            await using var db = await _contexts.CreateDbContextAsync(cancellationToken);
            // Only orders never linked to an invoice are purged.
            var query = db.Orders.Where(value => value.StoreId == storeId && value.InvoiceId == null &&
                value.ReservationExpiresAt < cutoff &&
                (value.Status == nameof(TicketOrderStatus.Cancelled) || value.Status == nameof(TicketOrderStatus.Pending)));
            // The in-memory provider cannot run ExecuteDeleteAsync, so there rows are loaded with
            // their lines and deleted through change tracking. Both paths return the number of
            // orders removed.
            if (db.Database.ProviderName == "Microsoft.EntityFrameworkCore.InMemory")
            {
                var rows = await query.Include(value => value.Lines).ToListAsync(cancellationToken);
                db.Orders.RemoveRange(rows);
                await db.SaveChangesAsync(cancellationToken);
                return rows.Count;
            }
            return await query.ExecuteDeleteAsync(cancellationToken);
        }

        /// <summary>
        /// Lists invoice-linked orders across all stores that need recovery. These are Pending
        /// orders with no live fulfillment lease, and Paid undelivered orders whose next attempt is
        /// due or unset and have no live delivery lease. take is clamped to 1..100.
        /// </summary>
        public async Task<IReadOnlyList<FulfillmentRecoveryCandidate>> ListRecoverableFulfillments(DateTimeOffset now, int take = 50, CancellationToken cancellationToken = default)
        {
            take = Math.Clamp(take, 1, 100);
            await using var db = await _contexts.CreateDbContextAsync(cancellationToken);
            return await db.Orders.AsNoTracking()
                .Where(value => value.InvoiceId != null &&
                    ((value.Status == nameof(TicketOrderStatus.Pending) &&
                      (value.FulfillmentToken == null || value.FulfillmentExpiresAt == null || value.FulfillmentExpiresAt <= now)) ||
                     (value.Status == nameof(TicketOrderStatus.Paid) &&
                      !value.DeliverySent &&
                      (value.DeliveryNextAttemptAt == null || value.DeliveryNextAttemptAt <= now) &&
                      (value.DeliveryToken == null || value.DeliveryTokenExpiresAt == null || value.DeliveryTokenExpiresAt <= now))))
                .OrderBy(value => value.FulfillmentRecoveryCheckedAt ?? value.CreatedAt)
                .ThenBy(value => value.CreatedAt)
                .ThenBy(value => value.StoreId)
                .ThenBy(value => value.Id)
                .Take(take)
                .Select(value => new FulfillmentRecoveryCandidate(value.StoreId, value.Id, value.InvoiceId))
                .ToListAsync(cancellationToken);
        }

        /// <summary>
        /// There is no retry loop here, so a concurrency conflict propagates to the caller. A
        /// missing order or an invoice mismatch returns false without writing.
        /// </summary>
        public async Task<bool> MarkFulfillmentRecoveryChecked(string storeId, string orderId, string invoiceId, DateTimeOffset checkedAt, CancellationToken cancellationToken = default)
        {
            await using var db = await _contexts.CreateDbContextAsync(cancellationToken);
            var record = await db.Orders.SingleOrDefaultAsync(value => value.StoreId == storeId && value.Id == orderId, cancellationToken);
            if (record is null || record.InvoiceId != invoiceId)
                return false;
            record.FulfillmentRecoveryCheckedAt = checkedAt;
            record.Version++;
            await db.SaveChangesAsync(cancellationToken);
            return true;
        }

        public async Task<IssuedTicket> GetTicket(string storeId, string ticketId, CancellationToken cancellationToken = default)
        {
            await using var db = await _contexts.CreateDbContextAsync(cancellationToken);
            // SingleOrDefaultAsync throws if more than one row matches. Only the payload is read
            // and deserialized.
            var payload = await db.Tickets.AsNoTracking().Where(value => value.StoreId == storeId && value.Id == ticketId).Select(value => value.Payload).SingleOrDefaultAsync(cancellationToken);
            return Deserialize<IssuedTicket>(payload);
        }

        public async Task<IssuedTicket> FindTicketByCodeHash(string storeId, string codeHash, CancellationToken cancellationToken = default)
        {
            await using var db = await _contexts.CreateDbContextAsync(cancellationToken);
            // Two tickets in one store sharing a code hash would make SingleOrDefaultAsync throw
            // instead of picking one.
            var payload = await db.Tickets.AsNoTracking().Where(value => value.StoreId == storeId && value.CodeHash == codeHash).Select(value => value.Payload).SingleOrDefaultAsync(cancellationToken);
            return Deserialize<IssuedTicket>(payload);
        }
    }
}
