using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Text;

namespace SerzTools.SerzStream
{
	/// <summary>
	/// Contains functions to work with the Serz file format
	/// Serz file names typically end in .bin
	/// </summary>
	/*
	Notes:
		Serx files are a XML style gamedata storage format
		In short.....
		The files begin with a header. After the header, there will typically be a cDeltaString that describes the file type.
		The file type string will then typically be followed by a stream of data elements.
    
		So you open a container called "cHcTextureGroup", Then a container called "Texture", then a container called "cHcTexture", followed by some typical data elements that describe a texture
	*/

	/// <summary>
	/// Contains data in the SerzStream format.
	/// </summary>
	public class SerzData
	{
		/// <summary>
		/// This contains all the strings from the cDeltaStrings in the file.
		/// </summary>
		internal List<string> cDeltaStrings;
		
		/// <summary>
		/// This contains all the opcode:flags for elements from the data stream.
		/// </summary>
		internal List<string> binElements;

		/// <summary>
		/// This is the base for the class, containing all the other elements in the class as children.
		/// </summary>
		internal SerzStreamContainerElement baseElement;

		/// <summary>
		/// Create an instance of the SerzData class.
		/// </summary>
		public SerzData()
		{
			init();
		}

		/// <summary>
		/// Create an instance of the SerzData class and load in data from the specified file.
		/// </summary>
		/// <param name="s"></param>
		public SerzData(FileStream s)
		{
			init();
			OpenFile(s);
		}

		/// <summary>
		/// Opens a data stream from the specified file.
		/// </summary>
		/// <param name="FileName"></param>
		public void OpenFile(string FileName)
		{
			FileStream s = new FileStream(FileName,FileMode.Open,FileAccess.Read);
			OpenFile(s);
		}

		/// <summary>
		/// Opens a data stream from the specified stream.
		/// </summary>
		/// <param name="s"></param>
		public void OpenFile(FileStream s)
		{
			// A 0xFF byte starts a full element definition, which is added to binElements. Any
			// other byte is an index into binElements and repeats an earlier definition. Entries
			// must therefore be added in the order the file first defines them, or later indexes
			// point at the wrong element.
			try
			{
				BinaryReader br = new BinaryReader(s);
				UInt32 magic=br.ReadUInt32();
				int level=0;
				if(magic != 0x5A524553)//This is the magic uint which all serz files start with
				{
					throw new Exception("File format appears to be incorrect");
				}
				// These 4 bytes follow the magic; SaveFile writes 0x00010000 here.
				br.BaseStream.Position += 4;

				/*
				 * The file is read as a stream
				 * It scans for opcodes and flags that tell it what type of object is next
				 * each object then sets stuff up in another object, which in turn sets up the rest of the data
				*/
				SerzStreamContainerElement curParent;
				// The root is not stored in the file. It only collects the top-level elements, and
				// SaveFile writes just its children.
				baseElement = curParent = new SerzStreamContainerElement(null, -1, -1);
				baseElement.ParentStream = this;
				baseElement.Level = level;

				while(true)
				{
					byte bt =br.ReadByte();
					if(bt==0xFF)//A new element definition follows, the next opcode tells us its type
					{
						bt =br.ReadByte();
						switch(bt)
						{
							case (byte)SerzStreamElementType.DBlob:
								{
									int count = br.ReadInt32();
									byte[] databytes = br.ReadBytes(count);
									// The list entry is added even though blobs carry no name, so
									// that later index bytes stay aligned with the file's
									// numbering.
									addDBlobElementToList();
									SerzStreamDBlobElement se = new SerzStreamDBlobElement(curParent,ref databytes);
									se.Level = level;
								}
								break;
							case (byte)SerzStreamElementType.unk43:
								{
									SerzStreamUnk43Element se = new SerzStreamUnk43Element(curParent);
									se.Level = level;
									addUnk43ElementToList();
									se.Data = br.ReadBytes(5);
								}							
								break;
							case (byte)SerzStreamElementType.DNil:
								{
									SerzStreamDNilElement se = new SerzStreamDNilElement(curParent);
									se.Level = level;
									addDNilElementToList();
								}
								break;
							case (byte)SerzStreamElementType.OpenElement:
								{
									int nameStringIndex=addStringToList(ref br);
									// The name string is read before the id so that cDeltaStrings
									// grows in file order.
									addContainerElementToList(bt,(short)nameStringIndex);
									int id = br.ReadInt32();
									br.ReadInt32();
									curParent = new SerzStreamContainerElement(curParent,nameStringIndex,id);//We have an opening container element, create an object and make child elements
									curParent.Level = level;
									level++;

								}
								break;
							case (byte)SerzStreamElementType.CloseElement:
								{
									// A close entry reuses the name index of the container it
									// closes.
									addContainerElementToList(bt,(short)curParent.NameStringIndex);
									curParent = curParent.Parent;
	                                br.ReadInt16();
									level--;
								}
								break;
							case (byte)SerzStreamElementType.DataElement:
								{
									int nameStringIndex = addStringToList(ref br);
									int typeStringIndex = addStringToList(ref br);
									uint elementdata = getElementData(ref br,typeStringIndex);
									SerzStreamDataElement se = new SerzStreamDataElement(curParent,nameStringIndex,typeStringIndex,elementdata);
									se.Level = level;
									addDataElementToList(bt,(short)nameStringIndex,(short)typeStringIndex);
								}
								break;
							default:
								throw new UnknownElementException(bt);
						}
					}
					else
					{

						// Entries have the form "opcode", "opcode:name" or "opcode:name:type". A
						// byte past the end of the list throws ArgumentOutOfRangeException.
						string[] elements = binElements[bt].Split(':');
						switch((SerzStreamElementType)Convert.ToByte(elements[0]))
						{
							case SerzStreamElementType.DBlob:
								{
									int count = br.ReadInt32();
									byte[] databytes = br.ReadBytes(count);
									SerzStreamDBlobElement se = new SerzStreamDBlobElement(curParent,ref databytes);
									se.Level = level;
								}
								break;
							case SerzStreamElementType.unk43:
								{
									SerzStreamUnk43Element se = new SerzStreamUnk43Element(curParent);
									se.Level = level;
									se.Data = br.ReadBytes(5);
								}
								break;
							case SerzStreamElementType.DNil:
								{
									SerzStreamDNilElement se = new SerzStreamDNilElement(curParent);
									se.Level = level;
								}
								break;
							case SerzStreamElementType.OpenElement:
								{
									int id = br.ReadInt32();
									br.ReadInt32();
									curParent = new SerzStreamContainerElement(curParent,Convert.ToInt16(elements[1]),id);//We have an opening container element, create an object and make child elements
									curParent.Level = level;
									level++;
								}
								break;
							case SerzStreamElementType.CloseElement:
								{
									curParent = curParent.Parent;
									level--;

								}
								break;
							case SerzStreamElementType.DataElement:
								{
									int nameStringIndex = Convert.ToInt16(elements[1]);
									int typeStringIndex = Convert.ToInt16(elements[2]);
									uint elementdata = getElementData(ref br,typeStringIndex);
									SerzStreamDataElement se = new SerzStreamDataElement(curParent,nameStringIndex,typeStringIndex,elementdata);
									se.Level = level;
								}
								break;
							default:
								throw new UnknownElementException(bt);
						}
					}

					// Reading stops only at the exact end of the stream. A file that ends inside
					// an element, or has nothing after the header, throws EndOfStreamException.
					if(br.BaseStream.Position==br.BaseStream.Length)
					{
						break;
					}

				}
			}
			finally
			{
				// The FileStream is closed even when it was passed in by the caller.
				s.Close();
			}
		}
		/// <summary>
		/// Get the element data based on the type
		/// </summary>
		/// <param name="br"></param>
		/// <param name="typeStringIndex"></param>
		/// <returns></returns>
		private uint getElementData(ref BinaryReader br, int typeStringIndex)
		{
			uint elementdata = 0;
			// The type name decides the payload width. A type not listed reads nothing and yields
			// 0.
			if(cDeltaStrings[typeStringIndex]=="cDeltaString")
			{
				elementdata=(uint)addStringToList(ref br);
			}
			else if(cDeltaStrings[typeStringIndex]=="sUInt32" || cDeltaStrings[typeStringIndex]=="sInt32" || cDeltaStrings[typeStringIndex]=="sFloat32")
			{
				// Floats are kept as their raw 32 bits.
				elementdata=br.ReadUInt32();
			}
			else if(cDeltaStrings[typeStringIndex]=="sUInt16" || cDeltaStrings[typeStringIndex]=="sInt16")
			{
				elementdata=br.ReadUInt16();
			}
			else if(cDeltaStrings[typeStringIndex]=="bool" || cDeltaStrings[typeStringIndex]=="sUInt8" || cDeltaStrings[typeStringIndex]=="sInt8")
			{
				elementdata=br.ReadByte();
			}
			return elementdata;
		}

		private int addUnk43ElementToList()
		{
			string value=((byte)SerzStreamElementType.unk43).ToString();
			if(binElements.IndexOf(value)==-1)
			{
				binElements.Add(value);
			}
			return binElements.IndexOf(value);
		}

		private int addDNilElementToList()
		{
			string value=((byte)SerzStreamElementType.DNil).ToString();
			if(binElements.IndexOf(value)==-1)
			{
				binElements.Add(value);
			}
			return binElements.IndexOf(value);
		}

		private int addDBlobElementToList()
		{
			string value=((byte)SerzStreamElementType.DBlob).ToString();
			if(binElements.IndexOf(value)==-1)
			{
				binElements.Add(value);
			}
			return binElements.IndexOf(value);
		}

		private int addContainerElementToList(byte bytecode, short stringIndex)
		{
			string value = bytecode.ToString() + ':' + stringIndex.ToString();
			if(binElements.IndexOf(value)==-1)
			{
				binElements.Add(value);
			}
			return binElements.IndexOf(value);
		}
		
		private int addDataElementToList(byte bytecode, short stringIndex, short stringTypeIndex)
		{
			string value=bytecode.ToString() + ':' + stringIndex.ToString() + ':' + stringTypeIndex.ToString();
			if(binElements.IndexOf(value)==-1)
			{
				binElements.Add(value);
			}
			return binElements.IndexOf(value);
		}

		private int addStringToList(ref BinaryReader br)
		{
			ushort stringMarker = br.ReadUInt16();
			int stringIndex =0;
			// 0xFFFF introduces an inline string made of an int32 byte count and ASCII bytes. Any
			// other value is the index of a string read earlier.
			if(stringMarker==0xFFFF)
			{
				int count=br.ReadInt32();
				byte[] tmp = br.ReadBytes(count);
				ASCIIEncoding ascii = new ASCIIEncoding();
				string tmpstr = ascii.GetString(tmp);
				cDeltaStrings.Add(tmpstr);
				stringIndex = cDeltaStrings.IndexOf(tmpstr);
			}
			else
			{
				stringIndex = stringMarker;
			}

			return stringIndex;
		}

		private void init()
		{
			cDeltaStrings = new List<string>();
			binElements = new List<string>();
		}

		#region Public Functions
		/// <summary>
		/// Returns a XML stream of all data objects.
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			return baseElement.GetXMLData();
		}

		public void testDisplayXML()
		{
			OpenFile(@"D:\Documents And Settings\User\My Documents\User Files\Class 43\hst_pw_2.bin");

			Form form = new Form();
			RichTextBox rtb = new RichTextBox();
			rtb.Dock = DockStyle.Fill;
			form.StartPosition = FormStartPosition.CenterScreen;
			form.Text="xmlViewerTest";
			rtb.ScrollBars = RichTextBoxScrollBars.Both;
			rtb.WordWrap=false;
			form.Controls.Add(rtb);
			rtb.Text=ToString();
			form.ShowDialog();

		}

		#endregion
		#region Internal Functions

		/// <summary>
		/// Follows a backslash-separated path, taking at each step the first child container with
		/// that name. Returns null if any step fails.
		/// </summary>
		internal SerzStreamContainerElement GetContainer(string path)
		{
			SerzStreamContainerElement container = baseElement;
			SerzStreamContainerElement prevContainer = container;

			string[] folders = path.Split('\\');
			int i=0;
			while(i<folders.Length)
			{
				prevContainer = container;
				for(int j=0;j<container.Children.Count;j++)
				{
					if(container.Children[j] is SerzStreamContainerElement)
					{
						if(((SerzStreamContainerElement)container.Children[j]).Name==folders[i])
						{
							container=(SerzStreamContainerElement)container.Children[j];
							i++;
							break;
						}
					}
				}
				// If the container has not changed, no child matched this step.
				if(container == prevContainer)
				{
					//couldnt find it
					return null;
				}
			}
			return container;
		}
		#endregion
		/// <summary>
		/// The string and element tables start empty, so the first use of each is written in full
		/// and later uses by index, as OpenFile reads them. An index byte written is the element's
		/// binElements position, which a reader rebuilds only if full definitions appear in the
		/// same order as when the file was loaded.
		/// </summary>
		public void SaveFile(string fileName)
		{
			List<int> usedStringIndexes = new List<int>();
			List<int> usedElementIndexes = new List<int>();

			FileStream fs = new FileStream(fileName,FileMode.Create,FileAccess.Write);
			BinaryWriter bw = new BinaryWriter(fs);
			bw.Write((uint)0x5A524553);
			bw.Write((uint)0x00010000);
			for(int i=0;i<baseElement.Children.Count;i++)
			{
				baseElement.Children[i].SaveData(ref bw,usedStringIndexes,usedElementIndexes);
			}
			// Closing the writer also closes fs.
			bw.Close();
		}
	}
}
