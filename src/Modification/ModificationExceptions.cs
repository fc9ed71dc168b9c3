/*
 * Defines the exceptions raised while editing a method body, all derived from one abstract base.
 */
using System;

namespace AlreTro.Modification
{
	public abstract class ModificationException : Exception
	{
		protected ModificationException(string message) : base(message)
		{
		}

		protected ModificationException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}

	public class AbortedEditException : ModificationException
	{
		public AbortedEditException(string message) : base(message)
		{
		}

		public AbortedEditException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}

	public class BadEditException : ModificationException
	{
		public BadEditException(string message) : base(message)
		{
		}

		public BadEditException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}

	/// <summary>
	/// Derives from AbortedEditException, so a handler that catches aborted edits also catches
	/// unsupported ones.
	/// </summary>
	public class UnsupportedEditException : AbortedEditException
	{
		public UnsupportedEditException(string message) : base(message)
		{
		}

		public UnsupportedEditException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}

	/// <summary>
	/// Derives directly from the base, so handlers for aborted edits do not catch it.
	/// </summary>
	public class NonFatalNotImplementedEditException : ModificationException
	{
		public NonFatalNotImplementedEditException(string message) : base(message)
		{
		}

		public NonFatalNotImplementedEditException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
