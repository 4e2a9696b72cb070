/*
 * Holds the assembler's settings behind the IConfig properties, each of which reads and writes its
 * backing field directly. The defaults are an 8-bit ALU with two's complement, 8-bit RAM and ROM,
 * and input and output extensions.
 */
namespace Assembler
{
	internal class Config : Interfaces.IConfig
	{
		internal int _alu_bits = 8;
		internal bool _two_complement = true;
		internal int _ram_bits = 8;
		internal int _rom_bits = 8;

		/// <summary>
		/// LoadAssembly compares this against the lower-cased file extension, so it must be lower
		/// case to match.
		/// </summary>
		internal string _extension_in = ".txt";
		internal string _extension_out = ".assembled.txt";
		/// <summary>
		/// LoadAssembly sets file_path. AssemblyClick opens result_path in Notepad only when it is
		/// non-null after assembling.
		/// </summary>
		internal string _file_path = null;
		internal string _result_path = null;

		internal bool _dll_report_error = false;

		public int alu_bits { get { return _alu_bits; } set { _alu_bits = value; } }
		public bool two_complement { get { return _two_complement; } set { _two_complement = value; } }
		public int ram_bits { get { return _ram_bits; } set { _ram_bits = value; } }
		public int rom_bits { get { return _rom_bits; } set { _rom_bits = value; } }

		public string extension_in { get { return _extension_in; } set { _extension_in = value; } }
		public string extension_out { get { return _extension_out; } set { _extension_out = value; } }
		public string file_path { get { return _file_path; } set { _file_path = value; } }
		public string result_path { get { return _result_path; } set { _result_path = value; } }

		public bool dll_report_error { get { return _dll_report_error; } set { _dll_report_error = value; } }
	}
}
