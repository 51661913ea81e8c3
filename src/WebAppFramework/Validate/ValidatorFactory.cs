using System;

namespace Zalneza.Common.WebAppFramework.Validate
{
    public sealed class ValidatorFactory
    {
        private static ValidatorFactory Instance;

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

        public IValidate AcquireValidator(string Type)
        {
            IValidate IValidate = null;
            Type = !String.IsNullOrEmpty(Type) ? Type : string.Empty;
            switch (Type.ToLower())
            {
                case "expression":
                    {
                        if (CachedRegularExpressionValidator == null)
                        {
                            CachedRegularExpressionValidator = new RegularExpressionValidator();
                        }
                        IValidate = CachedRegularExpressionValidator;
                        break;
                    }
                case "required":
                case "min-length":
                    {
                        IValidate = new MinLengthValidator();
                        break;
                    }
                case "max-length":
                    {
                        IValidate = new MaxLengthValidator();
                        break;
                    }
                case "min-value":
                case "min-value-inclusive":
                    {
                        IValidate = new MinValueInclusiveValidator();
                        break;
                    }
                case "min-value-exclusive":
                    {
                        IValidate = new MinValueExclusiveValidator();
                        break;
                    }
                case "max-value":
                case "max-value-inclusive":
                    {
                        IValidate = new MaxValueInclusiveValidator();
                        break;
                    }
                case "max-value-exclusive":
                    {
                        IValidate = new MaxValueExclusiveValidator();
                        break;
                    }
                case "ranged-length":
                case "ranged-length-inclusive":
                    {
                        IValidate = new RangedLengthInclusiveValidator();
                        break;
                    }
                case "ranged-length-exclusive":
                    {
                        IValidate = new RangedLengthExclusiveValidator();
                        break;
                    }
                case "ranged-value":
                case "ranged-value-inclusive":
                    {
                        IValidate = new RangedValueInclusiveValidator();
                        break;
                    }
                case "ranged-value-exclusive":
                    {
                        IValidate = new RangedValueExclusiveValidator();
                        break;
                    }
                case "date":
                case "datetime":
                    {
                        IValidate = new DateValidator();
                        break;
                    }
                case "bool":
                case "boolean":
                    {
                        IValidate = new BooleanValidator();
                        break;
                    }

                default:
                    {
                        // You cannot do any type of default since we can have user specified validation that actually works off the expression type.
                        break;
                    }
            }
            if (IValidate == null || IValidate == null)
            {
                throw new ArgumentException(string.Format(@"{0} could not locate an interface based on the type ({1}) specified.", this.GetType().Name, Type), Type);
            }
            return IValidate;
        }
    }
}
