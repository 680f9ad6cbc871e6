/*
 * Declares the result records returned by claim operations on order rows, plus the PostgreSQL DDL
 * for the plugin's own schema. The DDL creates three tables, Orders, OrderLines and Tickets,
 * together with their indexes. Every statement uses IF NOT EXISTS, so the script can run on each
 * start without error. On a table that already exists, it leaves the columns as they are.
 */
using BTCPayServer.Data;
using BTCPayServer.Plugins.TalleTo.EventTickets.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System;
using System.Data.Common;

namespace BTCPayServer.Plugins.TalleTo.EventTickets.Data;

/// <summary>
/// Pairs a claim status with the order it refers to; Token is optional and stays null when no token
/// accompanies the result.
/// </summary>
public sealed record InvoiceCreationClaim(
    InvoiceCreationClaimStatus Status,
    TicketOrder Order,
    string? Token = null)
{
    /// <summary>
    /// Shared sentinel with Unavailable status and no order; records compare by value, so any
    /// result with the same status, order and token equals it.
    /// </summary>
    public static readonly InvoiceCreationClaim NotClaimed = new(InvoiceCreationClaimStatus.Unavailable, null);
}

/// <summary>
/// Same shape as InvoiceCreationClaim, with its own status enum.
/// </summary>
public sealed record FulfillmentClaim(
    FulfillmentClaimStatus Status,
    TicketOrder Order,
    string? Token = null)
{
    public static readonly FulfillmentClaim NotClaimed = new(FulfillmentClaimStatus.Unavailable, null);
}

/// <summary>
/// Same shape again, with the delivery status enum.
/// </summary>
public sealed record DeliveryClaim(
    DeliveryClaimStatus Status,
    TicketOrder Order,
    string? Token = null)
{
    public static readonly DeliveryClaim NotClaimed = new(DeliveryClaimStatus.Unavailable, null);
}

// Only pending orders with a stored invoice are candidates.  Reservation status
// intentionally plays no part: an invoice can settle after the seats were freed.
public sealed record FulfillmentRecoveryCandidate(
    string StoreId,
    string OrderId,
    string InvoiceId);

/// <summary>
/// Holds the DDL as a single string; the schema name contains dots, so every reference to it must
/// stay double-quoted.
/// </summary>
public static class EventTicketRecordsSchema
{
    /// <summary>
    /// Orders and Tickets key on (StoreId, Id), so equal ids may exist in different stores.
    /// numeric(20,8) allows 12 integer and 8 fractional digits. IX_Orders_FulfillmentRecovery is
    /// partial, covering only pending orders with an invoice, and sorts never-checked rows by
    /// CreatedAt through COALESCE. Deleting an order cascades to its OrderLines. The unique index
    /// on (StoreId, CodeHash) rejects two tickets with the same code hash in one store. Version
    /// columns start at 0.
    /// </summary>
    public static readonly string CreateSql = """
CREATE SCHEMA IF NOT EXISTS "BTCPayServer.Plugins.TalleTo.EventTickets";
CREATE TABLE IF NOT EXISTS "BTCPayServer.Plugins.TalleTo.EventTickets"."Orders" (
    "StoreId" character varying(64) NOT NULL,
    "Id" character varying(128) NOT NULL,
    "EventId" character varying(128) NOT NULL,
    "EventName" character varying(240),
    "InvoiceId" character varying(128),
    "Status" character varying(32) NOT NULL,
    "CreatedAt" timestamp with time zone NOT NULL,
    "ReservationExpiresAt" timestamp with time zone NOT NULL,
    "BuyerEmail" character varying(320),
    "Total" numeric(20,8) NOT NULL,
    "SearchText" text NOT NULL,
    "Payload" text NOT NULL,
    "InvoiceCreationToken" character varying(128),
    "InvoiceCreationExpiresAt" timestamp with time zone,
    "FulfillmentToken" character varying(128),
    "FulfillmentExpiresAt" timestamp with time zone,
    "FulfillmentRecoveryCheckedAt" timestamp with time zone,
    "DeliverySent" boolean NOT NULL DEFAULT false,
    "DeliveryNextAttemptAt" timestamp with time zone,
    "DeliveryToken" character varying(128),
    "DeliveryTokenExpiresAt" timestamp with time zone,
    "Version" bigint NOT NULL DEFAULT 0,
    CONSTRAINT "PK_Orders" PRIMARY KEY ("StoreId", "Id")
);
CREATE INDEX IF NOT EXISTS "IX_Orders_Store_Created"
    ON "BTCPayServer.Plugins.TalleTo.EventTickets"."Orders" ("StoreId", "CreatedAt" DESC);
CREATE INDEX IF NOT EXISTS "IX_Orders_Store_Event_Status_Expiry"
    ON "BTCPayServer.Plugins.TalleTo.EventTickets"."Orders" ("StoreId", "EventId", "Status", "ReservationExpiresAt");
CREATE INDEX IF NOT EXISTS "IX_Orders_Store_Invoice"
    ON "BTCPayServer.Plugins.TalleTo.EventTickets"."Orders" ("StoreId", "InvoiceId");
CREATE INDEX IF NOT EXISTS "IX_Orders_Status_FulfillmentExpiry_Created"
    ON "BTCPayServer.Plugins.TalleTo.EventTickets"."Orders" ("Status", "FulfillmentExpiresAt", "CreatedAt");
CREATE INDEX IF NOT EXISTS "IX_Orders_FulfillmentRecovery"
    ON "BTCPayServer.Plugins.TalleTo.EventTickets"."Orders"
    ((COALESCE("FulfillmentRecoveryCheckedAt", "CreatedAt")), "StoreId", "Id")
    WHERE "Status" = 'Pending' AND "InvoiceId" IS NOT NULL;
CREATE INDEX IF NOT EXISTS "IX_Orders_DeliveryRecovery"
    ON "BTCPayServer.Plugins.TalleTo.EventTickets"."Orders"
    ("Status", "DeliverySent", "DeliveryNextAttemptAt", "DeliveryTokenExpiresAt");

CREATE TABLE IF NOT EXISTS "BTCPayServer.Plugins.TalleTo.EventTickets"."OrderLines" (
    "StoreId" character varying(64) NOT NULL,
    "OrderId" character varying(128) NOT NULL,
    "Position" integer NOT NULL,
    "EventId" character varying(128) NOT NULL,
    "TicketTypeId" character varying(128) NOT NULL,
    "Quantity" integer NOT NULL,
    "UnitPrice" numeric(20,8) NOT NULL,
    CONSTRAINT "PK_OrderLines" PRIMARY KEY ("StoreId", "OrderId", "Position"),
    CONSTRAINT "FK_OrderLines_Orders" FOREIGN KEY ("StoreId", "OrderId")
        REFERENCES "BTCPayServer.Plugins.TalleTo.EventTickets"."Orders" ("StoreId", "Id") ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS "IX_OrderLines_Store_Event_Type"
    ON "BTCPayServer.Plugins.TalleTo.EventTickets"."OrderLines" ("StoreId", "EventId", "TicketTypeId");

CREATE TABLE IF NOT EXISTS "BTCPayServer.Plugins.TalleTo.EventTickets"."Tickets" (
    "StoreId" character varying(64) NOT NULL,
    "Id" character varying(128) NOT NULL,
    "EventId" character varying(128) NOT NULL,
    "TicketTypeId" character varying(128) NOT NULL,
    "OrderId" character varying(128) NOT NULL,
    "CodeHash" character varying(128) NOT NULL,
    "IssuedAt" timestamp with time zone NOT NULL,
    "LastActivityAt" timestamp with time zone NOT NULL,
    "IsInside" boolean NOT NULL,
    "EntranceCount" bigint NOT NULL,
    "SearchText" text NOT NULL,
    "Payload" text NOT NULL,
    "Version" bigint NOT NULL DEFAULT 0,
    CONSTRAINT "PK_Tickets" PRIMARY KEY ("StoreId", "Id")
);
CREATE INDEX IF NOT EXISTS "IX_Tickets_Store_Activity"
    ON "BTCPayServer.Plugins.TalleTo.EventTickets"."Tickets" ("StoreId", "LastActivityAt" DESC);
CREATE INDEX IF NOT EXISTS "IX_Tickets_Store_Event_Issued"
    ON "BTCPayServer.Plugins.TalleTo.EventTickets"."Tickets" ("StoreId", "EventId", "IssuedAt" DESC);
CREATE INDEX IF NOT EXISTS "IX_Tickets_Store_Order"
    ON "BTCPayServer.Plugins.TalleTo.EventTickets"."Tickets" ("StoreId", "OrderId");
CREATE UNIQUE INDEX IF NOT EXISTS "IX_Tickets_Store_CodeHash"
    ON "BTCPayServer.Plugins.TalleTo.EventTickets"."Tickets" ("StoreId", "CodeHash");
""";
}
