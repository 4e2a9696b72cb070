/*
 * Runs whole programs through Source.Run, then checks registers, RAM, stack, trace output and the
 * alerts the tester raises when a run stops.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Assembler.Tests
{
    public class EmulationTests
    {
        [Fact]
        public void StartRunsCallsStackAndConditionalJumps()
        {
            var errors = new List<string>();
            var tester = Source.Run("DATA:\nn 3\nCODE:\nMOV A,(n)\nloop: CALL step\nCMP A,0\nJNE loop\nPUSH B\nPOP A\nMOV (1),A\nJMP end\nstep: SUB A,1\nINC B\nINC B\nRET\nend: NOP\n", errors);

            // step takes 1 from A and adds 2 to B, so three passes from n = 3 leave A = 0 and B =
            // 6; PUSH B then POP A copies 6 into A.
            Assert.Equal(6, tester.RegA);
            Assert.Equal(6, tester.RegB);
            Assert.Equal(new Dictionary<int, int> { { 0, 3 }, { 1, 6 } }, tester.RAM);
            // Slot 255 is the only stack entry, and the popped value is still there.
            Assert.Equal(new Dictionary<int, int> { { 255, 6 } }, tester.Stack);
            Assert.Equal(new[] { "Alerta - Test terminado por fin de la ROM ( PC 17 )." }, errors);
        }

        [Fact]
        public void DebugWritesOneTraceLineForEachInstruction()
        {
            var errors = new List<string>();
            Source.Run("DATA:\nCODE:\nMOV A,1\nJMP end\nNOP\nend: ADD A,2\n", errors, debug: true);

            // The trace is written to Debug.txt in the working directory; the bracketed 0003 on
            // the last line matches A = 1 + 2.
            string[] trace = File.ReadAllLines("Debug.txt");
            Assert.Equal(5, trace.Length);
            Assert.StartsWith("0001|0000", trace[2]);
            Assert.StartsWith("0003|0003   ADD A,2", trace[4]);
            Assert.EndsWith("[0003|0000]", trace[4]);
        }

        [Fact]
        public void CarryAndOverflowJumps()
        {
            var errors = new List<string>();
            var tester = Source.Run("DATA:\nCODE:\nMOV A,200\nADD A,100\nJCR c1\nJMP fail\nc1: JOV fail\nMOV A,100\nADD A,100\nJCR fail\nJOV ok\nfail: MOV B,1\nJMP end\nok: MOV B,2\nend: NOP\n", errors);

            // With 8 bits, 200 + 100 wraps to 44 with carry but no overflow, while 100 + 100 = 200
            // sets overflow without carry, so JOV reaches ok.
            Assert.Equal(200, tester.RegA);
            Assert.Equal(2, tester.RegB);
        }

        [Theory]
        [InlineData(true, 1)]
        [InlineData(false, 2)]
        public void SignedJumpsFollowTwoComplement(bool twoComplement, int b)
        {
            var errors = new List<string>();
            var tester = Source.Run("DATA:\nCODE:\nMOV A,200\nCMP A,0\nJGT pos\nMOV B,1\nJMP end\npos: MOV B,2\nend: NOP\n", errors, new Config { two_complement = twoComplement });

            // Only with two_complement is 200 taken as negative, so JGT falls through and B stays
            // 1.
            Assert.Equal(b, tester.RegB);
        }

        [Fact]
        public void ClosedLoopStopsTheRun()
        {
            var errors = new List<string>();
            var tester = Source.Run("DATA:\nCODE:\nNOP\nhere: JMP here\nNOP\n", errors);

            // With an empty DATA section the NOP sits at 0 and the self-jump at 1, where the run
            // stops.
            Assert.Equal(1, tester.PC);
            Assert.Equal(new[] { "Alerta - Test terminado por loop cerrado ( PC 1 )." }, errors);
        }

        [Fact]
        public void ReadingUnwrittenRamWarnsOnce()
        {
            var errors = new List<string>();
            var tester = Source.Run("DATA:\nCODE:\nMOV A,(7)\nMOV B,(7)\n", errors);

            // The first read stores 0 at address 7, so the second read of it is not warned again.
            Assert.Equal(0, tester.RAM[7]);
            Assert.Equal("Línea [0003] Alerta - Ejecución: [ MOV A,(7) ] Lectura de una dirección de RAM virgen.", errors.First());
            Assert.Equal(2, errors.Count);
        }
    }
}
