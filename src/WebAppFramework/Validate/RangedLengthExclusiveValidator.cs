/*
 * Datum holds "lower,upper" and Value's text length must lie strictly between them: "2,5" accepts
 * lengths 3 and 4 only. Any other number of parts fails.
 */
using System;

namespace Zalneza.Common.WebAppFramework.Validate
{
    public class RangedLengthExclusiveValidator : IValidate
    {
        public bool IsValid(string Datum, object Value)
        {
            if (!string.IsNullOrEmpty(Datum) && Value != null)
            {
                decimal Lower, Upper;
                string[] Limits = Datum.Split(new char[] { ',' });
                return ((Limits != null) && (Limits.Length == 2) && decimal.TryParse(Limits[0], out Lower) && decimal.TryParse(Limits[1], out Upper) && (Value.ToString().Length > Lower) && (Value.ToString().Length < Upper));
            }
            return false;
        }
    }
}
