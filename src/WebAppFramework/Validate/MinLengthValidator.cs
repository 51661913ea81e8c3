/*
 * Passes when Value's text is at least Datum long; "required" maps here, so Datum "1" rejects
 * empty text.
 */
using System;

namespace Zalneza.Common.WebAppFramework.Validate
{
    public class MinLengthValidator : IValidate
    {
        public bool IsValid(string Datum, object Value)
        {
            UInt32 MinLength;
            return !string.IsNullOrEmpty(Datum) && Value != null && UInt32.TryParse(Datum, out MinLength) && Value.ToString().Length >= MinLength;
        }
    }
}
