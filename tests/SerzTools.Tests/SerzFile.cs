/*
 * Writes Serz bytes through one BinaryWriter over a MemoryStream, so values are little-endian and
 * appear in call order. Elements and strings are kept in tables in order of first use: a new entry
 * writes a marker and its definition, and a repeat writes only its index. The builder methods
 * chain by returning this, and Texture nests them into a texture file.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SerzTools.Tests
{
	/// <summary>
	/// Writes Serz bytes for the tests: an element or a string is defined on its first use and
	/// repeated by its table index after that.
	/// </summary>
	class SerzFile
	{
		readonly MemoryStream ms = new MemoryStream();
		readonly BinaryWriter w;
		readonly List<string> strings = new List<string>();
		readonly List<string> elements = new List<string>();

		public SerzFile()
		{
			w = new BinaryWriter(ms);
			w.Write(0x5A524553u);
			w.Write(0x00010000u);
		}

		public byte[] Bytes { get { return ms.ToArray(); } }

		public string Save()
		{
			string path = Path.GetTempFileName();
			File.WriteAllBytes(path, Bytes);
			return path;
		}

		bool Element(byte type, string key)
		{
			// The key includes the type byte, so an open and a close element with the same name
			// get separate entries.
			int i = elements.IndexOf(type + ":" + key);
			if(i >= 0)
			{
				// A repeat is written as its one-byte index. A new element is 0xFF then its type,
				// and true tells the caller to write the rest of the definition.
				w.Write((byte)i);
				return false;
			}
			w.Write((byte)0xFF);
			w.Write(type);
			elements.Add(type + ":" + key);
			return true;
		}

		void String(string s)
		{
			int i = strings.IndexOf(s);
			if(i >= 0)
			{
				w.Write((ushort)i);
				return;
			}
			// 0xFFFF marks a new string, followed by a 4-byte length and its ASCII bytes.
			w.Write((ushort)0xFFFF);
			w.Write(s.Length);
			w.Write(Encoding.ASCII.GetBytes(s));
			strings.Add(s);
		}

		public SerzFile Open(string name, int id, int childCount)
		{
			if(Element(0x50, name))
				String(name);
			// The id and child count are written every time, even when the element is a repeat.
			w.Write(id);
			w.Write(childCount);
			return this;
		}

		public SerzFile Close(string name)
		{
			if(Element(0x70, name))
				w.Write((ushort)strings.IndexOf(name));
			return this;
		}

		public SerzFile Data(string name, string type, object value)
		{
			if(Element(0x56, name + ":" + type))
			{
				String(name);
				String(type);
			}
			// A value is written on every call. A type not listed falls through to the bool cast.
			if(value is string)
				String((string)value);
			else if(value is uint)
				w.Write((uint)value);
			else if(value is ushort)
				w.Write((ushort)value);
			else if(value is float)
				w.Write((float)value);
			else if(value is int)
				w.Write((int)value);
			else if(value is short)
				w.Write((short)value);
			else if(value is sbyte)
				w.Write((sbyte)value);
			else
				w.Write((bool)value);
			return this;
		}

		public SerzFile Blob(params byte[] data)
		{
			Element(0x42, "");
			w.Write(data.Length);
			w.Write(data);
			return this;
		}

		public SerzFile Nil()
		{
			Element(0x4E, "");
			return this;
		}

		public SerzFile Unk43(params byte[] data)
		{
			Element(0x43, "");
			// No length is written before these bytes; Blueprint passes five each time.
			w.Write(data);
			return this;
		}

		/// <summary>
		/// A texture file: cHcTextureGroup > Texture > cHcTexture, with one cHcImageDx a level.
		/// </summary>
		public static SerzFile Texture(string format, params (int width, int height, byte[] data)[] levels)
		{
			// levels[0] sets the texture size, so at least one level is needed. The four children
			// of cHcTexture are Name, Width, Height and Data.
			SerzFile f = new SerzFile()
				.Open("cHcTextureGroup", 0, 1).Open("Texture", 0, 1).Open("cHcTexture", 0, 4)
				.Data("Name", "cDeltaString", "tex")
				.Data("Width", "sUInt32", (uint)levels[0].width)
				.Data("Height", "sUInt32", (uint)levels[0].height)
				.Open("Data", 0, 1).Open("cHcTextureData", 0, 1).Open("Mip", 0, levels.Length);
			foreach(var level in levels)
			{
				f.Open("cHcImageDx", 0, 5)
					.Data("Format", "cDeltaString", format)
					.Data("IsSwizzled", "bool", false)
					.Data("Width", "sUInt16", (ushort)level.width)
					.Data("Height", "sUInt16", (ushort)level.height)
					.Blob(level.data)
					.Close("cHcImageDx");
			}
			return f.Close("Mip").Close("cHcTextureData").Close("Data")
				.Close("cHcTexture").Close("Texture").Close("cHcTextureGroup");
		}
	}
}
