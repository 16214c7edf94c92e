/*
 * Checks DDSLoader against texture files that SerzFile.Texture builds in memory. Each test saves
 * the bytes to a temporary file, opens them with SerzData and wraps that in a loader. The tests
 * cover the level list, pixel decoding, TGA and DDS export, and importing an edited DDS.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using SerzTools.SerzStream;
using Xunit;

namespace SerzTools.Tests
{
	public class DDSLoaderTests
	{
		// DXT1 blocks of one colour each: colour 0 in RGB 565 and every index 0
		static readonly byte[] RedBlock = { 0x00, 0xF8, 0, 0, 0, 0, 0, 0 };
		/// <summary>
		/// Blue is 0x001F in RGB 565, stored low byte first. Colour 1 is 0, so the block is in
		/// four-colour mode and index 0 is exactly colour 0.
		/// </summary>
		static readonly byte[] BlueBlock = { 0x1F, 0x00, 0, 0, 0, 0, 0, 0 };
		// DXT3: 4-bit alpha 8 (136) for every pixel, then a green DXT1 block
		static readonly byte[] GreenAlphaBlock = { 0x88, 0x88, 0x88, 0x88, 0x88, 0x88, 0x88, 0x88, 0xE0, 0x07, 0, 0, 0, 0, 0, 0 };
		// COLA8888 2x2: B, G, R, A a pixel
		static readonly byte[] Cola2x2 = { 1, 2, 3, 200, 4, 5, 6, 100, 7, 8, 9, 50, 10, 11, 12, 0 };

		/// <summary>
		/// The out overload returns the SerzData, so a test can save it after ImportImage has
		/// changed it.
		/// </summary>
		static DDSLoader Load(SerzFile file, out SerzData sd)
		{
			sd = new SerzData();
			sd.OpenFile(file.Save());
			return new DDSLoader(sd);
		}

		static DDSLoader Load(SerzFile file)
		{
			SerzData sd;
			return Load(file, out sd);
		}

		static SerzFile Dxt1()
		{
			// The 8x4 image is two 4x4 blocks side by side: columns 0 to 3 are red and columns 4
			// to 7 are blue.
			return SerzFile.Texture("HC_IMAGE_FORMAT_COMPRESSED", (8, 4, RedBlock.Concat(BlueBlock).ToArray()));
		}

		[Fact]
		public void LoaderListsTheLevels()
		{
			DDSLoader loader = Load(SerzFile.Texture("HC_IMAGE_FORMAT_COLA8888",
				(4, 4, new byte[64]), (2, 2, Cola2x2)));
			Assert.Equal(2, loader.DDSMipMaps.Count);
			DDSMipMap level = loader.DDSMipMaps[1];
			Assert.Equal(DDSFormat.HC_IMAGE_FORMAT_COLA8888, level.Format);
			Assert.Equal(2, level.Width);
			Assert.Equal(2, level.Height);
			Assert.Equal(Cola2x2, level.DDSData);
		}

		[Fact]
		public void GetImageDecodesEachFormat()
		{
			Bitmap dxt1 = Load(Dxt1()).GetImage(0, false).Bitmap;
			// (1,1) lies in the first block and (6,2) in the second, and DXT1 pixels are expected
			// to have alpha 255.
			Assert.Equal(Color.FromArgb(255, 255, 0, 0), dxt1.GetPixel(1, 1));
			Assert.Equal(Color.FromArgb(255, 0, 0, 255), dxt1.GetPixel(6, 2));

			Bitmap dxt3 = Load(SerzFile.Texture("HC_IMAGE_FORMAT_COMPRESSED_EXPL_ALPHA", (4, 4, GreenAlphaBlock)))
				.GetImage(0, true).Bitmap;
			// An alpha nibble of 8 scales to 8*17 = 136 on the 0 to 255 range.
			Assert.Equal(Color.FromArgb(136, 0, 255, 0), dxt3.GetPixel(3, 3));

			Bitmap cola = Load(SerzFile.Texture("HC_IMAGE_FORMAT_COLA8888", (2, 2, Cola2x2))).GetImage(0, true).Bitmap;
			// Pixel (1,0) is bytes 4 to 7 (B 4, G 5, R 6, A 100), so Color.FromArgb(A, R, G, B)
			// gives (100, 6, 5, 4).
			Assert.Equal(Color.FromArgb(100, 6, 5, 4), cola.GetPixel(1, 0));
		}

		[Fact]
		public void GetImageAlphaGivesGreyAndNeedsAlpha()
		{
			DDSLoader dxt3 = Load(SerzFile.Texture("HC_IMAGE_FORMAT_COMPRESSED_EXPL_ALPHA", (4, 4, GreenAlphaBlock)));
			Assert.Equal(Color.FromArgb(255, 136, 136, 136), dxt3.GetImageAlpha(dxt3.DDSMipMaps[0]).Bitmap.GetPixel(2, 1));

			// rows of 2 grey pixels, 6 bytes, which the bitmap needs padded to 8; libgdiplus reads
			// the pixels after the first of a row at 4 bytes each, so only a row's first is checked
			DDSLoader cola = Load(SerzFile.Texture("HC_IMAGE_FORMAT_COLA8888", (2, 2, Cola2x2)));
			Assert.Equal(Color.FromArgb(255, 50, 50, 50), cola.GetImageAlpha(cola.DDSMipMaps[0]).Bitmap.GetPixel(0, 1));

			DDSLoader dxt1 = Load(Dxt1());
			Assert.Throws<ArgumentNullException>(() => dxt1.GetImageAlpha(dxt1.DDSMipMaps[0]));
		}

		[Fact]
		public void ExportImageWritesTga()
		{
			string path = Path.GetTempFileName() + ".tga";
			Load(Dxt1()).ExportImage(path);
			byte[] tga = File.ReadAllBytes(path);
			// The 18-byte TGA header holds image type 2 (uncompressed true colour), width 8 and
			// height 4 low byte first, and 32 bits a pixel. Descriptor 0x20 is the top-left origin
			// bit with no alpha bits.
			Assert.Equal(new byte[] { 0, 0, 2, 0, 0, 0, 0, 0, 0, 0, 0, 0, 8, 0, 4, 0, 32, 0x20 }, tga.Take(18));
			Assert.Equal(18 + 8 * 4 * 4, tga.Length);
			// Pixels are stored B, G, R, A from the top row. Offset 18 + 16 is pixel 4 of row 0,
			// the first blue pixel.
			Assert.Equal(new byte[] { 255, 0, 0, 255 }, tga.Skip(18 + 4 * 4).Take(4));

			Load(SerzFile.Texture("HC_IMAGE_FORMAT_COLA8888", (2, 2, Cola2x2))).ExportImage(path);
			tga = File.ReadAllBytes(path);
			// Descriptor 0x28 adds 8 alpha bits, and the COLA8888 bytes follow the header
			// unchanged.
			Assert.Equal(new byte[] { 2, 0, 2, 0, 32, 0x28 }, tga.Skip(12).Take(6));
			Assert.Equal(Cola2x2, tga.Skip(18));
		}

		[Fact]
		public void ImportImageReplacesTheTexture()
		{
			SerzData sd;
			DDSLoader loader = Load(SerzFile.Texture("HC_IMAGE_FORMAT_COLA8888",
				(4, 4, new byte[64]), (2, 2, Cola2x2)), out sd);
			string dds = Path.GetTempFileName() + ".dds";
			// A .dds path gives a 128-byte header followed by every level: 64 bytes for the 4x4
			// level and 16 for the 2x2 level.
			loader.ExportImage(dds);
			byte[] file = File.ReadAllBytes(dds);
			Assert.Equal(128 + 64 + 16, file.Length);
			byte[] level0 = Enumerable.Range(0, 64).Select(i => (byte)(i + 1)).ToArray();
			Array.Copy(level0, 0, file, 128, 64);
			File.WriteAllBytes(dds, file);

			loader.ImportImage(dds);
			Assert.Equal(2, loader.DDSMipMaps.Count);
			// Pixel (1,0) of the new level 0 is bytes 5, 6, 7 and 8 read as B, G, R, A, which
			// gives (8, 7, 6, 5).
			Assert.Equal(Color.FromArgb(8, 7, 6, 5), loader.GetImage(0, true).Bitmap.GetPixel(1, 0));
			loader.ExportImage(dds);
			Assert.Equal(level0, File.ReadAllBytes(dds).Skip(128).Take(64));

			string saved = Path.GetTempFileName();
			// sd is the object the loader was built on, so reopening the saved file shows whether
			// the import reached the Serz data and left level 1 untouched.
			sd.SaveFile(saved);
			SerzData reopened = new SerzData();
			reopened.OpenFile(saved);
			DDSLoader again = new DDSLoader(reopened);
			Assert.Equal(level0, again.DDSMipMaps[0].DDSData);
			Assert.Equal(Cola2x2, again.DDSMipMaps[1].DDSData);
		}

		[Fact]
		public void LoaderAndImportReportBadInput()
		{
			Exception e = Assert.Throws<Exception>(() => Load(SerzDataTests.Blueprint()));
			Assert.Equal("something went wrong...", e.Message);

			Assert.Throws<FormatException>(() => Load(SerzFile.Texture("HC_IMAGE_FORMAT_BOGUS", (2, 2, Cola2x2))));

			DDSLoader loader = Load(SerzFile.Texture("HC_IMAGE_FORMAT_COLA8888", (2, 2, Cola2x2)));
			string dds = Path.GetTempFileName() + ".dds";
			loader.ExportImage(dds);
			byte[] file = File.ReadAllBytes(dds);
			// Bytes 12 to 15 of the DDS header hold the height, and 4 no longer matches the 2x2
			// level.
			file[12] = 4;	// height
			File.WriteAllBytes(dds, file);
			e = Assert.Throws<Exception>(() => loader.ImportImage(dds));
			Assert.Equal("This file does not appear to be the right height", e.Message);
		}
	}
}
