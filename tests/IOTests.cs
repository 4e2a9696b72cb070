/*
 * Checks IN and OUT against a device loaded through DllLoader, and which IN, OUT and DEC operand
 * forms the reader accepts.
 */
using System.Collections.Generic;
using System.Linq;
using Assembler.Controller;
using Xunit;

namespace Assembler.Tests
{
    public class IOTests
    {
        [Fact]
        public void OutThenInThroughTheLoadedDevice()
        {
            var errors = new List<string>();
            var dll = new DllLoader();
            dll.error += errors.Add;
            // OUT latches 7 on port 3 and A is cleared before IN, so B can only get 7 from the
            // port.
            var tester = Source.Run("DATA:\nCODE:\nMOV A,7\nOUT A,3\nMOV A,0\nIN B,3\nMOV A,B\nDEC A\n", errors, io: dll.LoadIO());

            Assert.NotNull(tester.IO);
            Assert.Equal(6, tester.RegA);
            Assert.Equal(7, tester.RegB);
            Assert.Equal(new[] { "Alerta - Test terminado por fin de la ROM ( PC 5 )." }, errors);
        }

        [Fact]
        public void InOutAndDecOperandForms()
        {
            var errors = new List<string>();
            var assembler = Source.Read("DATA:\nport 9\nCODE:\nIN A,5\nIN B,port\nIN (B),1\nIN A,B\nIN A,(5)\nIN 5,A\n"
                + "OUT A,B\nOUT A,(B)\nOUT A,(5)\nOUT A,5\nOUT A,A\nOUT B,5\nDEC A\nDEC B\n", errors);

            // port names RAM address 0, so IN B,port becomes IN B,0 and not the stored 9.
            Assert.Equal(new[] { "IN A,5", "IN B,0", "IN (B),1", "OUT A,B", "OUT A,(B)", "OUT A,(5)", "OUT A,5", "DEC A" },
                assembler.ar.code.codelist.Skip(assembler.ar.datalenght).Select(c => c.line));
            // Splitting an error on brackets puts the quoted source text at index 3.
            Assert.Equal(new[] { "IN A,B", "IN A,(5)", "IN 5,A", "OUT A,A", "OUT B,5", "DEC B" },
                errors.Select(e => e.Split('[', ']')[3].Trim()));
        }
    }
}
