/*
 * Runs an assembled program one instruction at a time on a background thread. It emulates
 * registers A and B, a program counter, a stack pointer and a RAM, with RAM size, ROM size and ALU
 * width derived from Config bit counts. Start sizes the machine, calls Clear, opens an in-memory
 * debug log and starts TestThread, which runs Test; Test feeds each instruction to Do, which
 * dispatches to DoArithmetic or DoLogic and then moves SP. RAM and Stack are two dictionaries over
 * one address range, so the read and write helpers check both and report overlaps. Warnings go out
 * through ReportError, and UI refresh events fire only while TestSpeed is below 10.
 */
using Assembler.Code;
using static Assembler.Code.Enums;
using Assembler.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;

namespace Assembler.Controller
{
    internal class AssemblyTester : BaseController
    {
        /// <summary>
        /// When true, Do appends one trace row per executed instruction; End writes Debug.txt if
        /// this is set or if any row was logged.
        /// </summary>
        internal bool Debug = false;
        internal int DebugLines = 0;

        /// <summary>
        /// Count of executed instructions, shown as the first column of each trace row.
        /// </summary>
        private double Cicle = 0;
        /// <summary>
        /// DebugStream writes into DebugMem; both are created in Start and disposed in End, so End
        /// must follow Start.
        /// </summary>
        private MemoryStream DebugMem;
        private StreamWriter DebugStream;
        /// <summary>
        /// PC before the current instruction; Test compares it with PC afterwards to detect an
        /// instruction that left PC unchanged.
        /// </summary>
        private int LastPC;

        internal IIO IO;
        internal LinkedList<Base> codelist;
        internal Thread TestThread;
        /// <summary>
        /// Speed 0 pauses the run, and 10 runs with no delay and without the Tick, RAMChange and
        /// StackChange notifications.
        /// </summary>
        internal double TestSpeed = 0d; //=> 0 a 10 speed

        internal int RegA;
        internal int RegB;
        internal int Display;
        internal int Led;
        internal int PC;
        /// <summary>
        /// Clear places SP at the top RAM address, and Do wraps it at both ends of RAM.
        /// </summary>
        internal int SP;
        /// <summary>
        /// Unmasked result of the last ALU operation; DoLogic masks it to the ALU width before
        /// comparing.
        /// </summary>
        internal int LastResult;
        /// <summary>
        /// Carry and overflow of the last ALU operation, reset before each one and read by the
        /// OnCarryOut and OnOverFlow jumps.
        /// </summary>
        internal bool LastCo;
        internal bool LastOv;

        internal event Action RAMChange;
        internal event Action StackChange;
        /// <summary>
        /// Given the instruction literal, returns the input value; with several handlers, the value
        /// of the last one is used, as with any multicast delegate.
        /// </summary>
        internal event Func<int, int> Input;
        /// <summary>
        /// Receives RegA and the right operand when an instruction targets Out.
        /// </summary>
        internal event Action<int, int> OutPut;
        internal event Action<bool> Tick;
        internal event Action IOClose;
        /// <summary>
        /// RAM and Stack share the addresses 0 to ramsize-1, and an address is kept in at most one
        /// of them. Each helper updates an existing entry in the other dictionary rather than
        /// adding a second one.
        /// </summary>
        internal Dictionary<int, int> RAM;
        internal Dictionary<int, int> Stack;

        private Config config;
        private int ramsize;
        private int romsize;
        /// <summary>
        /// max is two to the ALU bit count: max-1 masks results and max&gt;&gt;1 is the sign bit,
        /// e.g. 255 and 128 with 8 bits.
        /// </summary>
        private int max;

        /// <summary>
        /// Source line number and text of the instruction being run, quoted in warning messages.
        /// </summary>
        internal int linenumber;
        internal string line;

        internal AssemblyTester()
        {
            RAM = new Dictionary<int, int>();
            Stack = new Dictionary<int, int>();
            Clear();
        }

        /// <summary>
        /// Wires the IO module into the Input and OutPut events, and routes its error and close
        /// notifications through ReportError and IOClose; a null module leaves all events as they
        /// are.
        /// </summary>
        internal void LoadIO(IIO IO)
        {
            this.IO = IO;
            if (IO != null)
            {
                Input += IO.Input;
                OutPut += IO.Output;
                IO.error += ReportError;
                IO.close += onIOClose;
            }
        }

        internal void onIOClose()
        {
            if (IOClose != null) IOClose();
        }

        internal void Clear()
        {
            RegA = 0;
            RegB = 0;
            Display = 0;
            Led = 0;
            PC = 0;
            // SP starts at the top RAM address; Start sets ramsize before calling Clear, so the
            // value is right there.
            SP = ramsize - 1;
            LastResult = 0;

            DebugLines = 0;

            RAM.Clear();
            Stack.Clear();

            // A new Thread is made on every Clear because a thread that has been started cannot be
            // started again.
            TestThread = new Thread(Test);
            TestThread.IsBackground = true;

            Cicle = 0;

            // A failure inside the IO module's Clear is reported as a warning rather than thrown
            // on.
            if (IO != null)
            {
                try
                {
                    IO.Clear();
                }
                catch (Exception)
                {
                    ReportError("Error - IO.dll falló en la limpieza.");
                }
            }
        }

        /// <summary>
        /// Sends the final notifications, with Tick(true) marking the end, dumps the debug log to
        /// Debug.txt in the working directory, and then aborts TestThread, the thread that runs
        /// Test.
        /// </summary>
        internal void End()
        {
            if (Tick != null) Tick(true);
            if (RAMChange != null) RAMChange();
            if (StackChange != null) StackChange();
            if (Debug || DebugLines > 0)
            {
                using (FileStream file = new FileStream("Debug.txt", FileMode.OpenOrCreate))
                {
                    // OpenOrCreate keeps an existing file's contents, so SetLength(0) truncates an
                    // older, longer log first.
                    file.SetLength(0);
                    // The StreamWriter buffers its text, so it is flushed before its MemoryStream
                    // is copied out.
                    DebugStream.Flush();
                    DebugMem.WriteTo(file);
                    file.Flush();
                }
            }
            DebugStream.Dispose();
            DebugMem.Dispose();
            TestThread.Abort();
        }

        /// <summary>
        /// Derives each size as a power of two from the config bit counts, e.g. ram_bits 8 gives
        /// 256 addresses, then resets all state before starting the thread.
        /// </summary>
        internal void Start(LinkedList<Base> codelist, Config config)
        {
            this.ramsize = (int)Math.Pow(2, config.ram_bits);
            this.romsize = (int)Math.Pow(2, config.rom_bits);
            this.max = (int)Math.Pow(2, config.alu_bits);
            this.config = config;
            Clear();

            this.codelist = codelist;

            DebugMem = new MemoryStream();

            DebugStream = new StreamWriter(DebugMem);
            DebugStream.WriteLine(" N° | PC ".PadRight(12) + "Instrucción".PadRight(10) + " [RegA|RegB]");
            DebugStream.WriteLine("".PadRight(34, '-'));

            TestThread.Start();
        }

        /// <summary>
        /// Warns once when the program holds more instructions than the ROM. PC always wraps modulo
        /// romsize, so instructions at index romsize and above are never reached.
        /// </summary>
        private void Test()
        {
            //Cabecera
            if ((codelist.Count) > romsize) ReportError("Alerta - ROM Sobrepasada en " + (codelist.Count - romsize) + " instrucciones que no se podrán ejecutar.");

            //Cuerpo
            while (PC < codelist.Count)
            {
                // The delay is 1000 - 70*TestSpeed ms, e.g. 650 ms at speed 5; at speed 0 the
                // sleep repeats until the speed is raised, which pauses the run.
                if (TestSpeed != 10)
                {
                    do Thread.Sleep((int)(1000 - TestSpeed * 70));
                    while (TestSpeed == 0);
                }

                LastPC = PC;
                // ElementAt walks the linked list from its head, so each step costs time in
                // proportion to PC.
                Do(codelist.ElementAt(PC));

                if ((Tick != null) && (TestSpeed != 10)) Tick(false);
                // An instruction that leaves PC where it was, such as a jump to its own address,
                // would repeat forever, so the run ends here.
                if (PC == LastPC)
                {
                    ReportError("Alerta - Test terminado por loop cerrado ( PC " + PC + " ).");
                    End();
                }
            }

            // Reached once PC moves past the last instruction.
            ReportError("Alerta - Test terminado por fin de la ROM ( PC " + (codelist.Count - 1) + " ).");
            End();
        }

        /// <summary>
        /// Warns on an address past the end of RAM, then wraps it modulo ramsize, e.g. address 260
        /// with 256 addresses writes to 4.
        /// </summary>
        private void WriteRAM(int address, int value)
        {
            if (address > ramsize - 1) { ReportError("Línea [" + linenumber.ToString("0000") + "] Alerta - Ejecución: [ " + line + " ] Dirección supera la RAM."); }
            address %= (ramsize);
            if (!RAM.ContainsKey(address))
            {
                if (!Stack.ContainsKey(address))
                {
                    RAM.Add(address, value);
                }
                else
                {
                    // An address already held by the stack stays in Stack and is overwritten
                    // there.
                    ReportError("Línea [" + linenumber.ToString("0000") + "] Alerta - Ejecución: [ " + line + " ] Superposición de RAM a Stack.");
                    Stack[address] = value;
                }
                // The top address is where SP starts, so a new RAM entry there warns of meeting
                // the stack.
                if (address == ramsize - 1) ReportError("Línea [" + linenumber.ToString("0000") + "] Alerta - Ejecución: [ " + line + " ] RAM operó en el comienzo del Stack.");
            }
            else
            {
                RAM[address] = value;
            }
            if ((RAMChange != null) && (TestSpeed != 10)) RAMChange();
        }

        /// <summary>
        /// Writes at the current SP without moving it; Do changes SP afterwards according to the
        /// instruction's sp field.
        /// </summary>
        private void WriteStack(int value)
        {
            if (!Stack.ContainsKey(SP))
            {
                if (!RAM.ContainsKey(SP))
                {
                    Stack.Add(SP, value);
                }
                else
                {
                    ReportError("Línea [" + linenumber.ToString("0000") + "] Alerta - Ejecución: [ " + line + " ] Superposición del Stack a RAM.");
                    RAM[SP] = value;
                }
                // Address 0 is the start of RAM, so a new stack entry there warns of meeting it.
                if (SP == 0) ReportError("Línea [" + linenumber.ToString("0000") + "] Alerta - Ejecución: [ " + line + " ] Stack operó en el comienzo de la RAM.");
            }
            else
            {
                Stack[SP] = value;
            }
            if ((StackChange != null) && (TestSpeed != 10)) StackChange();
        }

        /// <summary>
        /// Reading an address never written adds it to RAM as 0 with a warning, so a second read of
        /// it is silent.
        /// </summary>
        private int ReadRAM(int address)
        {
            if (address > ramsize - 1) { ReportError("Línea [" + linenumber.ToString("0000") + "] Alerta - Ejecución: [ " + line + " ] Dirección supera la RAM."); }
            address %= ramsize;
            if (!RAM.ContainsKey(address))
            {
                if (!Stack.ContainsKey(address))
                {
                    RAM.Add(address, 0);
                    ReportError("Línea [" + linenumber.ToString("0000") + "] Alerta - Ejecución: [ " + line + " ] Lectura de una dirección de RAM virgen.");
                    return 0;
                }
                else
                {
                    // A stack entry at that address is returned instead, with a warning.
                    ReportError("Línea [" + linenumber.ToString("0000") + "] Alerta - Ejecución: [ " + line + " ] Lectura de una dirección de Stack por RAM.");
                    return Stack[address];
                }
            }
            else
            {
                return RAM[address];
            }
        }

        /// <summary>
        /// Same lookup as ReadRAM but at SP and with the dictionaries swapped; an unwritten SP is
        /// added to Stack as 0.
        /// </summary>
        private int ReadStack()
        {
            if (!Stack.ContainsKey(SP))
            {
                if (!RAM.ContainsKey(SP))
                {
                    Stack.Add(SP, 0);
                    ReportError("Línea [" + linenumber.ToString("0000") + "] Alerta - Ejecución: [ " + line + " ] Lectura de una dirección de Stack virgen.");
                    return 0;
                }
                else
                {
                    ReportError("Línea [" + linenumber.ToString("0000") + "] Alerta - Ejecución: [ " + line + " ] Lectura de una dirección de RAM por Stack.");
                    return RAM[SP];
                }
            }
            else
            {
                return Stack[SP];
            }
        }

        /// <summary>
        /// Records the source position for warnings, runs the instruction, then moves SP with
        /// wraparound. Up from ramsize-1 goes to 0, and Down from 0 goes to ramsize-1. Code that is
        /// neither Arithmetic nor Logic leaves PC unchanged, which Test treats as a closed loop.
        /// </summary>
        internal void Do(Base code)
        {
            linenumber = code.linenumber;
            line = code.line;
            if (code is Arithmetic) DoArithmetic((Arithmetic)code); else if (code is Logic) DoLogic((Logic)code);

            switch (code.sp)
            {
                case Assembler.Code.Enums.SP.Up:
                    SP = SP == ramsize - 1 ? 0 : SP + 1;
                    break;

                case Assembler.Code.Enums.SP.Down:
                    SP = SP == 0 ? ramsize - 1 : SP - 1;
                    break;
            }

            Cicle++;
            if (Debug)
            {
                // Trace row with the cycle count, the PC of the instruction, its text, then RegA
                // and RegB in upper-case hex.
                DebugStream.WriteLine(((Cicle.ToString("0000") + "|" + LastPC.ToString("0000")).PadRight(12) + code.line.PadRight(10) + " [" + RegA.ToString("x4").ToUpper() + "|" + RegB.ToString("x4").ToUpper() + "]"));
                DebugLines++;
            }
        }

        /// <summary>
        /// Picks the left operand from A, 0, 1 or input, and the right one from B, 0, the literal
        /// or a memory read. It applies the operation, sets carry and overflow, stores the result
        /// masked to the ALU width and advances PC modulo romsize.
        /// </summary>
        internal void DoArithmetic(Arithmetic code)
        {
            int result = 0;
            int left = 0;
            int right = 0;
            switch (code.froma)
            {
                case FromA.A:
                    left = RegA;
                    break;

                case FromA.Cero:
                    left = 0;
                    break;

                case FromA.One:
                    left = 1;
                    break;

                case FromA.Input:
                    // With no input handler, or when the handler throws, left stays 0.
                    if (Input != null)
                    {
                        try
                        {
                            left = Input(code.literal);
                        }
                        catch (Exception e)
                        {
                            ReportError("Alerta - IO.dll falló en el input: " + e.Message);
                        }
                    }
                    break;
            }

            switch (code.fromb)
            {
                case FromB.B:
                    right = RegB;
                    break;

                case FromB.Cero:
                    right = 0;
                    break;

                case FromB.Lit:
                    right = code.literal;
                    break;

                case FromB.Mem:
                    right = ReadRAM(code.literal);
                    break;

                case FromB.MemB:
                    right = ReadRAM(RegB);
                    break;

                case FromB.MemSP:
                    right = ReadStack();
                    break;
            }

            LastCo = false;
            LastOv = false;

            switch (code.operation)
            {
                // ALU
                case Operation.Sum:
                    // Carry is set when the unmasked sum exceeds max-1, e.g. with 8 bits
                    // 200+100=300 sets carry and stores 44.
                    result = left + right;
                    // CO
                    LastCo = (result) > (max - 1);

                    // OV
                    if (((left & (max >> 1)) > 0) && ((right & (max >> 1)) > 0))
                    {
                        // Two operands with the sign bit set whose sum lacks it overflow, e.g.
                        // 128+128=256 has bit 128 clear.
                        LastOv = (result & (max >> 1)) == 0;
                    }
                    else if (((left & (max >> 1)) == 0) && ((right & (max >> 1)) == 0))
                    {
                        // Two operands without the sign bit whose sum has it overflow, e.g.
                        // 100+100=200 sets bit 128.
                        LastOv = (result & (max >> 1)) > 0;
                    }
                    break;

                case Operation.Sub:
                    // Carry here means no borrow: it is set when left >= right, e.g. 5-3 sets it
                    // and 3-5 clears it.
                    result = left - right;
                    // CO
                    LastCo = result >= 0;

                    // OV
                    if (((left & (max >> 1)) > 0) && ((right & (max >> 1)) == 0))
                    {
                        // Operands with different sign bits overflow when the result's sign bit
                        // differs from left's, e.g. with 8 bits 128-1=127 has bit 128 clear.
                        LastOv = (result & (max >> 1)) == 0;
                    }
                    else if (((left & (max >> 1)) == 0) && ((right & (max >> 1)) > 0))
                    {
                        LastOv = (result & (max >> 1)) > 0;
                    }
                    break;

                case Operation.And:
                    result = left & right;
                    break;

                case Operation.Or:
                    result = left | right;
                    break;

                case Operation.Xor:
                    result = left ^ right;
                    break;

                case Operation.Not:
                    // ~left sets every upper bit, so it is taken as unsigned and reduced modulo
                    // max, e.g. left 5 with max 256 gives 250.
                    result = (int)((uint)(~left) % max);
                    break;

                case Operation.ShiftR:
                    // Carry is the bit shifted out, the lowest bit of left.
                    LastCo = (left % 2) > 0;
                    result = left >> 1;
                    break;

                case Operation.ShiftL:
                    // Carry is the top ALU bit of left, e.g. with 8 bits it is set for left 128 to
                    // 255; the shifted result is masked below.
                    LastCo = (left / (max / 2)) > 0;
                    result = left << 1;
                    break;
            }

            // Stored values are cut to the ALU width, while LastResult keeps the unmasked result.
            int write = result & (max - 1);

            switch (code.objetive)
            {
                case Objetive.A:
                    RegA = write;
                    break;

                case Objetive.B:
                    RegB = write;
                    break;

                case Objetive.Mem:

                    WriteRAM(code.literal, write);
                    break;

                case Objetive.MemB:

                    WriteRAM(RegB, write);
                    break;

                case Objetive.MemSP:

                    WriteStack(write);
                    break;

                case Objetive.Out:
                    if (OutPut != null)
                    {
                        try
                        {
                            // Out passes RegA and the right operand to the IO module, not the
                            // computed result.
                            OutPut(RegA, right);
                        }
                        catch (Exception e)
                        {
                            ReportError("Alerta - IO.dll falló en el output: " + e.Message);
                        }
                    }
                    break;
            }

            LastResult = result;
            // PC wraps at the ROM size.
            PC++;
            PC %= romsize;
        }

        /// <summary>
        /// Advances PC first, so Call pushes the address of the next instruction at SP, and a jump
        /// that is not taken falls through to it. Call pushes before the condition is checked.
        /// </summary>
        internal void DoLogic(Logic code)
        {
            PC++;
            PC %= romsize;
            if (code.type == LogicType.Call) WriteStack(PC);
            // Masks LastResult to the ALU width and, in two's complement mode, maps a set sign bit
            // to a negative value, e.g. 200 with 8 bits becomes 200-256=-56. Otherwise the value
            // stays in 0..max-1, so Lower never jumps.
            int result = config.two_complement ? ((LastResult & (max - 1) & (max >> 1)) != 0 ? (-1 - (max - 1)) + (LastResult & (max - 1)) : LastResult & (max - 1)) : LastResult & (max - 1);
            bool go = false;

            switch (code.jump)
            {
                // None jumps unconditionally.
                case Jump.None:
                    go = true;
                    break;

                case Jump.Equal:
                    if (result == 0) go = true;
                    break;

                case Jump.NotEqual:
                    if (result != 0) go = true;
                    break;

                case Jump.Greater:
                    if (result > 0) go = true;
                    break;

                case Jump.GreaterEqual:
                    if (result >= 0) go = true;
                    break;

                case Jump.Lower:
                    if (result < 0) go = true;
                    break;

                case Jump.LowerEqual:
                    if (result <= 0) go = true;
                    break;

                case Jump.OnCarryOut:
                    if (LastCo) go = true;
                    break;

                case Jump.OnOverFlow:
                    if (LastOv) go = true;
                    break;
            }
            if (go)
            {
                // Ret takes the target from the stack at SP and other types from the literal, both
                // wrapped modulo romsize.
                if (code.type == LogicType.Ret) PC = ReadStack() % romsize;
                else PC = code.literal % romsize;
            }
        }
    }

    /// <summary>
    /// Forwards warning text to whoever subscribes to error; with no subscriber the message is
    /// dropped.
    /// </summary>
    public abstract class BaseController
    {
        public event Action<string> error;

        public void ReportError(string message)
        {
            if (error != null) error(message);
        }

        protected BaseController()
        {
        }
    }
}
