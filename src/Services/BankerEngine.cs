/*
 * Computes a banker's cash offer from the amounts still on the board, together with the board
 * average, root-mean-square, smallest and largest amount, a generosity percentage and a banker
 * line. CalculateOffer first turns the count of opened cases into a progress value. It then takes
 * either the Mulligan path, which reads a piecewise-linear fraction curve eased by how the average
 * moved since the previous round, or the default path, which applies a progress-driven fraction
 * times a personality multiplier to a blend of average and root-mean-square. Both paths clamp
 * between the smallest remaining amount and a cap, round to cents through RoundForShow, and may
 * pass through ApplyDramaticProveoutBoost. No state is kept between calls; only
 * RollWildcardMultiplier draws randomness.
 */
using System.Security.Cryptography;
using DealOrNoDeal.Models;

namespace DealOrNoDeal.Services;

/// <summary>
/// Computes banker offers locally from the cases still on the board.
/// </summary>
public static class BankerEngine
{
    // Mulligan "closer" curve: progress knots and offer fractions.
    private static readonly double[] MulliganKnotsP = { 0, .25, 0.4583333333333333, .625, .75, 0.8333333333333334, .875, 0.9166666666666666, 0.9583333333333334, 1.0 };
    /// <summary>
    /// Both arrays are read in pairs by index, so they must stay the same length, and the progress
    /// knots must rise from 0 to 1 for the segment search to work; at progress 0.625 the fraction
    /// is exactly 0.2650.
    /// </summary>
    private static readonly double[] MulliganKnotsF = { .12, .1543, .1773, .2650, .3520, .4810, .6000, .6300, .6550, .6750 };

    /// <summary>
    /// Null, empty or whitespace names give false; otherwise any name containing the word in any
    /// letter case matches.
    /// </summary>
    public static bool IsMulliganPreset(string? presetName) =>
        !string.IsNullOrWhiteSpace(presetName) && presetName.Contains("Mulligan", StringComparison.OrdinalIgnoreCase);

    /// <param name="previousRoundExpectedValue">Optional: board average before the last round (for Banker's Closer gentler decay).</param>
    public static BankerCalculationResult CalculateOffer(
        IReadOnlyList<decimal> remainingAmounts,
        int totalCases,
        int currentRound,
        BankerPersonality personality,
        decimal? lastOpenedAmount = null,
        decimal? boardTopPrize = null,
        double? wildcardMultiplier = null,
        decimal? previousRoundExpectedValue = null,
        bool applyDramaticProveoutBoost = false)
    {
        // A null or empty board yields an all-zero result rather than throwing from Min, Max or
        // Average.
        if (remainingAmounts == null || remainingAmounts.Count == 0)
            return new BankerCalculationResult(0, 0, 0, 0, 0, 0, "The board is clear.");

        decimal minRemaining = remainingAmounts.Min();
        decimal maxRemaining = remainingAmounts.Max();
        decimal ev = remainingAmounts.Average();
        // The root-mean-square leans toward big prizes: for amounts 1 and 7 the squares average
        // 25, so root is 5 while the average is 4.
        decimal root = (decimal)Math.Sqrt(remainingAmounts.Average(a => (double)a * (double)a));
        int count = remainingAmounts.Count;

        // Progress: 0 = start, 1 = last case (includes your chosen case).
        int maxOpenings = Math.Max(1, totalCases - 2);
        // With 26 cases and 10 remaining, 16 are opened out of 24 possible, giving progress
        // 0.6667; the clamp keeps progress within 0 to 1 even if count exceeds totalCases.
        double progress = Math.Clamp(totalCases - count, 0, maxOpenings) / (double)maxOpenings;

        // --- Mulligan (Closer) ---------
        if (personality == BankerPersonality.Mulligan)
        {
            decimal topPrizeMul = boardTopPrize ?? maxRemaining;
            decimal rawMul = CalculateMulliganRawOffer(
                remainingAmounts, progress, minRemaining, maxRemaining, ev, previousRoundExpectedValue);
            // Rounding to cents happens before the floor, so the offer never drops below the
            // smallest remaining amount.
            decimal offerMul = Math.Max(minRemaining, RoundForShow(rawMul, maxRemaining));

            if (applyDramaticProveoutBoost)
                offerMul = ApplyDramaticProveoutBoost(offerMul, remainingAmounts, topPrizeMul);

            // When the average is not positive, generosity is reported as 0 instead of dividing by
            // zero.
            double generosityMul = ev > 0 ? (double)(offerMul / ev) * 100 : 0;
            string msgMul = BuildBankerMessage(remainingAmounts, maxRemaining, topPrizeMul, lastOpenedAmount, currentRound, personality);
            return new BankerCalculationResult(
                offerMul,
                Math.Round(ev, 2),
                Math.Round(root, 2),
                minRemaining,
                maxRemaining,
                Math.Round(generosityMul, 1),
                msgMul);
        }

        // --- Personality base fractions (as % of board EV) ---
        double baseFrac = 0.26 + 0.68 * Math.Pow(progress, 1.35);

        // Wildcard uses the supplied multiplier if given, otherwise rolls a new one on every call;
        // any other value behaves like Classic.
        double personalityMul = personality switch
        {
            BankerPersonality.Stingy => 0.84,
            BankerPersonality.Generous => 1.14,
            BankerPersonality.Classic => 1.0,
            BankerPersonality.Wildcard => wildcardMultiplier ?? RollWildcardMultiplier(),
            _ => 1.0,
        };

        // --- Risk blend: the root-mean-square weighs more early in the game ---
        double blendWeight = 0.25 * (1 - progress);
        // At progress 0 the weight is 0.25, so average 4 and root 5 blend to 4.25; at progress 1
        // the blend equals the average.
        decimal blended = ev * (decimal)(1 - blendWeight) + root * (decimal)blendWeight;
        // baseFrac runs from 0.26 at the start to 0.94 at the end; Generous at the end gives
        // 1.0716, which the clamp cuts to 1.05.
        double fraction = Math.Clamp(baseFrac * personalityMul, 0.15, 1.05);
        decimal raw = blended * (decimal)fraction;

        // Never scale past 98% of the top remaining prize.
        if (count > 1 && maxRemaining > minRemaining)
        {
            // The cap is 98% of the largest amount but never below the smallest, so Clamp always
            // gets a valid range.
            decimal cap = Math.Max(minRemaining, maxRemaining * 0.98m);
            raw = Math.Clamp(raw, minRemaining, cap);
        }
        else
        {
            // One case left, or all amounts equal: only the floor applies.
            raw = Math.Max(minRemaining, raw);
        }

        decimal topPrize = boardTopPrize ?? maxRemaining;
        decimal offer = Math.Max(minRemaining, RoundForShow(raw, maxRemaining));
        if (applyDramaticProveoutBoost)
            offer = ApplyDramaticProveoutBoost(offer, remainingAmounts, topPrize);

        // With a non-positive average the chosen fraction stands in as the generosity percentage.
        double generosity = ev > 0 ? (double)(offer / ev) * 100 : fraction * 100;
        string msgDefault = BuildBankerMessage(remainingAmounts, maxRemaining, topPrize, lastOpenedAmount, currentRound, personality);

        return new BankerCalculationResult(
            offer,
            Math.Round(ev, 2),
            Math.Round(root, 2),
            minRemaining,
            maxRemaining,
            Math.Round(generosity, 1),
            msgDefault);
    }

    /// <summary>
    /// Raises the offer while a large prize is still on the board, capped below the expected value and the top case.
    /// </summary>
    public static decimal ApplyDramaticProveoutBoost(decimal baseOffer, IReadOnlyList<decimal> remainingAmounts, decimal boardTopPrize)
    {
        // The boost needs at least two cases and a positive top prize; otherwise the offer passes
        // through unchanged.
        if (remainingAmounts == null || remainingAmounts.Count < 2 || boardTopPrize <= 0)
            return baseOffer;

        decimal min = remainingAmounts.Min();
        decimal max = remainingAmounts.Max();
        // No boost when all amounts are equal or the largest remaining is under half the top
        // prize, though the offer is still floored at the smallest amount.
        if (max <= min || max < boardTopPrize * 0.50m)
            return Math.Max(min, baseOffer);

        decimal ev = remainingAmounts.Average();
        double topRisk = Math.Clamp((double)(max / boardTopPrize), 0.50, 1.0);
        // The factor grows linearly from 1.18 when the largest remaining is half the top prize to
        // 1.25 when it equals it.
        decimal boost = 1.18m + 0.07m * (decimal)((topRisk - 0.50) / 0.50);
        // The cap takes the lower of 90% of the average and 95% of the largest amount, but is
        // lifted to baseOffer, so for a non-negative offer the boost never lowers it.
        decimal cap = Math.Max(baseOffer, Math.Min(ev * 0.90m, max * 0.95m));
        decimal boosted = Math.Min(baseOffer * boost, cap);
        return Math.Max(min, RoundForShow(boosted, max));
    }

    private static decimal CalculateMulliganRawOffer(
        IReadOnlyList<decimal> remainingAmounts,
        double progress,
        decimal min,
        decimal max,
        decimal ev,
        decimal? previousRoundExpectedValue)
    {
        int count = remainingAmounts.Count;
        double p = Math.Clamp(progress, 0, 1);

        double[] f = MulliganKnotsF;
        // The last fraction is the fallback if no segment matches.
        double fraction = f[^1];
        // Finds the first segment whose upper knot reaches p and interpolates; at p 0.5 the
        // segment runs 0.4583 to 0.625, u is 0.25, and the fraction is 0.1773 + 0.25 × 0.0877 ≈
        // 0.1992.
        for (int k = 0; k < MulliganKnotsP.Length - 1; k++)
        {
            if (p <= MulliganKnotsP[k + 1])
            {
                double span = MulliganKnotsP[k + 1] - MulliganKnotsP[k];
                double u = span > 0 ? (p - MulliganKnotsP[k]) / span : 0;
                fraction = f[k] + u * (f[k + 1] - f[k]);
                break;
            }
        }

        // Gentler fall when the last opening did NOT trash the board (EV stable / up).
        double ratio = previousRoundExpectedValue is > 0 && ev > 0
            ? Math.Clamp((double)(ev / previousRoundExpectedValue.Value), 0.5, 1.6)
            : 1.0;
        // The ratio is clamped to 0.5 to 1.6 and softened by the 0.18 power, so the fraction
        // scales between about 0.883 and 1.088; without a previous average the ratio is 1.
        double declineRelief = Math.Pow(ratio, 0.18);
        double adjustedFraction = fraction * declineRelief;

        decimal raw = ev * (decimal)adjustedFraction;

        if (count > 1 && max > min)
        {
            // The Mulligan cap is tighter than the default path: the lower of 80% of the average
            // and 95% of the largest amount.
            decimal cap = Math.Max(min, Math.Min(ev * 0.80m, max * 0.95m));
            raw = Math.Clamp(raw, min, cap);
        }
        else
        {
            raw = Math.Max(min, raw);
        }

        return raw;
    }

    // 0.82 – 1.18 in steps of 0.01 (Wildcard only).
    public static double RollWildcardMultiplier()
    {
        // The upper bound 37 is exclusive, so the draw is 0 to 36.
        return 0.82 + RandomNumberGenerator.GetInt32(0, 37) / 100.0;
    }

    /// <summary>Show banker offers with real pennies — rounded to the cent, never below one cent.</summary>
    public static decimal RoundForShow(decimal rawAmount, decimal scaleMax = 0)
    {
        // Non-positive amounts return 0; 0.005 rounds up to 0.01, and 0.004 rounds to 0.00 before
        // being lifted to one cent.
        if (rawAmount <= 0) return 0;
        decimal cents = Math.Round(rawAmount, 2, MidpointRounding.AwayFromZero);
        return Math.Max(0.01m, cents);
    }

    private static string BuildBankerMessage(
        IReadOnlyList<decimal> remaining,
        decimal maxRemaining,
        decimal boardTopPrize,
        decimal? lastOpenedAmount,
        int round,
        BankerPersonality personality)
    {
        // Messages are checked in priority order: top prize just opened, two cases left, top prize
        // alive from round 4, then the personality line.
        if (lastOpenedAmount is > 0 && boardTopPrize > 0 && lastOpenedAmount.Value >= boardTopPrize)
            return "Ouch! The top prize is gone. Take this lifeline while it's still on the table.";

        if (remaining.Count == 2)
            return "Two cases left — fifty-fifty odds. Lock in guaranteed money or gamble it all!";

        // The top prize counts as alive when the largest remaining amount reaches it.
        bool topStillAlive = maxRemaining >= boardTopPrize && boardTopPrize > 0;

        if (topStillAlive && round >= 4)
            return "The grand prize is STILL on the board! I'm putting serious money up to buy your case.";

        return personality switch
        {
            BankerPersonality.Stingy => "You'll have to earn every dollar tonight. Take it or keep opening cases!",
            BankerPersonality.Generous => "I'm feeling generous tonight — walk away a guaranteed winner right now!",
            BankerPersonality.Wildcard => "Feeling lucky? Let's shake things up with a bold offer.",
            BankerPersonality.Mulligan => topStillAlive
                ? "The big money is still hiding out there — take the guaranteed cash or press your luck?"
                : "Every case changes the odds. Will you take the money or play on?",
            _ => topStillAlive
                ? "Strong board so far. Will you play it safe or risk it for the top prize?"
                : "The board is tightening up. Deal... or No Deal?",
        };
    }
}
