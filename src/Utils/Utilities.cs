/*
 * Gathers string helpers used across the program: symmetric encryption, hashing and XOR
 * scrambling, text escaping, regex input filters, phone, tax-id and card formatting, checksum
 * validators, a receipt code generator, database parameter attachment, mail sending, CSV
 * splitting, gzip compression and a holiday test. The default key is read from configuration when
 * the type initializes and is itself decrypted with Decode. The no-key overloads of Encode,
 * Decode, SimpleEncode, SimpleDecode and XOR all use that key. AcquireCardType runs input through
 * IntegerFilter and reads the mask character, so masked card numbers can still be classified. Both
 * mail dispatchers go through SendMessage, which reads SMTP settings from configuration on each
 * call.
 */
#region Namespace Imports
using System;
using System.Configuration;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Net;
using System.Net.Mail;
using System.Data;
using System.Data.SqlClient;
using System.IO.Compression;
using System.Web;
#endregion
namespace Zalneza.Common.Utils
{
    #region Utilities
    public static class Utilities
    {
        #region Fields
        /// <summary>
        /// The configured value is decrypted with the literal "pass.key" as its own pass key. If
        /// the setting is absent or fails to decrypt, Decode returns null and DefaultKey stays null
        /// for the life of the process.
        /// </summary>
        private static string DefaultKey = Decode(ConfigurationManager.AppSettings["pass.key"], "pass.key");

        private static int MIN_PREFIX_OBFUSCATION_CHARS = 13;

        private static int OBFUSCATION_PREFIX_COUNT = 6;

        private static int OBFUSCATION_SUFFIX_COUNT = 4;

        private static Char OBFUSCATION_CHARACTER = '*';
        #endregion
        #region TripleDES
        public static String Encode(String UnencodedData)
        {
            return Encode(UnencodedData, DefaultKey);
        }

        /// <summary>
        /// The key is the 16-byte MD5 digest of the UTF-8 pass key, and the output is base64 that
        /// is then URL-encoded, so '+', '/' and '=' become percent escapes. Only Decode with the
        /// same pass key reverses it. A null input throws at the Length read. The cipher's default
        /// PKCS7 padding always adds at least one block, so 5 bytes of text become 8 cipher bytes
        /// and 8 bytes become 16.
        /// </summary>
        public static String Encode(String UnencodedData, String PassKey)
        {
            //TripleDESCryptoServiceProvider : Symmetric Key Encryption Implementation
            //Key and IV will both be required for Decoding to occur
            var provider = new TripleDESCryptoServiceProvider();
            //Initilization Vector must be 8 bytes
            provider.IV = new byte[8];
            //PassKey based hashing of the key: 128 bits, the 16 byte MD5 hash of the pass key
            provider.Key = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(PassKey));
            //Create Encoded memory buffer
            var MemoryBuffer = new MemoryStream(UnencodedData.Length * 2);
            //CryptoStream object the data as it relates to the provider settings
            var CryptoStream = new CryptoStream(MemoryBuffer, provider.CreateEncryptor(), CryptoStreamMode.Write);
            //Convert to bytes as this is the type of data internally required to encode === Don't change Encoding.UTF8 to Unicode
            var Buffer = Encoding.UTF8.GetBytes(UnencodedData);
            //populate
            CryptoStream.Write(Buffer, 0, Buffer.Length);
            //ensure complete population
            CryptoStream.FlushFinalBlock();
            //Encoded Data variable
            var EncodedData = new Byte[MemoryBuffer.Length];
            //ensure start at start of data bytes
            MemoryBuffer.Position = 0;
            //wite data to buffer
            MemoryBuffer.Read(EncodedData, 0, (int)MemoryBuffer.Length);
            //close process
            CryptoStream.Close();
            //return buffered data encoded as a base 64 string
            return HttpUtility.UrlEncode(Convert.ToBase64String(EncodedData));
        }

        public static String Decode(String EncodedData)
        {
            return Decode(EncodedData, DefaultKey);
        }

        /// <summary>
        /// Undoes Encode step by step: URL-decode, base64-decode, decrypt, then read the result as
        /// UTF-8. URL decoding runs only when a '%' is present, because UrlDecode would also turn
        /// any raw base64 '+' into a space.
        /// </summary>
        public static String Decode(String EncodedData, String PassKey)
        {
            // Everything sits inside the try, so a null input, malformed base64, a wrong pass key
            // (which surfaces as a padding failure) or a null key all end in the null return
            // instead of an exception.
            try
            {
                //Decode encoding as is required
                EncodedData = (EncodedData.IndexOf("%") >= 0) ? HttpUtility.UrlDecode(EncodedData) : EncodedData;
                //TripleDESCryptoServiceProvider
                var provider = new TripleDESCryptoServiceProvider();
                //Initilization Vector must be 8 bytes
                provider.IV = new byte[8];
                //PassKey based hashing of the key: 128 bits, the 16 byte MD5 hash of the pass key
                provider.Key = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(PassKey));
                //convert string data to bytes
                var EncodedBuffer = Convert.FromBase64String(EncodedData);
                //Buffered Data to receive decoded results
                var MemoryBuffer = new MemoryStream(EncodedData.Length);
                //Crypto stream that does the actual decoding
                var CryptoStream = new CryptoStream(MemoryBuffer, provider.CreateDecryptor(), CryptoStreamMode.Write);
                //populate
                CryptoStream.Write(EncodedBuffer, 0, EncodedBuffer.Length);
                //ensure complete population
                CryptoStream.FlushFinalBlock();
                //Decoded Data variable
                var DecodedData = new Byte[MemoryBuffer.Length];
                //ensure start at start of data bytes
                MemoryBuffer.Position = 0;
                //wite data to buffer
                MemoryBuffer.Read(DecodedData, 0, (int)MemoryBuffer.Length);
                //close process
                CryptoStream.Close();
                //return buffered data decoded as string
                return Encoding.UTF8.GetString(DecodedData);
            }
            catch (Exception)
            {
            }
            // Null is the only failure signal, and callers must check for it.
            return null;
        }

        public static string GenerateHash(string Input)
        {
            return GenerateHash(Input, null);
        }

        /// <summary>
        /// Hashes the UTF-16 (Encoding.Unicode) bytes of the input, followed by the salt's text,
        /// with SHA-1, and returns 40 uppercase hex characters. A null or empty input returns an
        /// empty string even when a salt is given.
        /// </summary>
        public static string GenerateHash(string Input, object Salt)
        {
            var Output = string.Empty;
            if (!string.IsNullOrEmpty(Input))
            {
                SHA1 Hasher = new SHA1CryptoServiceProvider();
                byte[] Hash = null;
                // A null salt and a salt whose ToString is empty hash the same bytes, because
                // string.Format appends nothing in either case.
                if (Salt == null)
                {
                    Hash = Hasher.ComputeHash(Encoding.Unicode.GetBytes(Input));
                }
                else
                {
                    // The salt becomes text through string.Format under the current culture, so a
                    // numeric or date salt can produce different bytes on machines with different
                    // culture settings.
                    Hash = Hasher.ComputeHash(Encoding.Unicode.GetBytes(string.Format("{0}{1}", Input, Salt)));
                }
                
                foreach (byte Byte in Hash)
                {
                    // Each of the 20 digest bytes adds exactly two characters; for example, byte
                    // 0x0A becomes "0A".
                    Output += String.Format("{0,2:X2}", Byte);
                }
            }
            return Output;
        }

        /// <summary>
        /// Same shape as GenerateHash, but it hashes the Encoding.Default bytes and emits lowercase
        /// hex. For the same input the two methods do not return matching strings, so stored hashes
        /// must be checked with the method that made them.
        /// </summary>
        public static string SHA1Hash(string Input)
        {
            return SHA1Hash(Input, null);
        }

        public static string SHA1Hash(string Input, object Salt)
        {
            var Output = string.Empty;
            if (!string.IsNullOrEmpty(Input))
            {
                SHA1 Hasher = new SHA1CryptoServiceProvider();
                byte[] Hash = null;
                if (Salt == null)
                {
                    Hash = Hasher.ComputeHash((Encoding.Default.GetBytes(Input)));
                }
                else
                {
                    Hash = Hasher.ComputeHash(Encoding.Default.GetBytes(string.Format("{0}{1}", Input, Salt)));
                }

                // BitConverter gives "AB-CD-...", and removing the dashes and lowercasing yields
                // 40 lowercase hex characters.
                Output = BitConverter.ToString(Hash).Replace("-", "").ToLower();
            }
            return Output;
        }
        #endregion

        #region XOR
        public static String SimpleEncode(String Data)
        {
            return SimpleEncode(Data, DefaultKey);
        }

        /// <summary>
        /// XORs the UTF-8 bytes with the repeating key bytes, then applies base64 and URL encoding.
        /// SimpleDecode reverses this because XOR with the same byte undoes itself: 0x41 ^ 0x20 =
        /// 0x61, and 0x61 ^ 0x20 = 0x41.
        /// </summary>
        public static String SimpleEncode(String Data, String Key)
        {
            return HttpUtility.UrlEncode(Convert.ToBase64String(XOR(Data, Key)));
        }

        public static String SimpleDecode(String Data)
        {
            return SimpleDecode(Data, DefaultKey);
        }

        /// <summary>
        /// Repeats the XOR loop inline, so its key handling must stay in step with XOR. An empty
        /// key gives a zero key length, and the modulo throws DivideByZeroException on the first
        /// data byte.
        /// </summary>
        public static String SimpleDecode(String Data, String Key)
        {
            // Unlike Decode, this always URL-decodes first, so it expects the URL-encoded text
            // that SimpleEncode produces.
            byte[] DataBuffer = Convert.FromBase64String(HttpUtility.UrlDecode(Data));
            byte[] KeyBuffer = Encoding.UTF8.GetBytes(Key);
            for (int i = 0; (i < DataBuffer.Length); i++)
            {
                // i % KeyBuffer.Length cycles the key; with a 3-byte key, data bytes 0, 3, 6 and
                // so on use key byte 0.
                DataBuffer[i] = (byte)(DataBuffer[i] ^ KeyBuffer[i % KeyBuffer.Length]);
            }
            return Encoding.UTF8.GetString(DataBuffer);
        }

        public static byte[] XOR(string Data)
        {
            return XOR(Data, DefaultKey);
        }

        /// <summary>
        /// Returns the raw XORed bytes with no encoding. The output is as long as the UTF-8 form of
        /// Data, and applying the same key again restores it.
        /// </summary>
        public static byte[] XOR(string Data, string Key)
        {
            byte[] DataBuffer = Encoding.UTF8.GetBytes(Data);
            byte[] KeyBuffer = Encoding.UTF8.GetBytes(Key);
            int KeyLength = KeyBuffer.Length;
            for (int i = 0; (i < DataBuffer.Length); i++)
            {
                DataBuffer[i] = (byte)(DataBuffer[i] ^ KeyBuffer[i % KeyLength]);
            }
            return DataBuffer;
        }
        #endregion

        #region Text Encoders
        /// <summary>
        /// Only doubles single quotes, so O'Neil becomes O''Neil. Null or empty input becomes an
        /// empty string rather than null.
        /// </summary>
        public static String SQLEncode(String Input)
        {
            if ((Input != null) && (Input.Length > 0))
            {
                return Input.Replace(@"'", @"''");
            }
            return "";
        }

        /// <summary>
        /// Replaces the five XML special characters with entity references. Null or empty input
        /// returns an empty string.
        /// </summary>
        public static String XMLEncode(String Input)
        {
            if ((Input != null) && (Input.Length > 0))
            {
                StringBuilder Builder = new StringBuilder();
                Builder.Append(Input);
                // The ampersand must be replaced first; otherwise the '&' inside the entities
                // added below would be escaped again, and '<' would end up as "&amp;lt;".
                Builder.Replace("&", "&amp;");
                Builder.Replace("<", "&lt;");
                Builder.Replace(">", "&gt;");
                Builder.Replace("\"", "&quot;");
                Builder.Replace("\'", "&apos;");
                return Builder.ToString();
            }
            return "";
        }
        #endregion

        #region String Formatters

        /// <summary>
        /// Formats a phone number by its length alone and does not check that the characters are
        /// digits. Because &amp;&amp; binds tighter than ||, the accepted lengths are 7, 10 and 11
        /// to 13; any other length is returned unchanged.
        /// </summary>
        public static string FormatPhone(string Input)
        {
            if (string.IsNullOrEmpty(Input))
            {
                return string.Empty;
            }
            if ((Input.Length == 7) || (Input.Length == 10) || (Input.Length >= 11) && (Input.Length <= 13))
            {
                StringBuilder Output = new StringBuilder();
                if (Input.Length > 10)
                {
                    // Everything before the last 10 characters becomes the country part:
                    // "15551234567" yields "+1 " and leaves "5551234567".
                    Output.AppendFormat("+{0} ", Input.Substring(0, Input.Length - 10));
                    Input = Input.Substring(Input.Length - 10);
                }
                if (Input.Length > 7)
                {
                    Output.AppendFormat("({0}) ", Input.Substring(0, 3));
                    // Input is exactly 10 characters at this point, so this keeps the last 7.
                    // Continuing the example gives "(555) " and "1234567", and the final result is
                    // "+1 (555) 123-4567". A 7-character input skips straight to "555-1234".
                    Input = Input.Substring(Input.Length - 7);
                }
                Output.AppendFormat("{0}-{1}", Input.Substring(0, 3), Input.Substring(3, 4));
                return Output.ToString();
            }
            else
            {
                return Input;
            }
        }

        /// <summary>
        /// A 9-character value becomes two characters, a dash and seven characters, for example
        /// "123456789" to "12-3456789". Any other value, including null, is returned as is.
        /// </summary>
        public static string FormatFEIN(string Input)
        {
            if ((Input != null) && (Input.Length == 9))
            {
                return string.Format("{0}-{1}", Input.Substring(0, 2), Input.Substring(2, 7));
            }
            return Input;
        }

        /// <summary>
        /// Masks an account-style value, keeping its length. Examples: 1 character becomes "*"; 9
        /// characters keep their last 5, as in "****56789"; 16 characters keep the first 6 and last
        /// 4, so "1234567890123456" becomes "123456******3456".
        /// </summary>
        public static string ObfuscateCardOrBankNumber(string Input)
        {
            var Output = Input;
            // Input that already contains '*' is treated as masked and returned untouched, so
            // masking twice does not change the result.
            if (!string.IsNullOrEmpty(Input) && (Input.IndexOf(OBFUSCATION_CHARACTER) < 0))
            {
                // By default we will exclude the entire value
                Output = string.Empty.PadLeft(Input.Length, OBFUSCATION_CHARACTER);
                // if the sample size is greater than one but less than specified minimum number of characters for properly obfuscation
                if ((Input.Length > 1) && (Input.Length < MIN_PREFIX_OBFUSCATION_CHARS))
                {
                    // Show the last half of the value
                    Output = Input.Substring(Input.Length / 2).PadLeft(Input.Length, OBFUSCATION_CHARACTER);
                }
                // if the sample size meets the miniumum number of characters for proper obfuscation
                if (Input.Length >= MIN_PREFIX_OBFUSCATION_CHARS)
                {
                    // Show the first 6 characters and the last 4 characters of the value
                    Output = string.Format(
                        "{0}{1}", 
                        Input.Substring(0, OBFUSCATION_PREFIX_COUNT),
                        Input.Substring(Input.Length - OBFUSCATION_SUFFIX_COUNT).PadLeft(Input.Length - OBFUSCATION_PREFIX_COUNT, OBFUSCATION_CHARACTER));
                }
            }
            return Output;
        }

        /// <summary>
        /// Returns a brand label from the digit count and leading digits, or an empty string when
        /// nothing matches or the input is null or empty.
        /// </summary>
        public static string AcquireCardType(string CardNumber)
        {
            var Output = string.Empty;
            if (!string.IsNullOrEmpty(CardNumber))
            {
                // The masked filter keeps digits, '*' and a leading '-', and drops separators such
                // as spaces or dashes. Stars become '0', so a masked value like "123456******3456"
                // keeps its length and its six-digit prefix for the tests below.
                CardNumber = IntegerFilter(CardNumber, true).Replace(OBFUSCATION_CHARACTER, '0');
                // Input with no digits, such as "abc", filters to empty and yields an empty label.
                if (!string.IsNullOrEmpty(CardNumber))
                {
                    var Length = CardNumber.Length;
                    // The branches are checked in order and the first match wins. Prefixes that
                    // appear in more than one pattern (for example 6304, which is tested at 16 to
                    // 19 digits and again at 12 to 19) take the earlier label whenever the length
                    // allows, and the narrow four-prefix list must stay ahead of the catch-all
                    // leading-4 test.
                    if ((Length == 15) && Regex.IsMatch(CardNumber, @"^(34|37)\d*$"))
                    {
                        Output = "American Express";
                    }
                    else if ((Length == 14) && Regex.IsMatch(CardNumber, @"^(300|301|302|303|304|305)\d*$"))
                    {
                        Output = "Diners Club Carte Blanche";
                    }
                    else if ((Length == 14) && Regex.IsMatch(CardNumber, @"^36\d*$"))
                    {
                        Output = "Mastercard";
                    }
                    else if ((Length == 16) && Regex.IsMatch(CardNumber, @"^(54|55)\d*$"))
                    {
                        Output = "Diners Club";
                    }
                    else if ((Length == 16) && Regex.IsMatch(CardNumber, @"^(6011|65|622|644|545|646|647|648|649)\d*$"))
                    {
                        Output = "Discover Card";
                    }
                    else if ((Length == 16) && Regex.IsMatch(CardNumber, @"^(637|638|639)\d*$"))
                    {
                        Output = "InstaPayment";
                    }
                    else if ((Length == 16) && Regex.IsMatch(CardNumber, @"^(352[8-9]|353|354|355|356|357|358)\d*$"))
                    {
                        Output = "JCB";
                    }
                    else if ((Length >= 16 && Length <= 19) && Regex.IsMatch(CardNumber, @"^(6304|6706|6771|6709)\d*$"))
                    {
                        Output = "Laser";
                    }
                    else if ((Length >= 12 && Length <= 19) && Regex.IsMatch(CardNumber, @"^(5018|5020|5038|6304|6759|6761|6763)\d*$"))
                    {
                        Output = "Maestro";
                    }
                    else if ((Length == 16) && Regex.IsMatch(CardNumber, @"^(51|52|53)\d*$"))
                    {
                        Output = "Mastercard";
                    }
                    else if ((Length == 16 || Length == 18 || Length == 19) && Regex.IsMatch(CardNumber, @"^(6334|6767)\d*$"))
                    {
                        Output = "Solo";
                    }
                    else if ((Length == 16 || Length == 18 || Length == 19) && Regex.IsMatch(CardNumber, @"^(4903|4905|4911|4936|564182|633110|6333|6759)\d*$"))
                    {
                        Output = "Switch";
                    }
                    else if ((Length == 16) && Regex.IsMatch(CardNumber, @"^(4026|417500|4508|4844|4913|4917)\d*$"))
                    {
                        Output = "Visa Electron";
                    }
                    else if ((Length == 16) && Regex.IsMatch(CardNumber, @"^4\d*$"))
                    {
                        Output = "Visa";
                    }
                    else
                    {
                        Output = string.Empty;
                    }
                }
            }
            return Output;
        }
        #region Seccode Generator
        /// <summary>
        /// Builds a string of one check digit, a numeric body and a second check digit. The body is
        /// the yyyyMMdd value mod the whole amount (7 digits when the remainder is under ten
        /// million), then yyyyMMdd mod the cents (2 digits), then ReceiptId mod the day of the
        /// month (2 digits). A zero modulus writes zeros instead.
        /// </summary>
        public static string GenerateReceiptCode(DateTime TransactionDate, decimal Amount, UInt64 ReceiptId)
        {
            var Builder = new StringBuilder();
            // The date parts come out as numbers: yyyyMMdd as an eight-digit integer, the day of
            // the month as the receipt modulus (1 to 31), and the second as the divisor (0 to 59).
            var TransactionDateLong = Int32.Parse(string.Format("{0:yyyyMMdd}", TransactionDate));
            var ReceiptIdModulus = UInt64.Parse(string.Format("{0:dd}", TransactionDate));
            var SecCodeDivisor = decimal.Parse(string.Format("{0:ss}", TransactionDate));
            // Drops the sign and rounds to two decimals, so -12.345 becomes 12.35. An integer part
            // above int.MaxValue makes the cast on the next line throw OverflowException.
            Amount = decimal.Parse(string.Format("{0:0.00}", Math.Abs(Amount)));
            int IntegerDigits = (int)Math.Truncate(Amount);
            var FractionDigits = (int)Math.Truncate((Amount - IntegerDigits) * 100);
            if (IntegerDigits > 0)
            {
                // With an amount of 12.34, the integer part is 12 and the cents are 34, so the
                // first two groups are yyyyMMdd % 12 padded to 7 digits and yyyyMMdd % 34 padded
                // to 2.
                Builder.AppendFormat("{0:0000000}", (TransactionDateLong % IntegerDigits));
            }
            else
            {
                Builder.AppendFormat("{0:0000000}", 0);
            }
            if (FractionDigits > 0)
            {
                Builder.AppendFormat("{0:00}", (TransactionDateLong % FractionDigits));
            }
            else
            {
                Builder.AppendFormat("{0:00}", 0);
            }
            if (ReceiptIdModulus > 0)
            {
                // The remainder is below the day of the month, so it always fits in 2 digits; for
                // example, ReceiptId 100 on day 7 gives 100 % 7 = 2, written as "02".
                Builder.AppendFormat("{0:00}", (ReceiptId % ReceiptIdModulus));
            }
            else
            {
                Builder.AppendFormat("{0:00}", 0);
            }
            char[] Characters = (Builder.ToString().Trim().ToCharArray());
            int Digit = 0;
            var SecCodeSum = (decimal)0;
            foreach (char Character in Characters)
            {
                // TryParse sets Digit to 0 for any character that is not a digit, so such
                // characters add nothing to the sum.
                int.TryParse(Character.ToString(), out Digit);
                SecCodeSum += Digit;
            }
            // When the second is 0 there is no division, and the sum is formatted with one decimal
            // place.
            var SecCode = string.Format("{0:0.0}", SecCodeSum).Trim();
            if (SecCodeDivisor > 0)
            {
                // With a digit sum of 23 and second 5, 23/5 = 4.6, so the check digits below are
                // "4" and "6". A quotient that is a whole number, such as 20/5 = "4", has no '.'.
                SecCode = string.Format("{0}", (SecCodeSum / SecCodeDivisor)).Trim();
            }
            var DecimalPointIndex = SecCode.IndexOf(".");
            var IntLastDigit = "0";
            // When no '.' is found the index is -1, so the leading digit stays "0". The next test
            // still passes, and Substring(0, 1) takes the first character; with "4", the trailing
            // digit becomes "4".
            if (DecimalPointIndex > 0)
            {
                IntLastDigit = SecCode.Substring(DecimalPointIndex - 1, 1);
            }
            var FracFirstDigit = "0";
            if (DecimalPointIndex < SecCode.Length - 1)
            {
                FracFirstDigit = SecCode.Substring(DecimalPointIndex + 1, 1);
            }
            // The result places the last integer digit of the quotient before the body and the
            // first fraction digit after it.
            return string.Format("{0}{1}{2}", IntLastDigit, Builder, FracFirstDigit);
        }
        #endregion
        #endregion

        #region Filters
        /// <summary>
        /// Every filter below uses one pattern: each match captures a run of allowed characters and
        /// then at most one other character, and the replacement keeps only the run, so every
        /// disallowed character is dropped. Here only '0' and '1' survive. A null input makes
        /// Regex.Replace throw.
        /// </summary>
        public static string ByteFilter(string Input)
        {
            return Regex.Replace(Input, @"([01]*)(.?)", "$1");
        }

        public static string IntegerFilter(string Input)
        {
            return IntegerFilter(Input, false);
        }

        /// <summary>
        /// The second group greedily takes all non-digits, including '-', so the next match always
        /// begins at a digit. As a result only a '-' at the very start of the input survives:
        /// "-12a-3" becomes "-123". The masked form treats '*' like a digit.
        /// </summary>
        public static string IntegerFilter(string Input, bool Masked)
        {
            if (!Masked)
            {
                return Regex.Replace(Input, @"(\-?[\d]*)([^\d]*)", "$1");
            }
            return Regex.Replace(Input, @"(\-?[\*\d]*)([^\*\d]*)", "$1");
        }

        /// <summary>
        /// Keeps digits, '-' and '.', but a '-' survives only where a match begins. For example,
        /// "$-1,234.5" becomes "-1234.5", because '$' and ',' are each taken as the single trailing
        /// character.
        /// </summary>
        public static string FloatFilter(string Input)
        {
            return Regex.Replace(Input, @"(\-?\d*\.?)(\D?)", "$1");
        }

        public static string URLFilter(string Input)
        {
            // Keeps word characters and the URL punctuation listed; spaces, quotes and angle
            // brackets are removed. ShortenUrl compares input to this filter's output to reject
            // such characters.
            return Regex.Replace(Input, @"([\w\d\#\=\.\/\?\&\%\:\-]*)(.?)", "$1");
        }

        public static string AlphaFilter(string Input)
        {
            return Regex.Replace(Input, @"([A-Za-z]*)(.?)", "$1");
        }

        public static string AlphaNumericFilter(string Input)
        {
            return Regex.Replace(Input, @"([A-Za-z\d]*)(.?)", "$1");
        }

        public static string AlphaNumericWithSpacesFilter(string Input)
        {
            return Regex.Replace(Input, @"([A-Za-z\d ]*)(.?)", "$1");
        }

        public static string AddressFilter(string Input)
        {
            // In .NET, \w matches Unicode letters, digits and underscore, so accented letters
            // survive here and in the other \w-based filters.
            return Regex.Replace(Input, @"([\w \-\.\,\'\#]*)(.?)", "$1");
        }

        public static string PostalCodeFilter(string Input)
        {
            return Regex.Replace(Input, @"([A-Za-z\d\-]*)(.?)", "$1");
        }

        public static string NameFilter(string Input)
        {
            return Regex.Replace(Input, @"([\w \-\.\,\']*)(.?)", "$1");
        }

        public static string EmailFilter(string Input)
        {
            return Regex.Replace(Input, @"([\w\d\-\@\.]*)(.?)", "$1");
        }

        public static string TextIdentityFilter(string Input)
        {
            return Regex.Replace(Input, @"([\w\-\:]*)(.?)", "$1");
        }

        public static string TextIdentityWithSpacesFilter(string Input)
        {
            // The second group is a greedy run of disallowed characters instead of a single
            // character; the result is the same, with every disallowed character removed.
            return Regex.Replace(Input, @"([\w\-\: ]*)([^\w\-\: ]*)", "$1");
        }

        public static string PreferenceNameFilter(string Input)
        {
            return Regex.Replace(Input, @"([\w\-]*)([^\w\-]*)", "$1");
        }

        public static string HEXColorFilter(string Input)
        {
            return Regex.Replace(Input, @"([0-9A-Fa-f\#]*)(.?)", "$1");
        }

        public static string BooleanFilter(string Input)
        {
            // Keeps only the exact-case words True and False: "xTrue" becomes "True", while "true"
            // becomes an empty string.
            return Regex.Replace(Input, @"(True|False)?(.?)", "$1");
        }
        #endregion

        #region Data Validators
        /// <summary>
        /// Every part of the pattern is optional, so "", "-", "." and "1." all count as numeric. A
        /// null input throws.
        /// </summary>
        public static bool IsNumeric(string Input)
        {
            return Regex.IsMatch(Input, @"^\-?\d*(\.\d*)?$");
        }

        /// <summary>
        /// Weights the first eight digits 3, 7, 1, 3, 7, 1, 3, 7, then tests the ninth digit as the
        /// amount needed to reach a multiple of 10. For "123456780" the weighted sum is 150, the
        /// check digit is 0, and the result is true. A non-digit character makes int.Parse throw
        /// FormatException.
        /// </summary>
        public static bool IsValidRoutingNumber(string RoutingNumber)
        {
            bool Output = false;
            if ((RoutingNumber != null) && (RoutingNumber.Length == 9))
            {
                int Sum = 0;
                for (int Index = 0; (Index < (RoutingNumber.Length - 1)); Index++)
                {
                    switch (Index % 3)
                    {
                        case 0:
                            Sum += (int.Parse(RoutingNumber[Index].ToString()) * 3);
                            break;
                        case 1:
                            Sum += (int.Parse(RoutingNumber[Index].ToString()) * 7);
                            break;
                        case 2:
                            Sum += int.Parse(RoutingNumber[Index].ToString());
                            break;
                    }
                }
                var CalculatedCheckDigit = 0;
                // Counts up from 0 until the sum reaches a multiple of 10, so the computed check
                // digit is always between 0 and 9.
                for (; (((Sum + CalculatedCheckDigit) % 10) != 0); CalculatedCheckDigit++) ;
                Output = (CalculatedCheckDigit == int.Parse(RoutingNumber[8].ToString()));
            }
            return Output;
        }

        /// <summary>
        /// Runs the mod-10 check over 12 to 19 digits, ignoring the last one. Starting from the
        /// second-to-last digit and moving left, every other digit is doubled and its digits are
        /// added, so 7 becomes 14 and adds 1+4 = 5. For "100000000008", only the leading 1 is
        /// doubled; the sum is 2, the check digit is 8, and the result is true.
        /// </summary>
        public static bool IsValidCreditCardNumber(string CardNumber)
        {
            bool Output = false;
            if (!string.IsNullOrEmpty(CardNumber) && Regex.IsMatch(CardNumber, @"^[0-9]{12,19}$"))
            {
                int Sum = 0;
                int Position = 1;
                // Position 1 is the digit just left of the check digit, and odd positions are the
                // ones doubled.
                for (int Index = CardNumber.Length - 2; (Index >= 0); Position++, Index--)
                {
                    switch (Position % 2)
                    {
                        case 0:
                            Sum = (Sum + int.Parse(CardNumber[Index].ToString()));
                            break;
                        case 1:
                            var Doubled = (int.Parse(CardNumber[Index].ToString()) * 2).ToString();
                            for (int i = 0; i < Doubled.Length; i = (i + 1))
                            {
                                Sum += int.Parse(Doubled[i].ToString());
                            }
                            break;
                    }
                }
                int CalculatedCheckDigit = 0;
                for (; (((Sum + CalculatedCheckDigit) % 10) != 0); CalculatedCheckDigit++) ;
                Output = (CalculatedCheckDigit == int.Parse(CardNumber[CardNumber.Length - 1].ToString()));
            }
            return Output;
        }
        #endregion

        #region Utility Methods
        /// <summary>
        /// Numbers whose last two digits are 11, 12 or 13 get "th"; otherwise the last digit
        /// decides. So 111 gives "th", 21 gives "st", 102 gives "nd" and 0 gives "th".
        /// </summary>
        public static string NumericSuffix(UInt32 Number)
        {
            List<UInt32> Exclusions = new List<uint>();
            Exclusions.Add(11);
            Exclusions.Add(12);
            Exclusions.Add(13);
            var NumberLength = Number.ToString().Length;
            // Numbers up to 10 are used whole and larger ones by their last two or last one
            // digits, taken from the decimal text, so 112 yields 12 and 2.
            var NumMod100 = (Number <= 10 ? Number : UInt32.Parse(Number.ToString().Substring(NumberLength - 2)));
            var NumMod10 = (Number < 10 ? Number : UInt32.Parse(Number.ToString().Substring(NumberLength - 1)));
            // if the current number falls within the specified exclusion range
            if (Exclusions.Contains(NumMod100))
            {
                return "th";
            }
            switch (NumMod10)
            {
                // Resultant is 1 such as 21
                case 1:
                    return "st";
                // Resultant is 2 such as 2
                case 2: 
                    return "nd";
                // Resultant is 3 such as 3
                case 3:
                    return "rd";
                // All other cases
                default:
                    return "th";
            }
        }

        public static IDbDataParameter AttachParam(this IDbCommand ACommand, string ParamName, object Value, DbType Type)
        {
            return AttachParam(ACommand, ParamName, Value, Type, ParameterDirection.Input);
        }

        /// <summary>
        /// Creates and attaches a parameter, and returns it so the caller can read output values.
        /// With a null command or an empty name, nothing is added and null is returned. A null
        /// Value becomes DBNull.Value.
        /// </summary>
        public static IDbDataParameter AttachParam(this IDbCommand ACommand, string ParamName, object Value, DbType Type, ParameterDirection Direction)
        {
            if ((ACommand != null) && !string.IsNullOrEmpty(ParamName))
            {
                // Only SqlCommand values get these adjustments: SqlClient does not accept the
                // unsigned DbType values, so they are mapped to the signed type of the same width.
                if (ACommand is SqlCommand)
                {
                    switch (Type)
                    {
                        case DbType.UInt16:
                            Type = DbType.Int16;
                            break;
                        case DbType.UInt32:
                            Type = DbType.Int32;
                            break;
                        case DbType.UInt64:
                            Type = DbType.Int64;
                            break;
                    }
                    // Dates outside the LowVal..HighVal range are clamped to its nearest end. A
                    // value that Convert.ToDateTime cannot read is passed through unchanged, and
                    // the exception is discarded.
                    if ((Type == DbType.DateTime) && (Value != null))
                    {
                        DateTime LowVal = new DateTime(1753, 1, 1, 0, 0, 0);
                        DateTime HighVal = new DateTime(9999, 12, 31, 23, 59, 59);
                        try
                        {
                            var DateValue = Convert.ToDateTime(Value);
                            if (DateValue < LowVal)
                            {
                                Value = LowVal;
                            }
                            else if (DateValue > HighVal)
                            {
                                Value = HighVal;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                var Param = ACommand.CreateParameter();
                // Adds '@' only when it is missing, so "Id" and "@Id" both become "@Id".
                Param.ParameterName = string.Format("{0}{1}", ParamName.StartsWith("@") ? string.Empty : "@", ParamName);
                Param.Direction = Direction;
                Param.DbType = Type;
                Param.Value = (Value ?? DBNull.Value);
                ACommand.Parameters.Add(Param);
                return Param;
            }
            return null;
        }

        /// <summary>
        /// Sends the message with a fixed subject to the configured error recipients. Any failure,
        /// including missing settings or SMTP errors, is swallowed, so callers get no signal that
        /// the mail was not sent. An empty message is skipped by SendMessage.
        /// </summary>
        public static void DispatchDistressSignal(string Message)
        {
            try
            {
                var MailMessage = new MailMessage(ConfigurationManager.AppSettings["email.sender.address"], ConfigurationManager.AppSettings["email.error.recipients"], "ACH Database Connectivity Issue", "")
                {
                    IsBodyHtml = false,
                    Body = Message
                };
                SendMessage(MailMessage);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same path as DispatchDistressSignal; only the subject line differs.
        /// </summary>
        public static void DispatchErrorEmail(string Message)
        {
            try
            {
                var MailMessage = new MailMessage(ConfigurationManager.AppSettings["email.sender.address"], ConfigurationManager.AppSettings["email.error.recipients"], "General System Error", "")
                {
                    IsBodyHtml = false,
                    Body = Message
                };
                SendMessage(MailMessage);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A null message or one with an empty body is silently skipped. A missing or non-numeric
        /// port setting makes int.Parse throw here, while the two dispatch methods catch that.
        /// </summary>
        public static void SendMessage(MailMessage AMessage)
        {
            if ((AMessage != null) && (AMessage.Body != null) && (AMessage.Body.Length > 0))
            {
                // The timeout is in milliseconds. SSL is enabled only when the auth-type setting
                // is exactly "ssl", and the client is disposed after each send.
                using (var SmtpClient = new SmtpClient(
                    ConfigurationManager.AppSettings["smtp.host.name"],
                    int.Parse(ConfigurationManager.AppSettings["smtp.port"]))
                {
                    Timeout = 29000,
                    EnableSsl = (ConfigurationManager.AppSettings["smtp.auth.type"] == "ssl"),
                    UseDefaultCredentials = false,
                    Credentials = new NetworkCredential(
                        ConfigurationManager.AppSettings["smtp.user.name"],
                        ConfigurationManager.AppSettings["smtp.user.password"])
                })
                {
                    SmtpClient.Send(AMessage);
                }
            }
        }

        /// <summary>
        /// Returns a fixed success text or the exception message instead of throwing, so callers
        /// must compare the returned string to detect failure. Credentials are set only when both
        /// user name and password are non-null.
        /// </summary>
        public static string DownloadFile(string URI, string SaveAsFileName, string UserName, string Password)
        {
            try
            {
                var Client = new WebClient();
                if ((UserName != null) && (Password != null))
                {
                    Client.Credentials = new NetworkCredential(UserName, Password);
                }
                Client.DownloadFile(URI, SaveAsFileName);
                return "Downloaded file success";
            }
            catch (Exception Problem)
            {
                return Problem.Message;
            }
        }

        public static string[] AcquireCSVData(string ACSVLine)
        {
            return AcquireCSVData(ACSVLine, '"');
        }
        /// <summary>
        /// Splits on every comma, then rejoins pieces from one that starts with the escape
        /// character through one that ends with it. For a,"b,c",d the pieces a | "b | c" | d give
        /// a, b,c and d. Escape characters are removed inside quoted fields but kept in unquoted
        /// ones, and a quote left open at the end drops that last field.
        /// </summary>
        public static string[] AcquireCSVData(string ACSVLine, char EscapeCharacter)
        {
            List<string> Output = new List<string>();
            if (!string.IsNullOrEmpty(ACSVLine))
            {
                string CurrentField = string.Empty;
                string[] Fields = ACSVLine.Split(new char[] { ',' });
                bool IsConcatenating = false;
                foreach (string field in Fields)
                {
                    if ((!string.IsNullOrEmpty(EscapeCharacter.ToString())) && ((field.StartsWith(EscapeCharacter.ToString())) || IsConcatenating))
                    {
                        // The join continues until a piece ends with the escape character, so a
                        // lone '"' piece opens and closes at once. The comma lost in the split is
                        // added back only between joined pieces.
                        IsConcatenating = !field.EndsWith(EscapeCharacter.ToString());
                        var delimiterReplacement = (IsConcatenating) ? "," : string.Empty;
                        CurrentField += field.Replace(EscapeCharacter.ToString(), string.Empty) + delimiterReplacement;
                    }
                    else
                    {
                        CurrentField = field;
                    }
                    // An unquoted field, or the end of a quoted field, is added here and the
                    // accumulator is reset.
                    if (!IsConcatenating)
                    {
                        Output.Add(CurrentField);
                        CurrentField = string.Empty;
                    }
                }
            }
            return Output.ToArray();
        }

        /// <summary>
        /// Produces base64 of a 4-byte prefix holding the uncompressed UTF-8 byte count, followed
        /// by the gzip data. For "hello", the prefix holds 5. Decompress depends on this layout,
        /// and a null input throws.
        /// </summary>
        public static string Compress(string text)
        {
            var buffer = Encoding.UTF8.GetBytes(text);
            var memoryStream = new MemoryStream();
            // The gzip stream must be disposed before the buffer is read so its final block and
            // footer are written. leaveOpen keeps the memory stream usable after that.
            using (var zipStream = new GZipStream(memoryStream, CompressionMode.Compress, true))
            {
                zipStream.Write(buffer, 0, buffer.Length);
            }

            memoryStream.Position = 0;

            var compressedData = new byte[memoryStream.Length];
            memoryStream.Read(compressedData, 0, compressedData.Length);

            var gZipBuffer = new byte[compressedData.Length + 4];
            Buffer.BlockCopy(compressedData, 0, gZipBuffer, 4, compressedData.Length);
            // BitConverter writes the count in the machine's byte order, which Decompress reads
            // back with BitConverter.ToInt32.
            Buffer.BlockCopy(BitConverter.GetBytes(buffer.Length), 0, gZipBuffer, 0, 4);
            return Convert.ToBase64String(gZipBuffer);
        }

        /// <summary>
        /// Reverses Compress. The buffer is sized from the stored length, so if that length is
        /// larger than the real data, the extra bytes stay zero and decode as NUL characters. Input
        /// shorter than 4 bytes throws.
        /// </summary>
        public static string Decompress(string compressedText)
        {
            var gZipBuffer = Convert.FromBase64String(compressedText);
            using (var memoryStream = new MemoryStream())
            {
                var dataLength = BitConverter.ToInt32(gZipBuffer, 0);
                memoryStream.Write(gZipBuffer, 4, gZipBuffer.Length - 4);

                var buffer = new byte[dataLength];

                // Writing left the position at the end, so the stream must be rewound before gzip
                // can read it.
                memoryStream.Position = 0;
                using (var gZipStream = new GZipStream(memoryStream, CompressionMode.Decompress))
                {
                    // Read may return fewer bytes than requested, so the loop continues until the
                    // buffer is full or Read returns 0.
                    for (int Offset = 0, Count = 1; (Offset < buffer.Length) && (Count > 0); Offset += Count)
                    {
                        Count = gZipStream.Read(buffer, Offset, buffer.Length - Offset);
                    }
                }
                return Encoding.UTF8.GetString(buffer);
            }
        }

        /// <summary>
        /// Returns the input unchanged when it is null or empty, contains characters URLFilter
        /// would strip, already contains the shortener's own host, or gets an empty reply.
        /// Otherwise it returns the trimmed reply.
        /// </summary>
        public static string ShortenUrl(string AUrl)
        {
            if (string.IsNullOrEmpty(AUrl))
            {
                return AUrl;
            }
            if (!AUrl.Equals(URLFilter(AUrl)))
            {
                return AUrl;
            }
            if (AUrl.Contains("://bit.ly/"))
            {
                return AUrl;
            }
            // The URL setting is a composite format string: {0} receives the token setting and {1}
            // the URL-encoded address.
            var request = new HttpPostAdapter(string.Format(
                ConfigurationManager.AppSettings["bit.ly.url"],
                ConfigurationManager.AppSettings["bit.ly.token"],
                HttpUtility.UrlEncode(AUrl)));
            var response = request.Post();
            if (string.IsNullOrEmpty(response))
            {
                return AUrl;
            }
            return response.Trim();
        }
        #endregion

        #region Holiday Evaluator
        /// <summary>
        /// Tests a date against fixed and Monday-based holidays, including weekday observance: a
        /// fixed holiday on Saturday counts on the Friday before, and one on Sunday counts on the
        /// Monday after. Months 3, 4, 6 and 8 always return false.
        /// </summary>
        public static bool IsFederalHoliday(DateTime date)
        {
            // Days 1 to 7 are week 1, 8 to 14 week 2, 15 to 21 week 3, 22 to 28 week 4 and 29 to
            // 31 week 5. So "third Monday" means a Monday from the 15th to the 21st.
            int weekOfMonth = (int)Math.Ceiling(date.Day / 7.0);
            DayOfWeek dayOfWeek = date.DayOfWeek;
            bool isThursday = (dayOfWeek == DayOfWeek.Thursday);
            bool isFriday = (dayOfWeek == DayOfWeek.Friday);
            bool isMonday = (dayOfWeek == DayOfWeek.Monday);
            bool isWeekend = ((dayOfWeek == DayOfWeek.Saturday) || (dayOfWeek == DayOfWeek.Sunday));

            switch (date.Month)
            {
                case 1:
                    return (IsNewYearsDay(date, isFriday, isMonday, isWeekend) || IsMLKDay(date, isMonday, weekOfMonth)); // New Years Day and Martin Luther King, Jr Day

                case 2:
                    return IsPresidentsDay(date, isMonday, weekOfMonth);  // Presidents' Day

                case 5:
                    return IsMemorialDay(date, isMonday);  // Memorial Day

                case 7:
                    return IsIndependenceDay(date, isFriday, isMonday, isWeekend);  // Independence Day

                case 9:
                    return IsLaborDay(date, isMonday, weekOfMonth);  // Labor Day

                case 10:
                    return IsColumbusDay(date, isMonday, weekOfMonth);  // Columbus Day

                case 11:
                    return (IsVeteransDay(date, isFriday, isMonday, isWeekend) || IsThanksgivingDay(date, isThursday, weekOfMonth));            // Veteran's Day and Thanksgiving Day

                case 12:
                    // December also checks New Year's observance, because when January 1 is a
                    // Saturday the observed day is Friday, December 31.
                    return (IsChristmasDay(date, isFriday, isMonday, isWeekend) || IsNewYearsDay(date, isFriday, isMonday, isWeekend));          // Christmas and observed New Years Day

                default:
                    return false;
            }

        }


        /// <summary>
        /// Covers the holiday itself on a weekday, the Friday before when it falls on Saturday, and
        /// the Monday after when it falls on Sunday. The December 31 case is reached only from the
        /// December branch.
        /// </summary>
        private static bool IsNewYearsDay(DateTime date, bool isFriday, bool isMonday, bool isWeekend)
        {
            if (((date.Month == 12) && (date.Day == 31)) && isFriday || // New Years Eve is on Friday
                ((date.Month == 1) && (date.Day == 1)) && (!isWeekend) || // New Years Day is not on a weekend
                ((date.Month == 1) && (date.Day == 2)) && isMonday) // Jan 2nd is on Monday
            {
                return true;
            }
            return false;

        }


        private static bool IsMLKDay(DateTime date, bool isMonday, int weekOfMonth)
        {
            if ((date.Month == 1) && isMonday && (weekOfMonth == 3)) // third Monday of month
            {
                return true;
            }
            return false;
        }

        private static bool IsPresidentsDay(DateTime date, bool isMonday, int weekOfMonth)
        {
            if (((date.Month == 2) && isMonday) && (weekOfMonth == 3))  // third Monday of month
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// A Monday in May whose date a week later falls in June is the last Monday of May; for
        /// example, May 25 plus 7 days is June 1.
        /// </summary>
        private static bool IsMemorialDay(DateTime date, bool isMonday)
        {
            if (((date.Month == 5) && isMonday) && (date.AddDays(7).Month == 6))  // last Monday of month
            {
                return true;
            }
            return false;
        }

        private static bool IsIndependenceDay(DateTime date, bool isFriday, bool isMonday, bool isWeekend)
        {
            if (((date.Month == 7) && (date.Day == 3)) && isFriday || // July 3rd is on Friday
                ((date.Month == 7) && (date.Day == 4)) && (!isWeekend) || // July 4th is not on a weekend
                ((date.Month == 7) && (date.Day == 5)) && isMonday) // July 5th is on Monday
            {
                return true;
            }
            return false;
        }

        private static bool IsLaborDay(DateTime date, bool isMonday, int weekOfMonth)
        {
            if (((date.Month == 9) && isMonday) && (weekOfMonth == 1))  // first Monday of month
            {
                return true;
            }
            return false;
        }

        private static bool IsColumbusDay(DateTime date, bool isMonday, int weekOfMonth)
        {
            if (((date.Month == 10) && isMonday) && (weekOfMonth == 2))  // second Monday of month
            {
                return true;
            }
            return false;
        }

        private static bool IsVeteransDay(DateTime date, bool isFriday, bool isMonday, bool isWeekend)
        {
            if (((date.Month == 11) && (date.Day == 10)) && isFriday || // Nov 10 is on Friday
                ((date.Month == 11) && (date.Day == 11)) && (!isWeekend) || // Nov 11 is not on a weekend
                ((date.Month == 11) && (date.Day == 12)) && isMonday) // Nov 12 is on Monday
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Week 4 covers days 22 to 28, which always contains exactly one Thursday, the fourth of
        /// the month.
        /// </summary>
        private static bool IsThanksgivingDay(DateTime date, bool isThursday, int weekOfMonth)
        {
            if (((date.Month == 11) && isThursday) && (weekOfMonth == 4))  // fourth Thursday of month
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Uses the same Friday-before and Monday-after observance pattern as the other fixed-date
        /// holidays, around December 25.
        /// </summary>
        private static bool IsChristmasDay(DateTime date, bool isFriday, bool isMonday, bool isWeekend)
        {
            if (((date.Month == 12) && (date.Day == 24)) && isFriday || // Dec 24 is on Friday
                ((date.Month == 12) && (date.Day == 25)) && (!isWeekend) || // Dec 25th is not on a weekend
                ((date.Month == 12) && (date.Day == 26)) && isMonday) // Dec 26 is on Monday
            {
                return true;
            }
            return false;
        }
        #endregion
    }
    #endregion
}
