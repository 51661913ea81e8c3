/*
 * Accepts Value only when both it and Datum parse as booleans, case-insensitively, and are equal;
 * Datum "true" with "True" passes.
 */
namespace Zalneza.Common.WebAppFramework.Validate
{
    public class BooleanValidator : IValidate
    {
        public bool IsValid(string Datum, object Value)
        {
            bool This, Other;

            return
                Value != null &&
                bool.TryParse(Datum, out This) &&
                bool.TryParse(Value.ToString(), out Other) &&
                Other == This;
        }
    }
}
