/*
 * Marks a pending ticket order as paid and stores its issued tickets, all inside one database
 * transaction. The stored order must match the caller's invoice id and claim token. The
 * caller-built paid order and tickets must then agree with the stored order lines. If capacity has
 * run out by then, the order is moved to manual review instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using BTCPayServer.Plugins.TalleTo.EventTickets.Models;

namespace BTCPayServer.Plugins.TalleTo.EventTickets.Data
{
	public sealed partial class EventTicketRecordStore
	{
		public async Task<bool> TryFulfillPaidOrderAsync(
			string storeId,
			string orderId,
			string invoiceId,
			string claimToken,
			IReadOnlyCollection<IssuedTicket> tickets,
			TicketOrder fulfilledOrder,
			TicketEvent item,
			CancellationToken cancellationToken)
		{
			await using var db = await _contexts.CreateDbContextAsync(cancellationToken);
			// The transaction may be null, so each commit below is guarded.
			await using var transaction = await BeginSerializable(db, cancellationToken);
			var record = await db.Orders
				.Include(value => value.Lines)
				.SingleOrDefaultAsync(value => value.StoreId == storeId && value.Id == orderId, cancellationToken);
			// An unknown order or a mismatched invoice id or claim token returns false without
			// writing anything.
			if (record == null ||
				!string.Equals(record.InvoiceId, invoiceId, StringComparison.Ordinal) ||
				!string.Equals(record.FulfillmentToken, claimToken, StringComparison.Ordinal))
				return false;
			var existingOrder = DeserializeOrder(record.Payload, record.Status, record.InvoiceId);
			// An order already marked Paid counts as success, while any other status except
			// Pending fails.
			if (existingOrder?.Status == TicketOrderStatus.Paid)
				return true;
			if (existingOrder is null || existingOrder.Status != TicketOrderStatus.Pending)
				return false;
			var suppliedTickets = tickets.ToList();
			// Quantities are summed per ticket type, ignoring case, so lines "GA" x2 and "ga" x1
			// give GA = 3.
			var expected = record.Lines.GroupBy(value => value.TicketTypeId, StringComparer.OrdinalIgnoreCase)
				.ToDictionary(group => group.Key, group => group.Sum(value => value.Quantity), StringComparer.OrdinalIgnoreCase);
			var supplied = suppliedTickets.GroupBy(value => value.TicketTypeId, StringComparer.OrdinalIgnoreCase)
				.ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);
			var suppliedIds = suppliedTickets.Select(value => value.Id).ToHashSet(StringComparer.Ordinal);
			// The total ticket count must equal the summed line quantities. Ticket ids and code
			// hashes must be unique, and per-type counts must match exactly. Each signature must
			// look like 44-character padded Base64, and the order's ticket ids must be the
			// supplied ids.
			if (fulfilledOrder.Status != TicketOrderStatus.Paid ||
				!string.Equals(fulfilledOrder.StoreId, storeId, StringComparison.Ordinal) ||
				!string.Equals(fulfilledOrder.Id, orderId, StringComparison.Ordinal) ||
				!string.Equals(fulfilledOrder.EventId, record.EventId, StringComparison.Ordinal) ||
				!string.Equals(fulfilledOrder.InvoiceId, invoiceId, StringComparison.Ordinal) ||
				suppliedTickets.Count != record.Lines.Sum(value => value.Quantity) ||
				suppliedIds.Count != suppliedTickets.Count ||
				suppliedTickets.Select(value => value.CodeHash).Distinct(StringComparer.Ordinal).Count() != suppliedTickets.Count ||
				suppliedTickets.Any(value => value.FulfillmentSignature.Length != 44 || value.FulfillmentSignature[^1] != '=') ||
				expected.Count != supplied.Count || expected.Any(pair => !supplied.TryGetValue(pair.Key, out int quantity) || quantity != pair.Value) ||
				fulfilledOrder.TicketIds.Count != suppliedIds.Count || fulfilledOrder.TicketIds.Any(id => !suppliedIds.Contains(id)))
				return false;
			// Running out of capacity is not rolled back: the manual-review state is committed,
			// and false is still returned.
			if (!await HasCapacityAsync(record, item, DateTimeOffset.UtcNow, db, cancellationToken))
			{
				MoveToManualReview(db, record, existingOrder, TicketManualReviewReason.CapacityUnavailableAfterPayment, DateTimeOffset.UtcNow);
				await db.SaveChangesAsync(cancellationToken);
				if (transaction != null)
					await transaction.CommitAsync(cancellationToken);
				return false;
			}
			var existing = await db.Tickets
				.Where(value => value.StoreId == storeId && value.OrderId == orderId)
				.ToListAsync(cancellationToken);
			// Tickets left by an earlier attempt must be exactly the supplied set. Otherwise the
			// method returns without committing.
			if (existing.Count > 0)
			{
				if (existing.Count != suppliedTickets.Count || existing.Any(value => !suppliedIds.Contains(value.Id)))
					return false;
			}
			else
			{
				foreach (var ticket in suppliedTickets)
				{
					var row = new IssuedEventTicketData { StoreId = storeId, Id = ticket.Id };
					ApplyTicket(row, ticket);
					db.Tickets.Add(row);
				}
			}
			// The lines are dropped after the paid payload is applied. Both tokens are cleared, so
			// this claim token can't fulfill the order again.
			db.OrderLines.RemoveRange(record.Lines);
			record.Lines.Clear();
			ApplyOrder(record, fulfilledOrder, null);
			record.InvoiceCreationToken = null;
			record.InvoiceCreationExpiresAt = null;
			record.FulfillmentToken = null;
			record.FulfillmentExpiresAt = null;
			// Bumping Version marks the row as changed for readers comparing versions.
			record.Version++;
			await db.SaveChangesAsync(cancellationToken);
			if (transaction != null)
				await transaction.CommitAsync(cancellationToken);
			return true;
		}
	}
}
