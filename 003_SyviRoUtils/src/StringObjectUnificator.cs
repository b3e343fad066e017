/*
 * Deduplicates string instances using lock-free bookkeeping. Unify records each candidate in a
 * ring buffer of recent inputs and in a hash-indexed table that keeps one representative string
 * and a count per slot. A repeat that matches its slot's representative returns that stored
 * instance. Once the count reaches QueueThreshold, the string goes into the runtime intern pool,
 * and from then on string.IsInterned returns it directly. Strings leaving the ring buffer
 * decrement their slot, so counts roughly track occurrences among the last QueueBufferCapacity
 * calls.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace SyviRo.Utils;

/// <summary>
/// Возвращает интернированный вариант строки, если достаточно много одинаковых входных строк.
/// 
/// В отличие от String.Intern, до достижения порога использует легковесные методы синхронизации (Interlocked, Volatile)
/// </summary>
public sealed class StringObjectUnificator
{
    private readonly string?[] queueBuffer;
    private int queueHead;
    public readonly int QueueBufferCapacity;
    private readonly int queueBufferIndexMask;

    private readonly int[] histogramCounts;
    private readonly string?[] histogramSlots;
    public readonly int HistogramSlotsCapacity;
    private readonly int histogramSlotsMask;
    public readonly int QueueThreshold;
    public readonly int MinStringLength;
    public readonly int MaxStringLength;

    /// <summary>
    /// Both capacities must be powers of two, because indexes are formed by masking with capacity
    /// minus one; e.g. 16384 gives mask 16383, while 1000 fails the check and throws.
    /// </summary>
    public StringObjectUnificator(int queueBufferCapacity = 16384, int histogramSlotsCapacity = 65536, int queueThreshold = 1000, int minStringLength = 1, int maxStringLength = 200)
    {
        QueueBufferCapacity = queueBufferCapacity;
        queueBufferIndexMask = QueueBufferCapacity - 1;
        if ((QueueBufferCapacity & queueBufferIndexMask) != 0) throw new ArgumentException(nameof(queueBufferCapacity));
        queueBuffer = new string[queueBufferCapacity];

        HistogramSlotsCapacity = histogramSlotsCapacity;
        histogramSlotsMask = HistogramSlotsCapacity - 1;
        if ((HistogramSlotsCapacity & histogramSlotsMask) != 0) throw new ArgumentException(nameof(histogramSlotsCapacity));
        histogramCounts = new int[histogramSlotsCapacity];
        histogramSlots = new string[histogramSlotsCapacity];

        QueueThreshold = queueThreshold;
        MinStringLength = minStringLength;
        MaxStringLength = maxStringLength;
    }

    public string? Unify(string? str)
    {
        string? internedString;
        if (str == null) return null; else if (string.IsNullOrEmpty(str)) return string.Empty; else
        {
            var strLength = str.Length;
            // Strings outside the length range are returned untouched and never counted.
            if (strLength < MinStringLength || strLength > MaxStringLength) return str; else
            {
                if ((internedString = string.IsInterned(str)) != null) return internedString; else
                {
                    // The counter is folded back to the masked index, e.g. 16384 becomes index 0
                    // and queueHead resets to 0. If another thread moved it in between, the
                    // compare fails and a later call masks the larger value instead.
                    var queueHeadWithCrossOver = Interlocked.Increment(ref queueHead);
                    var queueIndex = queueHeadWithCrossOver & queueBufferIndexMask;
                    Interlocked.CompareExchange(ref queueHead, queueIndex, queueHeadWithCrossOver);

                    var collapsedString = queueBuffer[queueIndex];
                    queueBuffer[queueIndex] = str; /* непотокобезопасная операция, но быстрая */

                    if (collapsedString != null)
                    {
                        // Masking the hash with a non-negative mask keeps the slot index
                        // non-negative even for negative hash codes.
                        var histogramIndexNode1 = collapsedString.GetHashCode();
                        var histogramIndexNode2 = histogramIndexNode1 & histogramSlotsMask;

                        var histogramCountValue = Interlocked.Decrement(ref histogramCounts[histogramIndexNode2]);

                        // Clamped to 0 because a different string may have reset the slot to 1, so
                        // decrements from evicted strings can go below zero.
                        if (histogramCountValue < 0) Interlocked.Exchange(ref histogramCounts[histogramIndexNode2], 0);
                    }

                    {
                        var histogramIndexNode1 = str.GetHashCode();
                        var histogramIndexNode2 = histogramIndexNode1 & histogramSlotsMask;

                        var nodeString = histogramSlots[histogramIndexNode2];
                        // A hit hands back the stored instance instead of the caller's, which is
                        // what deduplicates equal strings.
                        if (string.Equals(nodeString, str, StringComparison.Ordinal))
                        {
                            {
                                str = nodeString;

                                var histogramCountValue = Interlocked.Increment(ref histogramCounts[histogramIndexNode2]);

                                /* переключаемся на интернирование */
                                if (histogramCountValue >= QueueThreshold) str = string.Intern(str);
                            }
                        }
                        else
                        {
                            // A different string in the slot is replaced along with its count, and
                            // the newcomer starts at 1.
                            Volatile.Write(ref histogramCounts[histogramIndexNode2], 1);
                            Volatile.Write(ref histogramSlots[histogramIndexNode2], str);
                        }
                    }

                    return str;
                }
            }
        }
    }

    /// <summary>
    /// Returns the pooled instance only if one already exists; unlike string.Intern, it never adds
    /// to the pool.
    /// </summary>
    public static string? InternString(string? str)
    {
        if (str == null) return null;

        var internedString = string.IsInterned(str);
        return internedString ?? str;
    }

    public static void InternString(ref string? str)
    {
        if (str == null) return;

        var internedString = string.IsInterned(str);
        if (internedString != null)
        {
            str = internedString;
        }
    }

    /// <summary>
    /// Replaces each element that has an interned equal, in place; nulls and strings not in the
    /// pool stay as they are.
    /// </summary>
    public static void InternStringList(IList<string?>? strList)
    {
        if (strList == null) return;

        for (int i = 0, l = strList.Count; i < l; i++)
        {
            var str = strList[i];
            if (str != null && string.IsInterned(str) is { } b) strList[i] = b;
        }
    }


}
