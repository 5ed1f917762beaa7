/*
 * Declares immutable positional records for raffle entries, mutations, draws and receipts; as
 * records they compare by value, and they hold data without behaviour.
 */
using System;

namespace PelleTia.Core;

/// <summary>
/// Callers that omit them get one ticket and zero for amount, purchase and prize order.
/// </summary>
public sealed record RaffleEntryInput(
    Guid ChapterId,
    string Player,
    int Tickets = 1,
    long AmountCopper = 0,
    long PurchaseId = 0,
    int PrizeOrder = 0);

/// <summary>
/// Data and Entry default to null, so a mutation may carry either, both or neither.
/// </summary>
public sealed record RaffleMutation(
    Guid MutationId,
    Guid RaffleId,
    string Action,
    long ExpectedVersion,
    RaffleData? Data = null,
    RaffleEntryInput? Entry = null);

public sealed record RaffleEntry(
    long Id,
    string Player,
    int FirstTicket,
    int TicketCount,
    long AmountCopper,
    string State,
    string RefundState);

public sealed record RaffleDraw(
    int PrizeOrder,
    int Ticket,
    string Player,
    string Delivery,
    long DrawnAt);

public sealed record RaffleReceipt(
    Guid MutationId,
    Guid RaffleId,
    long Version,
    string Message);
