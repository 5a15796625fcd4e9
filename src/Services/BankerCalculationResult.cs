/*
 * Immutable result of a banker offer calculation, carrying its supporting statistics.
 */
namespace DealOrNoDeal.Services;

public record BankerCalculationResult(
    decimal SuggestedOffer,
    decimal ExpectedValue,
    decimal RootMeanSquare,
    decimal MinRemaining,
    decimal MaxRemaining,
    double RoundGenerosityFactor,
    string SuggestedMessage);
