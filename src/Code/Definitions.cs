/*
 * Describes one parsed instruction. Base carries the source line, its line number, a literal, an
 * optional label and a stack-pointer action. Arithmetic adds the ALU destination, the sources for
 * operands A and B, and the operation. Logic adds a jump, return or call with its condition and an
 * optional target address. Enums groups the values these fields take.
 */
using System;

namespace Assembler.Code
{
	public class Enums
	{
		public enum Objetive
		{
			None,
			A,
			B,
			Mem,
			MemB,
			MemSP,
			Out
		}

		public enum FromA
		{
			A,
			One,
			Cero,
			Input
		}

		public enum FromB
		{
			B,
			Cero,
			Mem,
			MemB,
			MemSP,
			Lit
		}

		public enum Operation
		{
			Sum,
			Sub,
			And,
			Or,
			Xor,
			Not,
			ShiftR,
			ShiftL
		}

		public enum LogicType
		{
			Jump,
			Ret,
			Call
		}

		public enum Jump
		{
			None,
			Equal,
			NotEqual,
			Greater,
			Lower,
			GreaterEqual,
			LowerEqual,
			OnCarryOut,
			OnOverFlow
		}

		public enum SP
		{
			None,
			Up,
			Down
		}
	}

	public class Arithmetic : Base
	{
		public Enums.Objetive objetive = Enums.Objetive.None;
		public Enums.FromA froma = Enums.FromA.A;
		public Enums.FromB fromb = Enums.FromB.B;
		public Enums.Operation operation = Enums.Operation.Sum;
	}

	public class Logic : Base
	{
		/// <summary>
		/// Null means no target address has been set, which stays distinct from address 0.
		/// </summary>
		public int? addressLocation = null;
		public Enums.LogicType type;
		public Enums.Jump jump = Enums.Jump.None;
	}

	public class Base
	{
		public int literal = 0;

		public String label = null;

		public String line;
		public int linenumber;

		public Enums.SP sp = Enums.SP.None;
	}
}
