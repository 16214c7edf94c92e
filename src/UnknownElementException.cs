/*
 * Raised for an element code the Serz reader does not handle; Message names that code, or 0 with
 * the parameterless constructor.
 */
using System;
using System.Windows.Forms;

namespace SerzTools
{
	public class UnknownElementException : Exception
	{
		private byte code;
		public UnknownElementException()
		{
			code = 0;
		}
		public UnknownElementException(byte code)
		{
			this.code = code;
		}

		public override string Message
		{
			get
			{
				return "Unknown element of type " + code + " found. Please report the following data when reporting this error...";
			}
		}
	}
}
