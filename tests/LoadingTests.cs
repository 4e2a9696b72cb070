/*
 * Checks what ReadFile builds from source text: codelist lines and literals, label and RAM
 * bookkeeping, and the errors for bad syntax, bad names and oversized literals.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Assembler.Tests
{
    public class LoadingTests
    {
        [Fact]
        public void ReadFileListsDataAndCodeWithLabelsResolved()
        {
            var errors = new List<string>();
            var assembler = Source.Read("DATA:\nx 5\ny -3d\n-3d\nmsg \"H\ti\"\nCODE:\n// comentario\nstart: MOV A,(x)\nADD A,0Ah  // suma\nJMP end\nend: NOP\nFOO A\n", errors);

            // Each DATA value becomes MOV B then MOV (n),B; the unnamed -3d still takes RAM 2, the
            // string stores 72, 32 for the tab, 105 and a closing 0, and a final MOV B,0 ends the
            // 15 data words.
            Assert.Equal(new[] {
                "MOV B,5", "MOV (0),B", "MOV B,-3", "MOV (1),B", "MOV B,-3", "MOV (2),B", "MOV B,72", "MOV (3),B",
                "MOV B,32", "MOV (4),B", "MOV B,105", "MOV (5),B", "MOV B,0", "MOV (6),B", "MOV B,0", "MOV A,(0)", "ADD A,10", "JMP 18", "NOP " }, assembler.ar.code.codelist.Select(c => c.line));
            // Code starts at 15, so end lands at 18 and 19 is the next free ROM address; only the
            // three named entries count as variables.
            Assert.Equal(19, assembler.ar.code.romaddress);
            Assert.Equal(7, assembler.ar.code.ramaddress);
            Assert.Equal(3, assembler.ar.code.variables);
            Assert.Equal(15, assembler.ar.datalenght);
            Assert.Equal(new[] { "Línea [0012] Error - Comprensión: [ FOO A ] No parece válido." }, errors);
        }

        [Fact]
        public void LiteralFormsAndInt32Overflow()
        {
            var errors = new List<string>();
            var assembler = Source.Read("DATA:\nCODE:\nMOV A,12\nMOV A,-3\nMOV A,12d\nMOV A,0Ch\nMOV A,1100b\nMOV A,'c'\nMOV A,1Bh\nMOV A,99999999999\n", errors);

            // 1Bh is read as hex 27, 'c' as 99, and the literal too large for Int32 becomes 0
            // while its instruction stays listed.
            Assert.Equal(new[] { 12, -3, 12, 12, 12, 99, 27, 0 }, assembler.ar.code.codelist.Select(c => c.literal));
            Assert.Equal(new[] { "Línea [0010] Error - Literal [ 99999999999 ] Representa un número mayor a un Int32." }, errors);
        }

        [Fact]
        public void ReservedDuplicateAndMissingLabels()
        {
            var errors = new List<string>();
            var assembler = Source.Read("DATA:\nCODE:\nA: NOP\nhere: NOP\nhere: NOP\nJMP nowhere\nNOP\n", errors);

            // A: NOP still assembles at 0, and the repeated here keeps the first address, 1.
            Assert.Equal(1, assembler.ar.code.labeldic["here"]);
            Assert.False(assembler.ar.code.labeldic.ContainsKey("A"));
            // A jump to a missing label goes on to the next instruction.
            Assert.Equal(4, assembler.ar.code.codelist.ElementAt(3).literal);
            Assert.Equal(new[] {
                "Línea [0003] Error - Sintaxis: [ A ] Nombre reservado.",
                "Línea [0005] Error - Sintaxis: [ here ] Nombre ya existe.",
                "Línea [0006] Error - Compilación: [ JMP nowhere ] Nombre nowhere no existe." }, errors);
        }

        [Fact]
        public void RejectedMovAndSingleOperandForms()
        {
            var errors = new List<string>();
            var assembler = Source.Read("DATA:\nCODE:\nMOV A,A\nMOV B,B\nMOV (B),B\nMOV (1),(B)\nMOV (B),(2)\nMOV (1),5\nMOV 5,A\nMOV (1),A\nNOT B\nADD A\nSHL A\nADD (3)\n", errors);

            // Of twelve lines only MOV (1),A and ADD (3) are kept; the other ten, such as MOV A,A,
            // MOV (1),5, MOV 5,A and NOT B, each give one error.
            Assert.Equal(new[] { "MOV (1),A", "ADD (3)" }, assembler.ar.code.codelist.Select(c => c.line));
            Assert.Equal(10, errors.Count);
            Assert.All(errors, e => Assert.EndsWith("No parece válido.", e));
        }
    }
}
