using System.Security.Cryptography;
using BTCPayServer.Plugins.TalleTo.EventTickets.Models;
using Microsoft.AspNetCore.DataProtection;

namespace BTCPayServer.Plugins.TalleTo.EventTickets.Services;

public sealed class TicketCheckoutService
{
    private readonly IDataProtector _protector;

    public TicketCheckoutService(IDataProtectionProvider dataProtection)
    {
        _protector = dataProtection.CreateProtector("TalleTo.EventTickets.OrderAccess");
    }

    /// <summary>
    /// Gives the order a new random access token. Only its hash and a protected copy are kept on
    /// the order; the token itself is returned to the caller.
    /// </summary>
    public string CreateAccessToken(TicketOrder order)
    {
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        order.PublicAccessTokenHash = HashAccessToken(token);
        order.ProtectedPublicAccessToken = _protector.Protect(token);
        return token;
    }

    public static string HashAccessToken(string token) =>
        Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(token)));

    /// <summary>
    /// The order's lines as stored, without empty ones.
    /// </summary>
    public static IReadOnlyList<TicketOrderLine> ResolveStoredLines(TicketOrder order) =>
        (order.Lines ?? []).Where(line => line is not null && line.Quantity > 0).ToList();

    /// <summary>
    /// One line per ticket type of the event (ids compared ignoring case), priced from the event.
    /// A type the event lacks keeps the id and price it was stored with.
    /// </summary>
    public static IReadOnlyList<TicketOrderLine> ResolveLines(TicketOrder order, TicketEvent item) =>
        ResolveStoredLines(order)
            .GroupBy(line => line.TicketTypeId ?? "", StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                var type = item.TicketTypes.FirstOrDefault(value => string.Equals(value.Id, group.Key, StringComparison.OrdinalIgnoreCase));
                return ToOrderLine(type?.Id ?? group.Key, group.Sum(line => line.Quantity), type?.Price ?? group.First().UnitPrice);
            })
            .ToList();

    public static TicketOrderLine ToOrderLine(string ticketTypeId, int quantity, decimal unitPrice) =>
        new() { TicketTypeId = ticketTypeId, Quantity = quantity, UnitPrice = unitPrice };
}
