namespace Zalneza.Common.WebAppFramework.Validate
{
    public interface IValidate
    {
        /// <summary>
        /// Datum is the rule's setting that the value is checked against, such as a limit, a
        /// "lower,upper" pair, or an expression or the name of a default one.
        /// </summary>
        bool IsValid(string Datum, object Value);
    }
}
