using System;

namespace LormeDor.Front.ChoiceQr.Services.Helpers;

public static class MathHelper
{
    /// <summary>
    ///     Converts value in decimal notation to decimal
    ///     from "530" to "5,3"
    /// </summary>
    /// <param name="decimalNotation">Decimal notation as integer</param>
    public static decimal ConvertToDecimal(int decimalNotation) => 
        (decimal) decimalNotation / 100;

    /// <summary>
    /// Result is not rounded; only ApplyPercent rounds.
    /// </summary>
    public static decimal GetPercent(decimal lowerValue, decimal higherValue) => 
        lowerValue / higherValue * 100;

    /// <summary>
    /// Rounds to two places with Math.Round's default banker's rounding: 2.345 becomes 2.34.
    /// </summary>
    public static decimal ApplyPercent(decimal value, decimal percent) => 
        Round(percent / 100 * value);

    private static decimal Round(decimal value) => Math.Round(value, 2);
}
