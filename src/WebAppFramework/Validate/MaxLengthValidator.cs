/*
 * Passes when Value's text is no longer than Datum: with "5", "hello" passes and "hello!" fails; a
 * negative or non-numeric Datum fails.
 */
using System;

namespace Zalneza.Common.WebAppFramework.Validate
{
    public class MaxLengthValidator : WebAppFramework.Validate.IValidate
    {
        public bool IsValid(string Datum, object Value)
        {
            UInt32 MaxLength;
            return !string.IsNullOrEmpty(Datum) && Value != null && UInt32.TryParse(Datum, out MaxLength) && Value.ToString().Length <= MaxLength;
        }
    }
}
