/*
 * Tracks how many items one transfer pass may still move. Consume caps each request by this budget
 * and the live count, so Remaining never drops below zero.
 */
using System;

namespace Pathoschild.Stardew.Automate.Framework;

internal sealed class TransferPassBudget
{
    public int Remaining { get; private set; }

    public TransferPassBudget(int initialCount)
    {
        Remaining = Math.Max(0, initialCount);
    }

    public int Available(int liveCount)
    {
        return Math.Min(Remaining, Math.Max(0, liveCount));
    }

    public int Consume(int requested, int liveCount)
    {
        var transferCount = Math.Min(Available(liveCount), Math.Max(0, requested));
        Remaining -= transferCount;
        return transferCount;
    }
}
