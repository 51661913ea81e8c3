namespace Zalneza.Common.WebAppFramework.Validate
{
    public interface IValidate
    {
        /// <summary>
        /// Datum names the kind of check applied to the value.
        /// </summary>
        bool IsValid(string Datum, object Value);
    }
}
