/*
 * Turns decimal amounts into strings with a currency prefix, always using invariant-culture digit
 * grouping. FormatWithLabel builds on Format and can add a custom label.
 */
using System;
using System.Globalization;

namespace DealOrNoDeal.Models
{
    /// <summary>Money formatting with a configurable currency prefix.</summary>
    public static class CurrencyFormatter
    {
        public static string Format(decimal amount, string currencySymbol = "$")
        {
            // A null, empty or whitespace symbol falls back to "$". Any other symbol is trimmed,
            // so " € " becomes "€".
            string sym = string.IsNullOrWhiteSpace(currencySymbol) ? "$" : currencySymbol.Trim();
            // Whole amounts drop the decimals: 1795m gives "$1,795", while 0.5m gives "$0.50".
            if (amount == Math.Truncate(amount))
                return sym + amount.ToString("N0", CultureInfo.InvariantCulture);
            return sym + amount.ToString("N2", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Always shows two decimals, even for whole amounts: 1795m gives "$1,795.00".
        /// </summary>
        public static string FormatOffer(decimal amount, string currencySymbol = "$")
        {
            string sym = string.IsNullOrWhiteSpace(currencySymbol) ? "$" : currencySymbol.Trim();
            return sym + amount.ToString("N2", CultureInfo.InvariantCulture);
        }

        public static string FormatWithLabel(decimal amount, string? customLabel, string currencySymbol = "$")
        {
            string main = Format(amount, currencySymbol);
            if (string.IsNullOrWhiteSpace(customLabel))
                return main;
            // A zero or negative amount with a label shows only the label. For example, 0m with
            // "Car" gives "Car", while 1000m with "Car" gives "$1,000 (Car)".
            if (amount <= 0m)
                return customLabel.Trim();
            return $"{main} ({customLabel.Trim()})";
        }
    }
}
