/*
 * Turns assembly mnemonics into instruction objects, one source line at a time, and resolves their
 * label references once input ends. GetCode sends a mnemonic and its argument text to a builder
 * for that instruction. The builder parses the operands with the regexes, fills an Arithmetic or
 * Logic record and hands it to AddInstrucction. A builder that rejects its operands just returns,
 * and GetCode reports the line because romaddress did not move. AddVar places each data value in
 * RAM by emitting two MOV instructions, and End binds pending labels before CompleteAsembly
 * resolves every label and rewrites each stored line with numbers.
 */
using Assembler.Code;
using static Assembler.Code.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Assembler.Controller
{
    class CodeInterpreter : BaseController
    {
        #region Fields
        /// <summary>
        /// Decodes literal text to an int; every call passes linenumber so that a conversion error
        /// names the source line.
        /// </summary>
        internal NumberInterpreter num = new NumberInterpreter();
        /// <summary>
        /// Maps each label to a number: a ROM address for code labels and a RAM address for
        /// variables. Both kinds share this one dictionary, so a variable and a code label cannot
        /// have the same name.
        /// </summary>
        internal Dictionary<string, int> labeldic = new Dictionary<string, int>();
        /// <summary>
        /// Instructions in the order they were emitted. An instruction's index here equals its ROM
        /// address, because AddInstrucction is the only place that appends and it increments
        /// romaddress each time; CompleteAsembly relies on this.
        /// </summary>
        internal LinkedList<Base> codelist = new LinkedList<Base>();
        /// <summary>
        /// Labels seen but not yet bound. AddInstrucction binds all of them to the address of the
        /// next instruction it adds, so several labels in a row share one address.
        /// </summary>
        internal LinkedList<string> nextlabels = new LinkedList<string>();
        #endregion
        #region Internals
        /// <summary>
        /// Source line being processed; it is stamped on each instruction and printed as four
        /// digits in errors, so 7 shows as 0007.
        /// </summary>
        internal int linenumber = 0;
        /// <summary>
        /// Counts only variables declared with a label; unlabeled data does not add to it.
        /// </summary>
        internal int variables = 0;
        /// <summary>
        /// Address the next instruction will get, which equals codelist.Count.
        /// </summary>
        internal int romaddress = 0;
        /// <summary>
        /// Next free RAM cell for data; each AddDataCode call takes one.
        /// </summary>
        internal int ramaddress = 0;
        #endregion
        #region Regex
        /// <summary>
        /// Unanchored, so any argument text with at least one word character passes as a jump or
        /// call target.
        /// </summary>
        private Regex rxlabel = new Regex("(\\w+)", RegexOptions.Compiled);
        /// <summary>
        /// A whole literal: decimal with an optional sign and optional d suffix, hex with h, binary
        /// with b, or one printable character in single quotes, e.g. -12, 12d, 1Fh, 101b, 'A'.
        /// </summary>
        private Regex rxliteral = new Regex("^(-?[0-9]+d|[0-9a-fA-F]+h|[0-1]+b|'[\x20-\x7E]'|-?[0-9]+)$", RegexOptions.Compiled);
        /// <summary>
        /// One operand, a word or a quoted character, optionally in parentheses; it is anchored and
        /// allows no spaces.
        /// </summary>
        private Regex rxsingle = new Regex("^(\\(?(-?\\w+|'[\x20 -\x7E]')\\)?)$", RegexOptions.Compiled);
        /// <summary>
        /// Two such operands joined by a comma with no spaces around it. Group 1 is the first
        /// operand as written, parentheses included, and group 3 is the second, so "A,(x)" gives
        /// "A" and "(x)".
        /// </summary>
        private Regex rxdual = new Regex("^(\\(?(-?\\w+|'[\x20 -\x7E]')\\)?),(\\(?(-?\\w+|'[\x20 -\x7E]')\\)?)$", RegexOptions.Compiled);
        /// <summary>
        /// An operand wholly in parentheses, i.e. a memory reference; group 1 is the address
        /// inside.
        /// </summary>
        private Regex rxparentesis = new Regex("^\\((-?\\w+|'[\x20 -\x7E]')\\)$", RegexOptions.Compiled);
        /// <summary>
        /// Unanchored form of rxliteral, used to find a literal inside a stored line and swap it
        /// for its decimal value.
        /// </summary>
        private Regex rxliteralremplace = new Regex("(-?[0-9]+d|[0-9a-fA-F]+h|[0-1]+b|'[\x20-\x7E]'|-?[0-9]+)", RegexOptions.Compiled);
        /// <summary>
        /// Last word of a jump or call line, found after the space that GetCode puts between
        /// mnemonic and arguments.
        /// </summary>
        private Regex rxlogiclableremplace = new Regex(" (\\w+)$", RegexOptions.Compiled);
        /// <summary>
        /// A label operand at the end of a line, optionally in parentheses and optionally followed
        /// by ,A or ,B, as in " (x),B"; group 2 is the name that gets replaced.
        /// </summary>
        private Regex rxarithmeticlabelremplace1 = new Regex(" (\\(|)?(\\w+)(\\)|)(,[A-B])?$", RegexOptions.Compiled);
        /// <summary>
        /// A label operand preceded by "A," or "B,", as in " A,(x)"; group 3 is the name. Like the
        /// previous pattern it needs the space after the mnemonic.
        /// </summary>
        private Regex rxarithmeticlabelremplace2 = new Regex(" ([A-B],)(\\(|)?(\\w+)(\\)|)?$", RegexOptions.Compiled);
        #endregion
        #region Labels
        /// <summary>
        /// Adds a label only if it is new and is not A or B. Those two are refused because operand
        /// parsing matches them as registers before trying labels. A duplicate keeps its first
        /// value and reports an error.
        /// </summary>
        private void AddLabel(string label, int literal)
        {
            if (!labeldic.ContainsKey(label) && label != "A" && label != "B")
                labeldic.Add(label, literal);
            else
                if (label == "A" || label == "B")
                ReportError("Línea [" + linenumber.ToString(new string('0', 4)) + "] Error - Sintaxis: [ " + label + " ] Nombre reservado.");
            else
                ReportError("Línea [" + linenumber.ToString(new string('0', 4)) + "] Error - Sintaxis: [ " + label + " ] Nombre ya existe.");
        }
        #endregion
        #region CodeMethods
        /// <summary>
        /// Appends one instruction, first binding every pending label to its address. A null code
        /// is ignored, so no label is bound and nothing is counted.
        /// </summary>
        private void AddInstrucction(Base code)
        {
            if (code == null) return;
            if (nextlabels.Count > 0)
            {
                // If labels loop and start were read before this instruction and romaddress is 3,
                // both map to 3.
                foreach (string v in nextlabels) { AddLabel(v, romaddress); }
                nextlabels.Clear();
            }
            code.linenumber = linenumber;
            codelist.AddLast(code);
            romaddress++;
        }
        #endregion
        #region VarMethods
        /// <summary>
        /// Declares one data value. The optional label is bound to the RAM cell about to be filled,
        /// and the value is stored there by emitted code. Example: a first call AddVar("5","x")
        /// maps x to 0 and emits MOV B,5 and MOV (0),B.
        /// </summary>
        internal void AddVar(string value, string label = null)
        {
            if (label != null)
            {
                AddLabel(label, ramaddress);
                variables++;
            }
            AddDataCode(value);
        }
        /// <summary>
        /// Register B carries the value, so each data value costs two ROM instructions and one RAM
        /// cell. ramaddress advances only after the store line has been built with the current
        /// address.
        /// </summary>
        private void AddDataCode(string value)
        {
            // Goes through GetCode like any source line, so a bad value is reported, and a label
            // given as the value is resolved later by CompleteAsembly.
            GetCode("MOV", "B," + value);
            GetCode("MOV", "(" + ramaddress + "),B");
            ramaddress++;
        }
        #endregion
        #region OpCodes
        /// <summary>
        /// Entry point for one instruction. It sends the mnemonic, matched case-sensitively, to its
        /// builder and then checks whether romaddress moved. A builder rejects a line by returning
        /// without adding, so an unknown mnemonic or bad operands leave romaddress unchanged and
        /// produce the comprehension error.
        /// </summary>
        internal void GetCode(string code, string args)
        {
            // Taken before dispatch. RET and POP add two instructions each, so the check below
            // tests whether romaddress moved at all, not whether it moved by one.
            int currentrom = romaddress;
            switch (code)
            {
                case "MOV":
                    MovCode(args); break;
                case "ADD":
                    AddCode(args, Operation.Sum); break;
                case "SUB":
                    AddCode(args, Operation.Sub); break;
                case "AND":
                    AddCode(args, Operation.And); break;
                case "OR":
                    AddCode(args, Operation.Or); break;
                case "NOT":
                    NotCode(args, Operation.Not); break;
                case "XOR":
                    AddCode(args, Operation.Xor); break;
                case "SHL":
                    NotCode(args, Operation.ShiftL); break;
                case "SHR":
                    NotCode(args, Operation.ShiftR); break;
                case "INC":
                    IncCode(args); break;
                case "CMP":
                    CmpCode(args); break;
                case "JMP":
                    JumpCode(args, Jump.None); break;
                case "JEQ":
                    JumpCode(args, Jump.Equal); break;
                case "JNE":
                    JumpCode(args, Jump.NotEqual); break;
                case "JGT":
                    JumpCode(args, Jump.Greater); break;
                case "JGE":
                    JumpCode(args, Jump.GreaterEqual); break;
                case "JLT":
                    JumpCode(args, Jump.Lower); break;
                case "JLE":
                    JumpCode(args, Jump.LowerEqual); break;
                case "JCR":
                    JumpCode(args, Jump.OnCarryOut); break;
                case "JOV":
                    JumpCode(args, Jump.OnOverFlow); break;
                case "CALL":
                    CallCode(args); break;
                case "RET":
                    RetCode(); break;
                case "NOP":
                    NopCode(); break;
                case "PUSH":
                    PushCode(args); break;
                case "POP":
                    PopCode(args); break;
                case "DEC":
                    DecCode(args); break;
                case "IN":
                    InCode(args); break;
                case "OUT":
                    OutCode(args); break;
                default:
                    break;

            }
            if (romaddress > currentrom)
            {
                // Stores the source text on the last added instruction, which for RET and POP is
                // the main one; the stack-pointer step added before it keeps its "// SP++" text.
                // The single space built here is what the replace patterns in CompleteAsembly
                // anchor on.
                codelist.ElementAt(romaddress - 1).line = code + " " + args;
            }
            else
                ReportError("Línea [" + linenumber.ToString(new string('0', 4)) + "] Error - Comprensión: [ " + code + " " + args + " ] No parece válido.");
        }
        /// <summary>
        /// Builds a move as a two-input instruction in which the unused input is forced to zero. A
        /// source of A sets FromB.Cero, and any other source sets FromA.Cero. Valid destinations
        /// are A, B, (B) or a memory address given as a literal or a label.
        /// </summary>
        private void MovCode(string args)
        {
            if (!rxdual.IsMatch(args))
            {
                return; }
            Match m = null;
            Arithmetic code = new Arithmetic();
            m = rxdual.Match(args);
            // Group 1 is the destination. A parenthesized literal such as (10h) becomes address
            // 16, while a parenthesized name is kept as a label for End.
            switch (m.Groups[1].Value)
            {
                case "A":
                    code.objetive = Objetive.A; break;
                case "B":
                    code.objetive = Objetive.B; break;
                case "(B)":
                    code.objetive = Objetive.MemB; break;
                default:
                    if(rxparentesis.IsMatch(m.Groups[1].Value))
                    {
                        code.objetive = Objetive.Mem;
                        Match m1 = rxparentesis.Match(m.Groups[1].Value);
                        if (rxliteral.IsMatch(m1.Groups[1].Value))
                            code.literal = num.getDec(m1.Groups[1].Value, linenumber);
                        else
                            code.label = m1.Groups[1].Value;
                    }
                    else
                    {
                        return;
                    }
                    break;
            }
            // Group 3 is the source. A,A, B,B and (B),B are rejected.
            switch (m.Groups[3].Value)
            {
                case "A":
                    code.fromb = FromB.Cero;
                    if (code.objetive == Objetive.A) return;
                    break;
                case "B":
                    code.froma = FromA.Cero;
                    if (code.objetive == Objetive.B || code.objetive == Objetive.MemB) return;
                    break;
                case "(B)":
                    code.froma = FromA.Cero;
                    code.fromb = FromB.MemB;
                    break;
                default:
                    if (rxparentesis.IsMatch(m.Groups[3].Value))
                    {
                        code.froma = FromA.Cero;
                        code.fromb = FromB.Mem;
                        Match m1 = rxparentesis.Match(m.Groups[3].Value);
                        if (rxliteral.IsMatch(m1.Groups[1].Value))
                            code.literal = num.getDec(m1.Groups[1].Value, linenumber);
                        else
                            code.label = m1.Groups[1].Value;
                    }
                    else
                    {
                        // A bare source is an immediate: a literal is decoded now, and anything
                        // else is kept as a label.
                        if (rxliteral.IsMatch(m.Groups[3].Value))
                        {
                            code.fromb = FromB.Lit;
                            code.froma = FromA.Cero;
                            code.literal = num.getDec(m.Groups[3].Value, linenumber);
                        }
                        else
                        {
                            code.fromb = FromB.Lit;
                            code.froma = FromA.Cero;
                            code.label = m.Groups[3].Value;
                        }
                    }
                    break;
            }
            // A memory destination cannot take a memory source at all. A destination given by
            // address (Mem) also cannot take an immediate, because the address already fills the
            // single literal/label slot. (B) needs no slot, so MOV (B),5 is accepted while MOV
            // (x),5 is not.
            if (code.objetive == Objetive.Mem || code.objetive == Objetive.MemB)
            {
                if (code.fromb == FromB.MemB || code.fromb == FromB.Mem) return;
            }
            if (code.objetive == Objetive.Mem && code.fromb == FromB.Lit) return;
            AddInstrucction(code);
        }
        /// <summary>
        /// Builds the two-input operations ADD, SUB, AND, OR and XOR. A single operand must be a
        /// memory reference, and memory then becomes the destination. With two operands, the first
        /// must be A or B and the second can be a register, (B), memory or an immediate.
        /// </summary>
        private void AddCode(string args, Operation operation)
        {
            if (!rxsingle.IsMatch(args) && !rxdual.IsMatch(args))
            { return; }
            Match m = null;
            Arithmetic code = new Arithmetic();
            if (rxsingle.IsMatch(args))
            {
                if (!rxparentesis.IsMatch(args)) return;
                m = rxparentesis.Match(args);
                code.objetive = Objetive.Mem;
                if (rxliteral.IsMatch(m.Groups[1].Value))
                    code.literal = num.getDec(m.Groups[1].Value, linenumber);
                else
                    code.label = m.Groups[1].Value;
            }
            else
            if (rxdual.IsMatch(args))
            {
                m = rxdual.Match(args);
                switch (m.Groups[1].Value)
                {
                    case "A":
                        code.objetive = Objetive.A;
                        break;
                    case "B":
                        code.objetive = Objetive.B;
                        break;
                    default:
                        return;
                }
                switch (m.Groups[3].Value)
                {
                    case "A":
                        if (code.objetive == Objetive.A) return;
                        break;
                    case "B":
                        if (code.objetive == Objetive.B) return;
                        break;
                    case "(B)":
                        code.fromb = FromB.MemB;
                        break;
                    default:
                        if (rxparentesis.IsMatch(m.Groups[3].Value))
                        {
                            code.fromb = FromB.Mem;
                            Match m1 = rxparentesis.Match(m.Groups[3].Value);
                            if (rxliteral.IsMatch(m1.Groups[1].Value))
                                code.literal = num.getDec(m1.Groups[1].Value, linenumber);
                            else
                                code.label = m1.Groups[1].Value;
                        }
                        else
                        {
                            if (rxliteral.IsMatch(m.Groups[3].Value))
                            {
                                code.fromb = FromB.Lit;
                                code.literal = num.getDec(m.Groups[3].Value, linenumber);
                            }
                            else
                            {
                                code.fromb = FromB.Lit;
                                code.label = m.Groups[3].Value;
                            }
                        }
                        break;
                }
            }
            // With B as destination, only a form that leaves froma at FromA.A and fromb at FromB.B
            // gets through. Any source that sets fromb, whether memory, (B) or an immediate, fails
            // this test and the line is rejected.
            if (code.objetive == Objetive.B)
                if (code.froma != FromA.A || code.fromb != FromB.B)
                { return; }
            code.operation = operation;
            AddInstrucction(code);
        }
        /// <summary>
        /// Shared by NOT, SHL and SHR, which take one input. The operand is either a memory
        /// reference (x), which is also the destination, or A or B as destination with A as the
        /// only accepted source, e.g. SHL B,A.
        /// </summary>
        private void NotCode(string args, Operation operation)
        {
            if (!rxsingle.IsMatch(args) && !rxdual.IsMatch(args))
                return;
            Arithmetic code = new Arithmetic();
            Match m;
            if (rxsingle.IsMatch(args))
            {
                if (!rxparentesis.IsMatch(args)) return;
                m = rxparentesis.Match(args);
                code.objetive = Objetive.Mem;
                if (rxliteral.IsMatch(m.Groups[1].Value))
                    code.literal = num.getDec(m.Groups[1].Value, linenumber);
                else
                    code.label = m.Groups[1].Value;
            }
            else
            if (rxdual.IsMatch(args))
            {
                m = rxdual.Match(args);
                switch (m.Groups[1].Value)
                {
                    case "A":
                        code.objetive = Objetive.A;
                        break;
                    case "B":
                        code.objetive = Objetive.B;
                        break;
                    default:
                        return;
                }
                switch (m.Groups[3].Value)
                {
                    case "A":
                        break;
                    default:
                        return;
                }
            }
            code.operation = operation;
            AddInstrucction(code);
        }
        /// <summary>
        /// INC accepts only B. The result goes to B with the A input replaced by the constant
        /// FromA.One.
        /// </summary>
        private void IncCode(string args)
        {
            if (!rxsingle.IsMatch(args))
                return;
            Arithmetic code = new Arithmetic();
            switch (args)
            {
                case "B":
                    code.objetive = Objetive.B;
                    code.froma = FromA.One;
                    break;
                default:
                    return;
            }
            AddInstrucction(code);
        }
        /// <summary>
        /// DEC accepts only A, encoded as A minus the immediate 1.
        /// </summary>
        private void DecCode(string args)
        {
            if (!rxsingle.IsMatch(args))
                return;
            Arithmetic code = new Arithmetic();
            switch (args)
            {
                case "A":
                    code.objetive = Objetive.A;
                    code.fromb = FromB.Lit;
                    code.operation = Operation.Sub;
                    code.literal = 1;
                    break;
                default:
                    return;
            }
            AddInstrucction(code);
        }
        /// <summary>
        /// Compares by emitting a subtraction with A as the first input. Only A,B and A,&lt;literal
        /// or label&gt; reach AddInstrucction; memory sources and A,A return early, so GetCode
        /// reports them.
        /// </summary>
        private void CmpCode(string args)
        {
            if (!rxdual.IsMatch(args))
            { return; }
            Match m = null;
            Arithmetic code = new Arithmetic();
            m = rxdual.Match(args);
            switch (m.Groups[1].Value)
            {
                case "A":
                    break;
                default:
                    return;
            }
            switch (m.Groups[3].Value)
            {
                case "A":
                    return;
                case "B":
                    break;
                case "(B)":
                    code.fromb = FromB.MemB;
                    return;
                default:
                    if (rxparentesis.IsMatch(m.Groups[3].Value))
                    {
                        code.fromb = FromB.Mem;
                        Match m1 = rxparentesis.Match(m.Groups[3].Value);
                        if (rxliteral.IsMatch(m1.Groups[1].Value))
                            code.literal = num.getDec(m1.Groups[1].Value, linenumber);
                        else
                            code.label = m1.Groups[1].Value;
                        return;
                    }
                    else
                    {
                        if (rxliteral.IsMatch(m.Groups[3].Value))
                        {
                            code.fromb = FromB.Lit;
                            code.literal = num.getDec(m.Groups[3].Value, linenumber);
                        }
                        else
                        {
                            code.fromb = FromB.Lit;
                            code.label = m.Groups[3].Value;
                        }
                    }
                    break;
            }
            code.operation = Operation.Sub;
            AddInstrucction(code);
        }
        /// <summary>
        /// Builds a jump with the given condition. A literal target is an absolute ROM address
        /// decoded now, so JMP 10h jumps to 16. Anything else becomes a label, the whole argument
        /// text, for End to resolve.
        /// </summary>
        private void JumpCode(string args, Jump comparizon)
        {
            if (!rxlabel.IsMatch(args) && !rxliteral.IsMatch(args))
                return;
            Logic code = new Logic();
            if (rxliteral.IsMatch(args))
            {
                code.literal = num.getDec(args, linenumber);
            }
            else
            {
                code.label = args;
            }
            code.jump = comparizon;
            AddInstrucction(code);
        }
        /// <summary>
        /// Works like an unconditional jump, but the record is typed as a call and set to move the
        /// stack pointer down in the same instruction.
        /// </summary>
        private void CallCode(string args)
        {
            if (!rxlabel.IsMatch(args) && !rxliteral.IsMatch(args))
                return;
            Logic code = new Logic();
            code.type = LogicType.Call;
            code.sp = SP.Down;
            if (rxliteral.IsMatch(args))
            {
                code.literal = num.getDec(args, linenumber);
            }
            else
            {
                code.label = args;
            }
            AddInstrucction(code);
        }
        /// <summary>
        /// Emits two instructions: a separate stack-pointer-up step first, then the return itself.
        /// </summary>
        private void RetCode()
        {
            Logic code = new Logic();
            code.type = LogicType.Ret;
            // Has to come before the return is added, so that the return is the last instruction
            // and receives the source text in GetCode.
            SPCode();
            AddInstrucction(code);
        }
        private void NopCode()
        {
            Arithmetic code = new Arithmetic();
            AddInstrucction(code);
        }
        /// <summary>
        /// Writes A or B to the memory cell at the stack pointer and sets the stack pointer to move
        /// down in the same instruction. As in MovCode, the input that is not used is set to zero.
        /// </summary>
        private void PushCode(string args)
        {
            if (!rxsingle.IsMatch(args))
                return;
            Arithmetic code = new Arithmetic();
            code.objetive = Objetive.MemSP;
            code.sp = SP.Down;
            switch(args)
            {
                case "A":
                    code.fromb = FromB.Cero;
                    break;
                case "B":
                    code.froma = FromA.Cero;
                    break;
                default:
                    return;
            }
            AddInstrucction(code);
        }
        /// <summary>
        /// Mirrors PUSH: emits a stack-pointer-up step, then loads the cell at the stack pointer
        /// into A or B, so POP costs two instructions.
        /// </summary>
        private void PopCode(string args)
        {
            if (!rxsingle.IsMatch(args))
                return;
            Arithmetic code = new Arithmetic();
            code.froma = FromA.Cero;
            code.fromb = FromB.MemSP;
            switch (args)
            {
                case "A":
                    code.objetive = Objetive.A;
                    break;
                case "B":
                    code.objetive = Objetive.B;
                    break;
                default:
                    return;
            }
            SPCode();
            AddInstrucction(code);
        }
        /// <summary>
        /// Reads the input into A, B or the cell at (B). The second operand must be a bare literal
        /// or label, because register and memory forms return early; it goes into the record's
        /// literal or label slot.
        /// </summary>
        private void InCode(string args)
        {
            if (!rxdual.IsMatch(args))
                return;
            Arithmetic code = new Arithmetic();
            Match m = rxdual.Match(args);
            code.froma = FromA.Input;
            code.fromb = FromB.Cero;
            switch(m.Groups[1].Value)
            {
                case "A": code.objetive = Objetive.A; break;
                case "B": code.objetive = Objetive.B; break;
                case "(B)": code.objetive = Objetive.MemB; break;
                default: return;
            }
            switch(m.Groups[3].Value)
            {
                case "A":
                case "B":
                case "(B)":
                   return;
                default:
                    if (rxparentesis.IsMatch(m.Groups[3].Value))
                        return;
                    break;
            }
            if (rxliteral.IsMatch(m.Groups[3].Value))
                code.literal = num.getDec(m.Groups[3].Value, linenumber);
            else
                code.label = m.Groups[3].Value;
            AddInstrucction(code);
        }
        /// <summary>
        /// Builds an output instruction with A as its first input; no other first operand is
        /// accepted. The second may be B, (B), a memory reference or an immediate.
        /// </summary>
        private void OutCode(string args)
        {
            if (!rxdual.IsMatch(args))
                return;
            Arithmetic code = new Arithmetic();
            Match m = rxdual.Match(args);
            code.objetive = Objetive.Out;
            switch (m.Groups[1].Value)
            {
                case "A": code.froma = FromA.A; break;
                default: return;
            }
            switch (m.Groups[3].Value)
            {
                case "A":
                    return;
                case "B":
                    break;
                case "(B)":
                    code.fromb = FromB.MemB;
                    break;
                default:
                    if (rxparentesis.IsMatch(m.Groups[3].Value))
                    {
                        code.fromb = FromB.Mem;
                        Match m1 = rxparentesis.Match(m.Groups[3].Value);
                        if (rxliteral.IsMatch(m1.Groups[1].Value))
                            code.literal = num.getDec(m1.Groups[1].Value, linenumber);
                        else
                            code.label = m1.Groups[1].Value;
                    }
                    else
                    {
                        if (rxliteral.IsMatch(m.Groups[3].Value))
                        {
                            code.fromb = FromB.Lit;
                            code.literal = num.getDec(m.Groups[3].Value, linenumber);
                        }
                        else
                        {
                            code.fromb = FromB.Lit;
                            code.label = m.Groups[3].Value;
                        }
                    }
                    break;
            }
            AddInstrucction(code);
        }
        /// <summary>
        /// Adds a stack-pointer step whose stored text is a comment rather than source. The
        /// negative flag selects a step down instead of up.
        /// </summary>
        private void SPCode(bool negative = false)
        {
            Arithmetic code = new Arithmetic();
            if (!negative)
            {
                code.sp = SP.Up;
                code.line = "// SP++";
            }
            else
            {
                code.sp = SP.Down;
                code.line = "// SP--";
            }
            AddInstrucction(code);
        }
        #endregion
        
        #region End
        /// <summary>
        /// Closes the data section. When any value was stored, it emits MOV B,0, so B is zero
        /// instead of holding the last data value.
        /// </summary>
        internal void DataEnd()
        {
            if (ramaddress > 0)
                GetCode("MOV", "B,0");
        }
        /// <summary>
        /// Labels still pending after the last instruction are bound to romaddress, one past the
        /// end, so a trailing label is valid. All references are then resolved.
        /// </summary>
        internal void End()
        {
            foreach (string v in nextlabels)
            {
                AddLabel(v, romaddress);
            }
            nextlabels.Clear();
            CompleteAsembly();
        }
        /// <summary>
        /// Second pass over all instructions. It resolves each label through labeldic, then
        /// rewrites the stored line in upper case so it shows numbers instead of names, with
        /// literals in decimal.
        /// </summary>
        private void CompleteAsembly()
        {
            foreach (Base c in codelist)
            {
                // TryGetValue writes straight into c.literal, so a miss sets it to 0. A Logic
                // record then gets its own index + 1 instead, so an unresolved jump at address 5
                // targets 6, the next instruction.
                if (c.label != null && c.label != "" && !labeldic.TryGetValue(c.label, out c.literal))
                {
                    if (c is Logic)
                        c.literal = codelist.ToList().IndexOf(c) + 1;
                    ReportError("Línea [" + c.linenumber.ToString(new string('0', 4)) + "] Error - Compilación: [ " + c.line + " ] Nombre " + c.label + " no existe.");
                }
                // Example: with x at 3, MOV A,(x) becomes MOV A,(3) through the second pattern,
                // and MOV (x),B becomes MOV (3),B through the first. Without a label, literals are
                // swapped for their value, so MOV A,1Fh becomes MOV A,31.
                if (c is Arithmetic)
                {
                    if(c.label != null)
                    {
                        if (rxarithmeticlabelremplace1.IsMatch(c.line))
                        { c.line = rxarithmeticlabelremplace1.Replace(c.line, " ${1}" + c.literal + "${3}${4}").ToUpper(); }
                        else if (rxarithmeticlabelremplace2.IsMatch(c.line))
                        { c.line = rxarithmeticlabelremplace2.Replace(c.line, " ${1}${2}" + c.literal + "${4}").ToUpper(); }
                    }
                    else if (rxliteralremplace.IsMatch(c.line))
                    {
                        c.line = rxliteralremplace.Replace(c.line, c.literal + "").ToUpper();
                    }
                }
                else
                if(c is Logic)
                {
                    // Only label targets are rewritten: the last word of JMP loop becomes JMP 7 if
                    // loop is at 7, and a numeric target keeps its original spelling.
                    if (c.label != null)
                    {
                        if (rxlogiclableremplace.IsMatch(c.line))
                            c.line = rxlogiclableremplace.Replace(c.line, " " + c.literal).ToUpper();
                        else if (rxliteralremplace.IsMatch(c.line))
                            c.line = rxliteralremplace.Replace(c.line, c.literal + "").ToUpper();
                    }
                }
            }
        }
        
        #endregion
        #region Clear
        /// <summary>
        /// Resets addresses, counters, labels and instructions, so the next assembly starts again
        /// at ROM and RAM address 0.
        /// </summary>
        internal void Clear()
        {
            romaddress = 0;
            ramaddress = 0;
            variables = 0;
            labeldic.Clear();
            codelist.Clear();
            nextlabels.Clear();
        }
        #endregion
    }
}
