/*
 * Adds a date check that accepts only dates strictly later than the fixed lower bound.
 */
using System;
namespace IntegrateVisionMitetoService.Extensions
{
    public static class DateTimeExtensions
    {
        public static bool IsValidDate(this DateTime date)
        {
            return (date > new DateTime(1899, 12, 30) && date <= DateTime.MaxValue);
        }
    }
}
