/*
 * Creates ticket orders only when every requested ticket type still has room, and records ticket
 * check-ins. TrySaveOrderAsync runs each attempt in a fresh context and a transaction from
 * BeginSerializable. It sums the quantities already held for each ticket type and inserts the
 * order only if every line fits; conflicting writes are retried. RecordCheckInAsync adds a
 * check-in row unless one already exists for that ticket, marks the stored ticket payload as
 * checked in, and saves both in one SaveChanges call.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BTCPayServer.Plugins.TalleTo.EventTickets.Attendance;
using BTCPayServer.Plugins.TalleTo.EventTickets.Models;
using BTCPayServer.Plugins.TalleTo.EventTickets.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace BTCPayServer.Plugins.TalleTo.EventTickets.Data
{
    public sealed partial class EventTicketRecordStore
    {
        public async Task<bool> TrySaveOrderAsync(string storeId, TicketEvent item, TicketOrder order, CancellationToken cancellationToken)
        {
            // Each attempt gets a new context and transaction, so a retry never reuses entities
            // tracked by a failed attempt.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                // One timestamp per attempt, so every line's reservation check compares against
                // the same instant.
                DateTimeOffset capacityNow = DateTimeOffset.UtcNow;
                await using var ctx = await _contexts.CreateDbContextAsync(cancellationToken);
                await using var tx = await BeginSerializable(ctx, cancellationToken);
                // A unique violation returns false without retrying. Other update, concurrency and
                // serialization failures retry while attempt is below 4; on the fifth attempt they
                // propagate to the caller.
                try
                {
                    foreach (var line in TicketCheckoutService.ResolveLines(order, item))
                    {
                        var type = item.TicketTypes.FirstOrDefault(t => t.Id == line.TicketTypeId);
                        // One bad line rejects the whole order; with MaxPerOrder 4, a quantity of
                        // 0 or 5 returns false.
                        if (type is null || line.Quantity < 1 || line.Quantity > type.MaxPerOrder)
                            return false;

                        // Counts held seats for this type: lines from Paid orders, and from
                        // Pending orders whose reservation is unexpired or whose invoice is still
                        // inside its creation window. The int? cast makes an empty sum null, which
                        // becomes 0.
                        var reserved = await (
                            from storedLine in ctx.OrderLines
                            join storedOrder in ctx.Orders
                                on new { storedLine.StoreId, storedLine.OrderId }
                                equals new { storedOrder.StoreId, OrderId = storedOrder.Id }
                            where storedOrder.StoreId == storeId
                                  && storedLine.EventId == item.Id
                                  && storedLine.TicketTypeId == type.Id
                                  && (storedOrder.Status == "Paid"
                                      || storedOrder.Status == "Pending"
                                      && (storedOrder.ReservationExpiresAt > capacityNow
                                          || storedOrder.InvoiceId == null && storedOrder.InvoiceCreationToken != null && storedOrder.InvoiceCreationExpiresAt > capacityNow))
                            select (int?)storedLine.Quantity)
                            .SumAsync(cancellationToken) ?? 0;
                        // A capacity of 0 or less means no limit. Capacity 100, reserved 98 and
                        // quantity 3 gives 101, so the order is rejected.
                        if (type.Capacity > 0 && reserved + line.Quantity > type.Capacity)
                            return false;
                    }

                    var data = new EventTicketOrderData { StoreId = storeId, Id = order.Id };
                    ApplyOrder(data, order, item.Name);
                    ctx.Orders.Add(data);
                    await ctx.SaveChangesAsync(cancellationToken);
                    // Commit only when a transaction was actually opened.
                    if (tx is not null)
                        await tx.CommitAsync(cancellationToken);
                    return true;
                }
                catch (DbUpdateException ex) when (IsUniqueViolation(ex)) { return false; }
                catch (DbUpdateConcurrencyException) when (attempt < 4) { continue; }
                catch (DbUpdateException) when (attempt < 4) { continue; }
                catch (PostgresException ex) when (attempt < 4 && ex.SqlState == "40001") { continue; }
                catch (Exception ex) when (attempt < 4 && IsSerializationFailure(ex)) { continue; }
            }

            throw new DbUpdateConcurrencyException("The ticket inventory changed repeatedly while the order was being created.");
        }

        public async Task<bool> RecordCheckInAsync(string storeId, IssuedTicket ticket, CancellationToken cancellationToken)
        {
            await using var ctx = await _contexts.CreateDbContextAsync(cancellationToken);
            // A repeated scan of the same ticket returns false instead of adding a second check-in
            // row.
            var duplicate = await ctx.CheckIns.AnyAsync(
                c => c.StoreId == storeId && c.OrderId == ticket.OrderId && c.TicketId == ticket.Id,
                cancellationToken);
            if (duplicate) return false;
            // Keeps the ticket's own check-in time when set, otherwise uses the current UTC time.
            ctx.CheckIns.Add(new EventTicketCheckInData { Id = Guid.NewGuid().ToString("N"), StoreId = storeId, OrderId = ticket.OrderId, TicketId = ticket.Id, CheckedInAt = (ticket.CheckedInAt ?? DateTimeOffset.UtcNow) });
            var ticketData = await ctx.Tickets.FirstOrDefaultAsync(
                t => t.StoreId == storeId && t.OrderId == ticket.OrderId && t.Id == ticket.Id,
                cancellationToken);
            // The check-in is saved even if the ticket row is missing. The status lives in the
            // ticket's payload.
            if (ticketData is not null && Deserialize<IssuedTicket>(ticketData.Payload) is { } stored)
            {
                // Changes the deserialized copy, then writes it back into the tracked row, so the
                // status saves together with the check-in.
                stored.Status = TicketStatus.CheckedIn;
                ApplyTicket(ticketData, stored);
            }
            try
            {
                await ctx.SaveChangesAsync(cancellationToken);
                return true;
            }
            catch (DbUpdateException)
            {
                // Any update failure, including on the ticket row, discards both changes and
                // reports false.
                return false;
            }
        }
    }
}
