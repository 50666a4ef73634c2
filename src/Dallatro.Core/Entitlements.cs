using System.Collections.Generic;
using System.Linq;

namespace Dallatro.Core
{
    /// <summary>The catalogue of indicator slugs this build knows, with their display names.</summary>
    public static class Entitlements
    {
        /// <summary>
        /// Lookups compare slugs by exact ordinal equality, so case and hyphens must match. The
        /// checks below scan this list in order.
        /// </summary>
        public static readonly IReadOnlyList<KeyValuePair<string, string>> All = new List<KeyValuePair<string, string>>
        {
            Pair("auto-adx", "Auto ADX"),
            Pair("auto-bollinger-bands", "Auto Bollinger Bands"),
            Pair("auto-cci", "Auto CCI"),
            Pair("auto-demarker", "Auto DeMarker"),
            Pair("auto-ema", "Auto EMA"),
            Pair("auto-fama", "Auto FAMA"),
            Pair("auto-hma", "Auto HMA"),
            Pair("auto-ichimoku", "Auto Ichimoku Cloud"),
            Pair("auto-lwma", "Auto LWMA"),
            Pair("auto-macd", "Auto MACD"),
            Pair("auto-parabolic-sar", "Auto Parabolic SAR"),
            Pair("auto-rsi", "Auto RSI"),
            Pair("auto-sma", "Auto SMA"),
            Pair("auto-smma", "Auto SMMA"),
            Pair("auto-stochastic", "Auto Stochastic"),
        };

        /// <summary>Display name for a slug, or the slug itself when it is not in the catalogue.</summary>
        public static string NameOf(string slug)
        {
            // A slug that is not in the catalogue falls through and is returned unchanged, so
            // callers always get text to show.
            foreach (var entry in All)
                if (entry.Key == slug) return entry.Value;
            return slug;
        }

        /// <summary>The slugs that are not in the catalogue.</summary>
        public static IList<string> Unknown(IEnumerable<string> slugs)
        {
            // Keeps the input order and any duplicates. A null slugs sequence makes Where throw
            // ArgumentNullException.
            return slugs.Where(s => All.All(p => p.Key != s)).ToList();
        }

        private static KeyValuePair<string, string> Pair(string slug, string name)
        {
            return new KeyValuePair<string, string>(slug, name);
        }
    }
}
