using System;

namespace Zalneza.Common.WebAppFramework.Validate
{
    public class RangedValueExclusiveValidator : IValidate
    {
        public bool IsValid(string Datum, object Value)
        {
            if (!string.IsNullOrEmpty(Datum) && Value != null)
            {
                decimal Lower, Upper, Value_;
                string[] Limits = Datum.Split(new char[] { ',' });
                return ((Limits != null) && (Limits.Length == 2) && decimal.TryParse(Limits[0], out Lower) && decimal.TryParse(Limits[1], out Upper) && decimal.TryParse(Value.ToString(), out Value_) && (Value_ > Lower) && (Value_ < Upper));
            }
            return false;
        }
    }
}
