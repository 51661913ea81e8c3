/*
 * Ignores Datum; Value passes when its text parses as a date under the current culture.
 */
using System;

namespace Zalneza.Common.WebAppFramework.Validate
{
    public class DateValidator : IValidate
    {
        public bool IsValid(string Datum, object Value)
        {
            DateTime OtherDateTime;
            return Value != null && DateTime.TryParse(Value.ToString(), out OtherDateTime);
        }
    }
}
