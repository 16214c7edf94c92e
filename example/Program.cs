using System;
using SerzTools;
using SerzTools.SerzStream;

namespace SerzExample
{
	/// <summary>
	/// Prints a Serz file as XML, or exports or imports the texture that it holds.
	/// </summary>
	class Program
	{
		static int Main(string[] args)
		{
			if(args.Length==0)
			{
				Console.WriteLine("usage: SerzExample FILE.bin [export IMAGE | import IMAGE.dds OUT.bin]");
				return 1;
			}
			try
			{
				SerzData sd = new SerzData();
				sd.OpenFile(args[0]);
				if(args.Length==1)
				{
					Console.Write(sd.ToString());
				}
				else if(args[1]=="export")
				{
					new DDSLoader(sd).ExportImage(args[2]);
				}
				else if(args[1]=="import")
				{
					new DDSLoader(sd).ImportImage(args[2]);
					sd.SaveFile(args[3]);
				}
				else
				{
					throw new ArgumentException("Unknown command: " + args[1]);
				}
				return 0;
			}
			catch(Exception e)
			{
				Console.WriteLine(e.Message);
				return 1;
			}
		}
	}
}
