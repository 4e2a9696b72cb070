using Assembler.Code;
using Assembler.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;

namespace AssemblerDll
{
    /// <summary>
    /// Writes the assembled program to result_path, one line for each ROM address with the fields
    /// of the instruction separated by commas and the literal in binary.
    /// </summary>
    public class CodeWriter : ICodeWriter
    {
        public event Action<string> error;

        public bool Write(LinkedList<Base> codelist, IConfig config)
        {
            try
            {
                List<string> lines = new List<string>();
                foreach (Base code in codelist) lines.Add(WriteLine(code, lines.Count, config));
                File.WriteAllLines(config.result_path, lines);
                return true;
            }
            catch (Exception ex)
            {
                if (error != null) error("Error - CodeWriter.dll: " + ex.Message);
                return false;
            }
        }

        private string WriteLine(Base code, int address, IConfig config)
        {
            string fields;
            if (code is Arithmetic)
            {
                Arithmetic arithmetic = (Arithmetic)code;
                fields = arithmetic.objetive + "," + arithmetic.froma + "," + arithmetic.fromb + "," + arithmetic.operation;
            }
            else
            {
                Logic logic = (Logic)code;
                fields = logic.type + "," + logic.jump;
            }
            return address.ToString("000") + "," + fields + "," + code.sp + "," + WriteLiteral(code.literal, config);
        }

        /// <summary>
        /// A negative literal is written in two's complement, or with the top bit as its sign
        /// when two_complement is off.
        /// </summary>
        private string WriteLiteral(int literal, IConfig config)
        {
            int max = 1 << config.alu_bits;
            int bits = (literal < 0 && !config.two_complement) ? (max >> 1) | -literal : literal;
            return Convert.ToString(bits & (max - 1), 2).PadLeft(config.alu_bits, '0');
        }
    }
}
