/*
 * Builds one Serz file with every element kind, then checks that SerzData turns it into the
 * expected XML and writes the same bytes back. It also checks that the viewer form shows the same
 * text. Finally it checks that SerzData rejects a wrong magic word and an unknown element type.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SerzTools.SerzStream;
using Xunit;

namespace SerzTools.Tests
{
	public class SerzDataTests
	{
		/// <summary>
		/// Nested containers, a repeated container, an element defined and then repeated, the data
		/// types, a string that XML must escape, nils, 0x43 elements and blobs.
		/// </summary>
		internal static SerzFile Blueprint()
		{
			// The root's 16 children are two Items, two Flags, six other data elements, two nils,
			// two 0x43 elements and two blobs.
			return new SerzFile()
				.Open("cBlueprint", 0, 16)
				.Open("Item", 101, 1).Data("Val", "sUInt32", 7u).Close("Item")
				.Open("Item", 102, 1).Data("Val", "sUInt32", 14u).Close("Item")
				.Data("Flag", "bool", true).Data("Flag", "bool", false)
				.Data("Label", "cDeltaString", "a < b & c")
				.Data("Count", "sUInt16", (ushort)513)
				.Data("Speed", "sFloat32", 1.5f).Data("Offset", "sInt32", -3)
				.Data("Step", "sInt16", (short)-2).Data("Tilt", "sInt8", (sbyte)-1)
				.Nil().Nil()
				.Unk43(1, 2, 3, 4, 5).Unk43(6, 7, 8, 9, 10)
				.Blob(0x0A, 0xFF).Blob(1, 2, 3, 4, 5, 6, 7, 8, 9, 10)
				.Close("cBlueprint");
		}

		/// <summary>
		/// The 0x43 elements leave no line in the XML. A blob prints its bytes as hex in groups of
		/// eight, with a space between groups.
		/// </summary>
		static readonly string BlueprintXml = string.Join(Environment.NewLine,
			"<?xml version=\"1.0\" encoding=\"utf-8\"?>",
			"<cBlueprint xmlns:d=\"http://www.kuju.com/TnT/2003/Delta\" d:version=\"1.0\">",
			"    <Item d:id=\"101\">",
			"        <Val d:Type=\"sUInt32\">7</Val>",
			"    </Item>",
			"    <Item d:id=\"102\">",
			"        <Val d:Type=\"sUInt32\">14</Val>",
			"    </Item>",
			"    <Flag d:Type=\"bool\">1</Flag>",
			"    <Flag d:Type=\"bool\">0</Flag>",
			"    <Label d:Type=\"cDeltaString\">a &lt; b &amp; c</Label>",
			"    <Count d:Type=\"sUInt16\">513</Count>",
			"    <Speed d:Type=\"sFloat32\">1.5</Speed>",
			"    <Offset d:Type=\"sInt32\">-3</Offset>",
			"    <Step d:Type=\"sInt16\">-2</Step>",
			"    <Tilt d:Type=\"sInt8\">-1</Tilt>",
			"    <d:nil/>",
			"    <d:nil/>",
			"    <d:blob d:size=\"2\">0AFF</d:blob>",
			"    <d:blob d:size=\"10\">0102030405060708 090A</d:blob>",
			"</cBlueprint>",
			"");

		[Fact]
		public void OpenFileGivesXml()
		{
			string path = Blueprint().Save();
			SerzData sd = new SerzData(new FileStream(path, FileMode.Open, FileAccess.Read));
			Assert.Equal(BlueprintXml, sd.ToString());

			// A data element without a name shows as BASE; string 3 is sUInt32.
			SerzStreamContainerElement root = new SerzStreamContainerElement(null, -1, -1) { ParentStream = sd };
			// Strings are numbered by first use in Blueprint: cBlueprint is 0, Item 1, Val 2 and
			// sUInt32 3. The root carries sd as ParentStream.
			Assert.Equal("<BASE d:Type=\"sUInt32\">7</BASE>" + Environment.NewLine, new SerzStreamDataElement(root, -1, 3, 7).GetXMLData());
		}

		[Fact]
		public void SaveFileWritesTheSameBytes()
		{
			byte[] input = Blueprint().Bytes;
			string path = Path.GetTempFileName(), saved = Path.GetTempFileName();
			File.WriteAllBytes(path, input);
			SerzData sd = new SerzData();
			sd.OpenFile(path);
			sd.SaveFile(saved);
			// Equal bytes mean SaveFile repeats each definition and index reference exactly where
			// the input had it.
			Assert.Equal(input, File.ReadAllBytes(saved));
		}

		[Fact]
		public void ViewerShowsTheXml()
		{
			// testDisplayXML opens this fixed path: on Linux, one file name in the current directory.
			const string viewerFile = @"D:\Documents And Settings\User\My Documents\User Files\Class 43\hst_pw_2.bin";
			File.WriteAllBytes(viewerFile, Blueprint().Bytes);
			string shown = null;
			// A Windows Forms timer ticks through this thread's message loop, so the check runs
			// while testDisplayXML is showing the viewer. Every 100 ms it looks for the form,
			// copies its text and closes it.
			Timer timer = new Timer { Interval = 100 };
			timer.Tick += delegate
			{
				Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "xmlViewerTest");
				if(form != null)
				{
					timer.Stop();
					shown = form.Controls.OfType<RichTextBox>().Single().Text;
					form.Close();
				}
			};
			timer.Start();
			SerzData sd = new SerzData();
			try
			{
				sd.testDisplayXML();
			}
			finally
			{
				// This runs even when the viewer fails, so the file at the fixed path is not left
				// behind.
				timer.Dispose();
				File.Delete(viewerFile);
			}
			Assert.Equal(sd.ToString(), shown);
		}

		[Fact]
		public void OpenFileRefusesAFileWithoutTheMagic()
		{
			string path = Path.GetTempFileName();
			// Only the first four bytes differ from a valid file. Next comes the header word
			// SerzFile writes, then 0xFF 0x4E defines a nil.
			File.WriteAllBytes(path, new byte[] { 1, 2, 3, 4, 0, 0, 1, 0, 0xFF, 0x4E });
			Exception e = Assert.Throws<Exception>(() => new SerzData().OpenFile(path));
			Assert.Equal("File format appears to be incorrect", e.Message);
		}

		[Fact]
		public void OpenFileThrowsOnAnUnknownElementType()
		{
			string path = Path.GetTempFileName();
			// After the bare header, 0xFF starts an element definition, and 0x99 (153) is a type
			// SerzData does not know.
			File.WriteAllBytes(path, new SerzFile().Bytes.Concat(new byte[] { 0xFF, 0x99 }).ToArray());
			Exception e = Assert.Throws<UnknownElementException>(() => new SerzData().OpenFile(path));
			Assert.StartsWith("Unknown element of type 153 found.", e.Message);
		}
	}
}
