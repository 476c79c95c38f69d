/*
 * Computes the fourth Thursday of November for a given year.
 */
using System;

namespace Services.Utils
{
    public class ThanksgivingCalculator
    {
        public static DateTime GetThanksgivingDate(int year)
        {
            int month = 11;
            var date = new DateTime(year, month, 1);
            int required = DayOfWeek.Thursday - date.DayOfWeek;
            // Adding 7 keeps the offset in 0–6: a Saturday gives 4−6=−2, which becomes 5, so Nov
            // 6, plus 21 gives Nov 27.
            required = (required + 7) % 7;
            return date.AddDays(required).AddDays(21);
        }
    }
}
