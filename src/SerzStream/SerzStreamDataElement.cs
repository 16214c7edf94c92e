/*
 * Holds one typed value inside a Serz container: name and type are indexes into the owning
 * SerzData's cDeltaStrings, and the value is a raw uint read according to the type string.
 * GetXMLData renders it as an indented XML element, and SaveData writes it back in the byte layout
 * OpenFile reads, with the used-index lists shared across one save.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;

namespace SerzTools.SerzStream
{
	public class SerzStreamDataElement : SerzStreamElementBase
	{
		int nameStringIndex;
		int dataStringIndex;
		/// <summary>
		/// For cDeltaString this is a string index; otherwise it is the value's bits zero-extended,
		/// e.g. sInt16 -1 is stored as 65535 and shown as -1.
		/// </summary>
		uint data;

		public int NameStringIndex{get{return nameStringIndex;}set{nameStringIndex=value;}}
		public int DataStringIndex{get{return dataStringIndex;}set{dataStringIndex=value;}}
		public uint Data{get{return data;}set{data=value;}}


		public string Name {get{if(nameStringIndex > -1){return ParentStream.cDeltaStrings[nameStringIndex];}else{return "BASE";}}}
		public string Type {get{if(dataStringIndex > -1){return ParentStream.cDeltaStrings[dataStringIndex];}else{return "NONE";}}}

		public SerzStreamDataElement(SerzStreamContainerElement parent, int nameStringIndex, int typeStringIndex, uint data)
		{
			// Setting Parent appends this element to the parent's Children, so construction alone
			// places it in the tree; parent must not be null.
			this.ParentStream = parent.ParentStream;
			this.Parent = parent;
			this.nameStringIndex = nameStringIndex;
			this.dataStringIndex = typeStringIndex;
			this.data = data;
		}
		
		public override string GetXMLData()
		{
			string xml="";
			for(int j=0;j<Level;j++)
			{
				xml +="    ";
			}
			xml += "<" + Name + " d:Type=\"" + ParentStream.cDeltaStrings[dataStringIndex] + "\">";
			switch(ParentStream.cDeltaStrings[dataStringIndex].ToLower())
			{
				case "cdeltastring":
					xml += ParentStream.cDeltaStrings[(int)data].Replace("&","&amp;").Replace("<","&lt;");
					break;
				case "suint32":
				case "suint16":
				case "suint8":
				case "bool":
					xml += data.ToString();
					break;
				case "sint32":
					xml += ((int)data).ToString();
					break;
				case "sint16":
					xml += ((short)data).ToString();
					break;
				case "sint8":
					xml += ((sbyte)data).ToString();
					break;
				case "sfloat32":
					// Reinterprets the stored bits as a float, e.g. 0x3F800000 gives 1, printed
					// with a '.' decimal point.
					xml += BitConverter.ToSingle(BitConverter.GetBytes(data),0).ToString(CultureInfo.InvariantCulture);
					break;
			}
			xml += "</" + Name + ">" + Environment.NewLine;
			return xml; 
		}

		public override void SaveData(ref BinaryWriter bw, List<int> usedStringIndexes, List<int> usedElementIndexes)
		{
			int index = ParentStream.binElements.IndexOf(((byte)SerzStreamElementType.DataElement).ToString() + ':' + nameStringIndex.ToString() + ':' + dataStringIndex.ToString());
			// After the first full definition in this save, later elements with the same name and
			// type write only their one-byte position in binElements.
			if(usedElementIndexes.Contains(index))
			{
				bw.Write((byte)index);
			}
			else
			{
				bw.Write((byte)0xFF);
				bw.Write((byte)SerzStreamElementType.DataElement);
				WriteString(ref bw, usedStringIndexes, nameStringIndex);
				WriteString(ref bw, usedStringIndexes, dataStringIndex);
				usedElementIndexes.Add(index);
			}
			// Value widths of 4, 2 or 1 byte mirror getElementData; an unlisted type writes no
			// value, as loading reads none.
			switch(ParentStream.cDeltaStrings[dataStringIndex].ToLower())
			{
				case "cdeltastring":
					WriteString(ref bw, usedStringIndexes, (int)data);
					break;
				case "suint32":
				case "sint32":
				case "sfloat32":
					bw.Write(data);
					break;
				case "suint16":
				case "sint16":
						bw.Write((ushort)data);
					break;
				case "bool":
				case "suint8":
				case "sint8":
					bw.Write((byte)data);
					break;
			}
		}
	}
}
