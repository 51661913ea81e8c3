/*
 * Matches Value's text against a regular expression chosen by Datum. Datum is first looked up,
 * upper-cased, among the named preset patterns, so "vre_alpha" selects the letters-only pattern; a
 * Datum not found there is used as the pattern itself. Presets are anchored at both ends, whereas
 * a raw pattern matches anywhere in the text unless it anchors itself, so "\d" accepts "a1b". A
 * raw Datum that is not a valid pattern makes Regex throw.
 */
using System;
using System.Collections.Specialized;
using System.Text.RegularExpressions;

namespace Zalneza.Common.WebAppFramework.Validate
{
    public class RegularExpressionValidator : IValidate // A cached validator.
    {
        private NameValueCollection DefaultExpressions;


        public RegularExpressionValidator()
        {
            InitDefaultExpressions();
        }

        ~RegularExpressionValidator()
        {
            if (DefaultExpressions != null)
            {
                DefaultExpressions.Clear();
            }
        }

        private void InitDefaultExpressions()
        {
            DefaultExpressions = new NameValueCollection();
            DefaultExpressions.Add("VRE_BYTE", @"^[01]+$");
            // Digits may be grouped with commas but never doubled: "1,000" and "-12" match, "1,,0"
            // does not.
            DefaultExpressions.Add("VRE_INTEGER", @"^\-?(?!.*,,)\d[\d,]*$");
            DefaultExpressions.Add("VRE_UNSIGNED_INTEGER", @"^(?!.*,,)\d[\d,]*$");
            // Both parts are optional, so "12.5", ".5" and "-3" match, and so does an empty
            // string.
            DefaultExpressions.Add("VRE_FLOAT", @"^\-?(?!.*,,)(\d[\d,]*)?(\.\d*)?$");
            DefaultExpressions.Add("VRE_UNSIGNED_FLOAT", @"^(?!.*,,)(\d[\d,]*)?(\.\d*)?$");
            DefaultExpressions.Add("VRE_URL", @"^[\w\d\=\.\/\?\&\%\:\-]+$");
            DefaultExpressions.Add("VRE_ALPHA", @"^[A-Za-z]+$");
            DefaultExpressions.Add("VRE_ALPHA_NUMERIC", @"^[A-Za-z\d]+$");
            DefaultExpressions.Add("VRE_ALPHA_NUMERIC_OR_LIST", @"^[A-Za-z\d][A-Za-z\d\|]*$");
            DefaultExpressions.Add("VRE_US_POSTAL_CODE", @"^\d{5}(\-\d{4})?$");
            DefaultExpressions.Add("VRE_US_SOCIAL", @"^\d{3}[\- ]?\d{2}[\- ]?\d{4}$");
            DefaultExpressions.Add("VRE_NAME", @"^[A-Za-z \-\.\,\""\']+$");
            DefaultExpressions.Add("VRE_EMAIL", @"^([a-zA-Z0-9_\-\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([a-zA-Z0-9\-]+\.)+))([a-zA-Z]{2,4}|[0-9]{1,3})(\]?)$");
            DefaultExpressions.Add("VRE_EMAIL_LIST", @"^((([a-zA-Z0-9_\-\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([a-zA-Z0-9\-]+\.)+))([a-zA-Z]{2,4}|[0-9]{1,3})(\]?))(\s*\,\s*)*)+$");
            DefaultExpressions.Add("VRE_TEXT_IDENTITY", @"^[\w\-\:]+$");
            DefaultExpressions.Add("VRE_HTML_HEX_COLOR", @"^#(([0-9A-Fa-f]{3})|([0-9A-Fa-f]{6}))$");
            DefaultExpressions.Add("VRE_PHONE", @"^\(?\d{3}\)?[- \.]?\d{3}[- \.]?\d{4}$");
            DefaultExpressions.Add("VRE_PHONE_LIST", @"^((\d{3}[- \.]?\d{3}[- \.]?\d{4})(\s*\,\s*)*)+$");
            DefaultExpressions.Add("VRE_IP_V4_ADDRESS", @"^[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}$");
        }

        public bool IsValid(string Datum, object Value)
        {
            if (!string.IsNullOrEmpty(Datum) && Value != null)
            {
                // A preset name wins over a raw pattern that happens to equal it; an unknown name
                // leaves Datum as the pattern.
                if (!String.IsNullOrEmpty(DefaultExpressions[Datum.ToUpper()]))
                {
                    Datum = DefaultExpressions[Datum.ToUpper()];
                }

                // We try to external regular expression and returns IsMatch
                return Regex.IsMatch(Value.ToString(), Datum);
            }
            return false;

        }

    }
}
