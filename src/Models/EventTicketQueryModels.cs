/*
 * Immutable records for scanner lookup, check-in, check-out and generic action requests, plus the
 * CheckInResult sent back; optional members take null, false or zero when omitted.
 */
namespace BTCPayServer.Plugins.TalleTo.EventTickets.Models;

public sealed record ScannerLookupRequest(string Code);

public sealed record ScannerCheckInRequest(
    string Code,
    string Gate,
    bool? IdCheckConfirmed = null,
    string OperationId = null);

public sealed record ScannerCheckOutRequest(
    string Code,
    string Gate,
    string OperationId = null);

/// <summary>
/// The ID flag here is named IdConfirmed, while ScannerCheckInRequest calls it IdCheckConfirmed.
/// </summary>
public sealed record ScannerActionRequest(
    string Code,
    string Gate,
    string Action,
    bool? IdConfirmed = null,
    string OperationId = null);

/// <summary>
/// Only Success through Message are required; a result built without the rest reports zero counts,
/// not inside and no last gate.
/// </summary>
public sealed record CheckInResult(
    bool Success,
    string Status,
    string TicketId,
    string Attendee,
    string TicketType,
    DateTimeOffset? CheckedInAt,
    string Message,
    DateTimeOffset? CheckedOutAt = null,
    bool IsInside = false,
    bool RequireIdCheck = false,
    long EntranceCount = 0,
    long IdConfirmedCount = 0,
    long IdRejectedCount = 0,
    string LastGate = null);
