/*
 * Creates stack items for one method body. Concrete and dup items capture whatever meta
 * instructions the shared collection stack reports at that moment, while exception items get none.
 */
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Stack
{
	internal class StackItemFactory
	{
		private readonly MethodBody _body;
		private readonly CollectionStack _collectionStack;


		public StackItemFactory(MethodBody body, CollectionStack collectionStack)
		{
			_body = body;
			_collectionStack = collectionStack;
		}



		public StackItem CreateConcrete(Instruction instruction)
		{
			// PeekMeta is read when the item is created, so a factory call made after the
			// collection stack's meta changes captures the new meta, not the old.
			return new ConcreteStackItem(_body, instruction, _collectionStack.PeekMeta());
		}

		public StackItem CreateConcrete(Instruction instruction, StackItem[] loads)
		{
			return new ConcreteStackItem(_body, instruction, loads, _collectionStack.PeekMeta());
		}


		public StackItem CreateDup(Instruction instruction, StackItem duppedItem)
		{
			return new DupStackItem(_body, instruction, _collectionStack.PeekMeta(), duppedItem);
		}

		public StackItem CreateException(ExceptionHandler matchingHandlerStart)
		{
			return new ExceptionStackItem(_body, matchingHandlerStart);
		}
	}
}
