using Assembler.Code;
using System;
using System.Collections.Generic;

namespace Assembler.Interfaces
{
    public interface ICodeWriter
    {
        /// <summary>
        /// Reports errors raised by the writer
        /// </summary>
        event Action<string> error;

        /// <summary>
        /// Returns false when writing fails; the list and config are read as the assembler built
        /// them.
        /// </summary>
        bool Write(LinkedList<Base> codelist, IConfig config);
    }
}
