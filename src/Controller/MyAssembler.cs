/*
 * Reads a source file line by line into ar, then hands the resulting code list to a pluggable
 * writer. ReadFile resets ar, passes each line with its 1-based number, then calls End. Assemble
 * needs a writer from LoadCodeWriter and returns false when none is loaded or the writer throws.
 */
using Assembler.Interfaces;
using System;
using System.IO;
using System.Text;

namespace Assembler.Controller
{
    internal class MyAssembler : BaseController
    {
        internal AssembyReader ar;
        internal ICodeWriter cw;

        public MyAssembler()
        {
            ar = new AssembyReader();
        }

        internal void ReadFile(string path)
        {
            Clear();

            int line = 1;

            // The true argument lets a byte order mark override UTF-8.
            using (var reader = new StreamReader(path, Encoding.UTF8, true))
            {
                while (!reader.EndOfStream)
                {
                    ar.ProcessLine(reader.ReadLine(),line);
                    line++;
                }
            }

            ar.End();
        }

        internal void Clear()
        {
            ar.Clear();
        }

        internal bool Assemble(Config config)
        {
            if (cw != null)
            {
                try
                {
                    // For example, "prog.asm" with extension_out ".hex" gives "prog.hex".
                    config.result_path = Path.ChangeExtension(config.file_path, config.extension_out);
                    return cw.Write(ar.code.codelist, config);
                }
                catch (Exception)
                {
                    return false;
                }
            }
            else return false;
        }

        internal void LoadCodeWriter(ICodeWriter cw)
        {
            // A null writer is ignored, and any earlier writer stays in use.
            if (cw != null)
            {
                this.cw = cw;
                cw.error += ReportError;
            }
            
        }
    }
}
