/*
 * Numeric upper bound including the limit: with Datum "10", 10 passes and 10.01 fails; non-numeric
 * input fails.
 */
namespace Zalneza.Common.WebAppFramework.Validate
{
    public class MaxValueInclusiveValidator : IValidate
    {
        public bool IsValid(string Datum, object Value)
        {
            decimal This, Other;
            return
                !string.IsNullOrEmpty(Datum) &&
                Value != null &&
                decimal.TryParse(Datum, out This) &&
                decimal.TryParse(Value.ToString(), out Other) &&
                Other <= This;
        }
    }
}
