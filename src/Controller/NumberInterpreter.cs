/*
 * Converts literal text from assembly source into an Int32. A b, h or d suffix picks binary,
 * hexadecimal or decimal, a single quoted character gives its character code, and anything else is
 * read as plain decimal.
 */
using System;
using System.Text.RegularExpressions;

namespace Assembler.Controller
{
    class NumberInterpreter : BaseController
    {
        #region Regex
        private Regex rxnumber = new Regex( "^([\x20-\x7E]+)(b|h|d)$", RegexOptions.Compiled);
        private Regex rxchar = new Regex("^'([\x20-\x7E])'$", RegexOptions.Compiled);
        #endregion

        /// <summary>
        /// Any conversion exception is reported with the line number and yields 0, so the caller
        /// always gets a number.
        /// </summary>
        internal int getDec(string str, int linenumber)
        {
            int num = 0;
            try
            {
                num = DecodeString(str);
            }
            catch (Exception)
            {
                ReportError("Línea [" + linenumber.ToString(new string('0', 4)) + "] Error - Literal [ " + str + " ] Representa un número mayor a un Int32.");
            }
            return num;
        }

        #region Methods

        /// <summary>
        /// Examples: 101b gives 5, 1Fh gives 31, 12d gives 12, 'A' gives 65 and -7 gives -7. A
        /// quoted character ends in a quote, never a suffix, so it falls to the default case.
        /// </summary>
        private int DecodeString(string str)
        {
            Match m = rxnumber.Match(str);
            switch (m.Groups[2].Value)
            {
                case "b":
                    return DecodeBinary(m.Groups[1].Value);
                case "h":
                    return DecodeHexadecimal(m.Groups[1].Value);
                case "d":
                    return DecodeDecimal(m.Groups[1].Value);
                default:
                    if (rxchar.IsMatch(str))
                        return DecodeChar(rxchar.Match(str).Groups[1].Value);
                    break;
            }
            return DecodeDecimal(str);
        }
        private int DecodeDecimal(string p)
        {
            return Convert.ToInt32(p, 10);
        }

        private int DecodeHexadecimal(string p)
        {
            // With base 16, Convert.ToInt32 reads a 32-bit pattern as two's complement, so
            // FFFFFFFFh gives -1, while nine hex digits overflow and are reported.
            return Convert.ToInt32(p, 16);
        }

        private int DecodeBinary(string p)
        {
            return Convert.ToInt32(p, 2);
        }

        private int DecodeChar(string p)
        {
            return Convert.ToInt32(p[0]);
        }
        #endregion
    }
}
