/*
 * Base for every node of the Serz tree: each keeps its parent container, the SerzData whose string
 * and element tables it indexes, and its depth for XML indentation, while subclasses supply XML
 * rendering and saving.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace SerzTools.SerzStream
{
	public abstract class SerzStreamElementBase
	{
		SerzStreamContainerElement parent;
		SerzData parentStream;
		int level;

		public abstract string GetXMLData();
		public abstract void SaveData(ref BinaryWriter bw, List<int> usedStringIndexes, List<int> usedElementIndexes);

		public int Level{get{return level;}set{level=value;}}
		public SerzStreamContainerElement Parent
		{
			get
			{
				return parent;
			}
			set
			{
				parent = value;
				if(parent != null)
				{
					value.Children.Add(this);
				}
			}
		}
		public SerzData ParentStream
		{
			get
			{
				return parentStream;
			}
			set
			{
				parentStream = value;
			}
		}

		/// <summary>
		/// A string's first use in a save writes 0xFFFF, a 4-byte length and its ASCII bytes; later
		/// uses write only its 2-byte index, the form addStringToList reads.
		/// </summary>
		public void WriteString(ref BinaryWriter bw, List<int> usedStringIndexes, int stringIndex)
		{
			if(usedStringIndexes.Contains(stringIndex))
			{
				bw.Write((ushort)stringIndex);
			}
			else
			{
				bw.Write((ushort)0xFFFF);
				bw.Write((uint)parentStream.cDeltaStrings[stringIndex].Length);
				ASCIIEncoding ascii = new ASCIIEncoding();
				bw.Write(ascii.GetBytes(parentStream.cDeltaStrings[stringIndex]));
				usedStringIndexes.Add(stringIndex);
			}
		}

	}
}
