/*
 * Reads assembly source one line at a time. Each line loses its comment and is normalised, then
 * routed by two section flags. Before DATA: lines are only warned about; inside DATA they define
 * variables. CODE: closes the data section through DataEnd, records the data length and sends
 * later lines to label and instruction parsing. Parsed pieces go to the CodeInterpreter in code,
 * and End and Clear forward to it.
 */
using System.Text.RegularExpressions;

namespace Assembler.Controller
{

    internal class AssembyReader : BaseController
    {
        internal CodeInterpreter code = new CodeInterpreter();

        /// <summary>
        /// Matches a double space; StandarizeLine repeats the replacement until none is left.
        /// </summary>
        private Regex rxspaces = new Regex(@"  ", RegexOptions.Compiled);
        private Regex rxstartspace = new Regex(@"^ ", RegexOptions.Compiled);
        private Regex rxendspace = new Regex(@" $", RegexOptions.Compiled);
        private Regex rxdata = new Regex(@"^DATA:$", RegexOptions.Compiled);
        /// <summary>
        /// Value formats are decimal with a d suffix, hex with h, binary with b, one printable
        /// character in single quotes, or plain decimal; this pattern adds a leading name.
        /// </summary>
        private Regex rxvar = new Regex(@"^(\w+) (-?[0-9]+d|[0-9a-fA-F]+h|[0-1]+b|'[\x20-\x7E]'|-?[0-9]+\b)$", RegexOptions.Compiled);
        private Regex rxnumber = new Regex(@"^(-?[0-9]+d|[0-9a-fA-F]+h|[0-1]+b|'[\x20-\x7E]'|-?[0-9]+\b)$", RegexOptions.Compiled);
        /// <summary>
        /// A name followed by a double-quoted string of printable characters; group 2 is the text.
        /// </summary>
        private Regex rxstring = new Regex(@"^\s*(\w+)\s+""([\x20 -\x7E]*)""\s*$", RegexOptions.Compiled);
        private Regex rxcode = new Regex(@"^CODE:$", RegexOptions.Compiled);
        /// <summary>
        /// An upper-case mnemonic with up to two comma-separated operands, each optionally in
        /// parentheses, e.g. MOV A,(B); group 3 holds the operand text.
        /// </summary>
        private Regex rxintruction = new Regex(@"^([A-Z]+)( (\(?(-?\w+|'[\x20 -\x7E]')\)?(,\(?(-?\w+|'[\x20 -\x7E]')\)?)?))?$", RegexOptions.Compiled);
        private Regex rxlabel = new Regex(@"^(\w+):", RegexOptions.Compiled);
        /// <summary>
        /// Matches // only when the text before it has balanced double quotes, so // inside a
        /// string literal is kept.
        /// </summary>
        private Regex rxcomment = new Regex(@"(?<=^(?:[^""]|""[^""]*""|'""')*)//", RegexOptions.Compiled);

        internal bool datablock = false;
        internal bool codeblock = false;

        /// <summary>
        /// Count of ROM addresses taken by data, read from code.romaddress when CODE: is seen.
        /// </summary>
        internal int datalenght = 0;

        internal void ProcessLine(string line, int linenumber)
        {
            // Set before the null and empty checks so that any later message uses this line's
            // number.
            code.linenumber = linenumber;
            if (line != null)
            {
                StandarizeLine(ref line);
                if ((line != null) && (line != "")) ProcessLineType(line);
            }
        }

        private string StandarizeLine(ref string line)
        {
            // Everything after the first "//" outside a string literal is a comment. The split always
            // returns at least one element, so line is never null here.
            string[] linecomment = rxcomment.Split(line, 2);
            line = linecomment.Length > 0 ? linecomment[0] : null;
            if (line != null)
            {
                string cadena = null;
                // A string literal's content is saved before spacing is collapsed and put back
                // afterwards, so "a  b" keeps both spaces.
                if (rxstring.IsMatch(line)) cadena = rxstring.Match(line).Groups[2].Value;
                line = line.Replace("\t", " ");
                while (rxspaces.IsMatch(line)) line = line.Replace("  ", " ");
                line = line.Replace(" ,", ",");
                line = line.Replace(", ", ",");
                line = line.Replace("( ", "(");
                line = line.Replace(" )", ")");
                line = line.Replace(" :", ":");
                line = rxstartspace.Replace(line, "");
                line = rxendspace.Replace(line, "");
                // $ is doubled because Regex.Replace reads $ in a replacement as a group
                // reference.
                if (cadena != null && rxstring.IsMatch(line)) line = Regex.Replace(line, Regex.Escape(rxstring.Match(line).Groups[2].Value), cadena.Replace("$", "$$"));
            }
            // Returns the comment text after //, or null when the line has none.
            return linecomment.Length > 1 ? linecomment[1] : null;
        }

        private void ProcessLineType(string line)
        {
            // CODE: is accepted even without a prior DATA: line.
            if (!datablock && rxdata.IsMatch(line))
            {
                datablock = true;
                return;
            }
            if (!codeblock && rxcode.IsMatch(line))
            {
                code.DataEnd();
                datalenght = code.romaddress;
                codeblock = true;
                return;
            }
            if (datablock && !codeblock)
            {
                ProcessDataLine(line);
                return;
            }
            if (codeblock)
            {
                ProcessCodeLine(line);
                return;
            }

            ReportError("Línea [" + code.linenumber.ToString("0000") + "] Alerta - Lectura: [ " + line + " ] Aún no se inicia la sección DATA.");
        }

        private void ProcessDataLine(string line)
        {
            Match var;
            if (rxvar.IsMatch(line))
            {
                var = rxvar.Match(line);
                // Group 2 is the value and group 1 its name.
                code.AddVar(var.Groups[2].Value, var.Groups[1].Value);
            }
            else if (rxnumber.IsMatch(line))
            {
                var = rxnumber.Match(line);
                // A bare value takes the next data address without a name.
                code.AddVar(var.Groups[1].Value, null);
            }
            else if (rxstring.IsMatch(line))
            {
                var = rxstring.Match(line);
                string cad = var.Groups[2].Value;
                if (cad.Length == 0)
                {
                    // An empty string still takes one zero word under its name.
                    code.AddVar("0", var.Groups[1].Value);
                    return;
                }
                // Only the first character carries the name; the rest follow unnamed and a 0 ends
                // the string, e.g. s "hi" stores 'h', 'i', 0.
                code.AddVar("'" + cad[0] + "'", var.Groups[1].Value);
                cad = cad.Remove(0, 1);
                foreach (char letter in cad) code.AddVar("'" + letter + "'", null);
                code.AddVar("0", null);
            }
            else if ((line != null) && (line != "")) ReportError("Línea [" + code.linenumber.ToString("0000") + "] Alerta - Lectura: [ " + line + " ] No es válido para la sección DATA.");
        }

        private void ProcessCodeLine(string line)
        {
            Match var;
            if (rxlabel.IsMatch(line))
            {
                var = rxlabel.Match(line);
                // The label is queued in nextlabels and the rest of the line is parsed as an
                // instruction. A label alone leaves an empty line, which is not reported.
                code.nextlabels.AddLast(var.Groups[1].Value);
                line = rxlabel.Replace(line, "");
                if (rxstartspace.IsMatch(line)) line = rxstartspace.Replace(line, "");
            }
            if (rxintruction.IsMatch(line))
            {
                var = rxintruction.Match(line);
                code.GetCode(var.Groups[1].Value, var.Groups[3].Value);
            }
            else if ((line != null) && (line != "")) ReportError("Línea [" + code.linenumber.ToString("0000") + "] Alerta - Lectura: [ " + line + " ] No es válido para la sección CODE.");
        }

        internal void End()
        {
            code.End();
        }

        internal void Clear()
        {
            datablock = false;
            codeblock = false;
            datalenght = 0;
            code.Clear();
        }
    }
}
