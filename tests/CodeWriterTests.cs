/*
 * Loads the code writer through DllLoader into MyAssembler and checks two outcomes: a successful
 * Assemble writes one comma-separated line per ROM address next to the source, and a failed write
 * returns false with one prefixed error.
 */
using System.Collections.Generic;
using System.IO;
using Assembler.Controller;
using Xunit;

namespace Assembler.Tests
{
    public class CodeWriterTests
    {
        private static MyAssembler LoadWriter(List<string> errors)
        {
            var dll = new DllLoader();
            dll.error += errors.Add;
            var assembler = new MyAssembler();
            assembler.error += errors.Add;
            assembler.LoadCodeWriter(dll.LoadCodeWriter());
            return assembler;
        }

        [Theory]
        [InlineData(true, "11111101")]
        [InlineData(false, "10000011")]
        public void AssembleWritesOneLineForEachRomAddress(bool twoComplement, string minusThree)
        {
            var errors = new List<string>();
            var assembler = LoadWriter(errors);
            // SUB's literal -3 is written as 11111101 (256 - 3 = 253) in two's complement and as
            // 10000011 (sign bit 128 plus 3) otherwise; the DATA line x 5 fills addresses 000 to
            // 002.
            var config = new Config { two_complement = twoComplement, file_path = Source.Write("DATA:\nx 5\nCODE:\nSUB A,-3\nCALL f\nJMP end\nf: RET\nend: NOP\n") };
            assembler.ReadFile(config.file_path);

            Assert.True(assembler.Assemble(config));
            Assert.Equal(Path.ChangeExtension(config.file_path, ".assembled.txt"), config.result_path);
            // RET takes two words, an Up step at 006 and the Ret at 007, so f resolves to 6 and
            // end to 8.
            Assert.Equal(new[] {
                "000,B,Cero,Lit,Sum,None,00000101",
                "001,Mem,Cero,B,Sum,None,00000000",
                "002,B,Cero,Lit,Sum,None,00000000",
                "003,A,A,Lit,Sub,None," + minusThree,
                "004,Call,None,Down,00000110",
                "005,Jump,None,None,00001000",
                "006,None,A,B,Sum,Up,00000000",
                "007,Ret,None,None,00000000",
                "008,None,A,B,Sum,None,00000000" }, File.ReadAllLines(config.result_path));
            Assert.Empty(errors);
        }

        [Fact]
        public void AssembleIntoMissingFolderFails()
        {
            var errors = new List<string>();
            var assembler = LoadWriter(errors);
            var config = new Config { file_path = Path.Combine(Path.GetTempPath(), "missing-folder", "prog.txt") };

            // The folder does not exist, so writing the result throws, and the writer's catch
            // turns that into this single prefixed message.
            Assert.False(assembler.Assemble(config));
            Assert.Single(errors);
            Assert.StartsWith("Error - CodeWriter.dll: ", errors[0]);
        }
    }
}
