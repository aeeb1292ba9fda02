using System;

namespace Common.Support.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// The Guid that the text spells, or Guid.Empty where it spells none.
        /// </summary>
        public static Guid ToGuid(this string value) => Guid.TryParse(value, out var result) ? result : Guid.Empty;
    }
}
