/*
 * Stands for one stack value tied to an exception handler, with no instruction of its own. The
 * instruction-based getters throw NotSupportedException, so callers must check the Has flags, all
 * false here, before reading them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Stack
{
	[DebuggerDisplay("{Handler.CatchType}")]
	public class ExceptionStackItem : StackItem
	{
		readonly ExceptionHandler _handler;

		public ExceptionStackItem(MethodBody body, ExceptionHandler handler)
			: base(body)
		{
			_handler = handler;
		}
		public override ReadOnlyCollection<StackItem> Loads { get { throw new NotSupportedException(); } }
		public override Instruction Item { get { throw new NotSupportedException(); }  }
		public override ReadOnlyCollection<Instruction> LoadInstructions { get { throw new NotSupportedException(); } }
		public override ReadOnlyCollection<Instruction> MetaInstructions { get { throw new NotSupportedException(); } }
		public override bool HasInstruction {  get { return false; } }
		public override bool HasLoads { get { return false; } }
		public override bool HasMetaInstructions { get { return false; } }
		/// <summary>
		/// Counts as exactly one pushed value.
		/// </summary>
		public override int NetStackCount { get { return 1; } }
		public ExceptionHandler Handler { get { return _handler; } }
	}

}
