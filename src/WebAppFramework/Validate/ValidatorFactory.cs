/*
 * Maps validation type names to validator objects through one lazily created factory instance. The
 * name is lower-cased before matching, several aliases share one validator, and an unknown name
 * throws ArgumentException. Expression validators are created once and then shared by every caller
 * of this factory; all other kinds are new on each request.
 */
using System;

namespace Zalneza.Common.WebAppFramework.Validate
{
    public sealed class ValidatorFactory
    {
        private static ValidatorFactory Instance;

        /// <summary>
        /// Shared so the preset table is built once; every "expression" request returns this same
        /// object.
        /// </summary>
        private IValidate CachedRegularExpressionValidator;


        private ValidatorFactory()
        { }

        public static ValidatorFactory DefaultInstance()
        {
            if (ValidatorFactory.Instance == null)
            {
                ValidatorFactory.Instance = new ValidatorFactory();
            }
            return ValidatorFactory.Instance;
        }

        /// <summary>
        /// Null or empty Type becomes empty and falls to the default branch, so it throws like any
        /// unknown name; "Min-Value" lowers to "min-value" and yields the inclusive minimum
        /// validator.
        /// </summary>
        public IValidate AcquireValidator(string Type)
        {
            IValidate AValidator = null;
            Type = !String.IsNullOrEmpty(Type) ? Type : string.Empty;
            switch (Type.ToLower())
            {
                case "expression":
                    {
                        if (CachedRegularExpressionValidator == null)
                        {
                            CachedRegularExpressionValidator = new RegularExpressionValidator();
                        }
                        AValidator = CachedRegularExpressionValidator;
                        break;
                    }
                // "required" checks minimum length, so the rule's Datum must carry the length,
                // usually "1".
                case "required":
                case "min-length":
                    {
                        AValidator = new MinLengthValidator();
                        break;
                    }
                case "max-length":
                    {
                        AValidator = new MaxLengthValidator();
                        break;
                    }
                // The unqualified value and range names mean the inclusive forms.
                case "min-value":
                case "min-value-inclusive":
                    {
                        AValidator = new MinValueInclusiveValidator();
                        break;
                    }
                case "min-value-exclusive":
                    {
                        AValidator = new MinValueExclusiveValidator();
                        break;
                    }
                case "max-value":
                case "max-value-inclusive":
                    {
                        AValidator = new MaxValueInclusiveValidator();
                        break;
                    }
                case "max-value-exclusive":
                    {
                        AValidator = new MaxValueExclusiveValidator();
                        break;
                    }
                case "ranged-length":
                case "ranged-length-inclusive":
                    {
                        AValidator = new RangedLengthInclusiveValidator();
                        break;
                    }
                case "ranged-length-exclusive":
                    {
                        AValidator = new RangedLengthExclusiveValidator();
                        break;
                    }
                case "ranged-value":
                case "ranged-value-inclusive":
                    {
                        AValidator = new RangedValueInclusiveValidator();
                        break;
                    }
                case "ranged-value-exclusive":
                    {
                        AValidator = new RangedValueExclusiveValidator();
                        break;
                    }
                case "date":
                case "datetime":
                    {
                        AValidator = new DateValidator();
                        break;
                    }
                case "bool":
                case "boolean":
                    {
                        AValidator = new BooleanValidator();
                        break;
                    }

                default:
                    {
                        // You cannot do any type of default since we can have user specified validation that actually works off the expression type.
                        break;
                    }
            }
            if (AValidator == null)
            {
                // The exception names this factory and the requested type, with the type also
                // passed as the parameter name.
                throw new ArgumentException(string.Format(@"{0} could not locate an interface based on the type ({1}) specified.", this.GetType().Name, Type), Type);
            }
            return AValidator;
        }
    }
}
