/*
 * Reads the texture tree of a SerzData into a list of DDSMipMap levels, turns those levels into
 * bitmaps or DDS and TGA files, and reads a DDS file back into them. The constructor walks
 * cHcTextureGroup\Texture\cHcTexture down to the cHcImageDx containers and fills ddsMipMaps in
 * container order. GetImage and GetImageAlpha decode a level through CreateBitmapStream or
 * CreateAlphaBitmapStream into a ByteBitmap. ExportImage and ImportImage pick a writer or reader
 * by file extension, and ImportDDS also writes the new bytes into the SerzData kept in sd.
 */
using System;
using System.IO;
using System.Drawing.Imaging;
using SerzTools.SerzStream;
using System.Collections.Generic;
using SquishNET;

namespace SerzTools
{
	public class DDSLoader
	{
		private uint ddsWidth;
		private uint ddsHeight;
		private string ddsName;

		private List<DDSMipMap> ddsMipMaps;
		public List<DDSMipMap> DDSMipMaps
		{
			get
			{
				if(isDisposed)
					throw new ObjectDisposedException(ToString());
				return ddsMipMaps;
			}
		}
		private bool isDisposed;

		private SerzData sd;
		/// <summary>
		/// The SerzData stays referenced because ImportDDS writes into it later; level 0 of the
		/// list supplies the size and format that WriteDDS and ImportDDS use for the whole file.
		/// </summary>
		public DDSLoader(SerzData stream)
		{
			sd = stream;
			ddsMipMaps = new List<DDSMipMap>();

			SerzStreamContainerElement sce = stream.GetContainer(@"cHcTextureGroup\Texture\cHcTexture");
			// GetContainer returns null when any path segment is missing, which ends up here.
			if(sce==null)
			{
				throw new Exception("something went wrong...");
			}

			ddsWidth =(uint)sce.GetDataElement("Width");
			ddsHeight=(uint)sce.GetDataElement("Height");
			ddsName=(string)sce.GetDataElement("Name");
			sce = sce.GetChildContainer(@"Data\cHcTextureData\Mip");
			if(sce==null)
			{
				throw new Exception("something went wrong...");
			}

			SerzStreamContainerElement[] mipContainers = sce.GetChildContainers("cHcImageDx");
			foreach(SerzStreamContainerElement mip in mipContainers)
			{
				DDSMipMap mipMap = new DDSMipMap();

				mipMap.SetFormat((string)mip.GetDataElement("Format"));
				mipMap.IsSwizzled=(bool)mip.GetDataElement("IsSwizzled");
				mipMap.Width = (ushort)mip.GetDataElement("Width");
				mipMap.Height = (ushort)mip.GetDataElement("Height");
				mipMap.DDSData = mip.GetDataBlob();
				
				ddsMipMaps.Add(mipMap);
			}

		}

		/// <summary>
		/// Builds a grey 24bpp image whose B, G and R all carry each pixel's alpha; for a level
		/// without alpha the stream is null and ByteBitmap throws ArgumentNullException.
		/// </summary>
		public ByteBitmap GetImageAlpha(DDSMipMap mipMap)
		{
			if(isDisposed)
				throw new ObjectDisposedException(ToString());


			return new ByteBitmap(CreateAlphaBitmapStream(mipMap),mipMap.Width,mipMap.Height,PixelFormat.Format24bppRgb,false);
		}

		/// <summary>
		/// Returns a ByteBitmap of the given mipmap
		/// </summary>
		/// <param name="mipMap"></param>
		/// <returns></returns>
		public ByteBitmap GetImage(DDSMipMap mipMap, bool alpha)
		{
			if(isDisposed)
				throw new ObjectDisposedException(ToString());
			
			byte[] mmStream = CreateBitmapStream(mipMap);
			ByteBitmap imgBmp;
			// Only COLA8888 and DXT3 levels can keep alpha, and only when alpha is true, since
			// ByteBitmap turns ARGB without alpha into RGB; other levels show as 32bpp RGB with
			// the fourth byte ignored.
			if(mipMap.Format==DDSFormat.HC_IMAGE_FORMAT_COLA8888 || mipMap.Format==DDSFormat.HC_IMAGE_FORMAT_COMPRESSED_EXPL_ALPHA)
			{
				imgBmp = new ByteBitmap(mmStream,mipMap.Width,mipMap.Height,PixelFormat.Format32bppArgb,alpha);
			}
			else
			{
				imgBmp = new ByteBitmap(mmStream,mipMap.Width,mipMap.Height,PixelFormat.Format32bppRgb,false);
			}
			return imgBmp;
		}

		public ByteBitmap GetImage(int mipMapIndex, bool alpha)
		{
			// The index goes straight into the list, so one out of range throws
			// ArgumentOutOfRangeException.
			return GetImage(ddsMipMaps[mipMapIndex],alpha);
		}

		private byte[] CreateBitmapStream(DDSMipMap mipMap)
		{
			if(isDisposed)
				throw new ObjectDisposedException(ToString());

			byte[] data = mipMap.DDSData;

			// Compressed levels are decompressed by SquishNET into a new array that callers read
			// as four bytes per pixel; uncompressed levels return the level's own DDSData array,
			// so a ByteBitmap over it pins the stored data; any other format returns null, which
			// ByteBitmap rejects.
			switch(mipMap.Format)
			{
				case DDSFormat.HC_IMAGE_FORMAT_COMPRESSED:
					return DDSCompression.DecompressDDS(DDSCompressFormat.DXT1,data,mipMap.Width,mipMap.Height);
				case DDSFormat.HC_IMAGE_FORMAT_COMPRESSED_EXPL_ALPHA:
					return DDSCompression.DecompressDDS(DDSCompressFormat.DXT3,data,mipMap.Width,mipMap.Height);
				case DDSFormat.HC_IMAGE_FORMAT_COL888:
				case DDSFormat.HC_IMAGE_FORMAT_COLA8888:
					return mipMap.DDSData;
				default:
					return null;
			}
		}

		private byte[] CreateAlphaBitmapStream(DDSMipMap mipMap)
		{
			// This check comes before the disposed check, so a level without alpha returns null
			// even after Dispose.
			if(!mipMap.HasAlpha)
				return null;
			if(isDisposed)
				throw new ObjectDisposedException(ToString());

			byte[] data = mipMap.DDSData;
			switch(mipMap.Format)
			{
				case DDSFormat.HC_IMAGE_FORMAT_COMPRESSED_EXPL_ALPHA:
					data=DDSCompression.DecompressDDS(DDSCompressFormat.DXT3,data,mipMap.Width,mipMap.Height);
					break;
				case DDSFormat.HC_IMAGE_FORMAT_COLA8888:
					data=mipMap.DDSData;
					break;
			}
			//rows padded to 4 bytes, as ByteBitmap reads them
			int stride = (mipMap.Width*3+3)/4*4;
			byte[] alpha = new byte[stride*mipMap.Height];
			int x=0;
			// x steps through 4-byte source pixels and i through 3-byte output pixels, copying
			// byte 3 of each source pixel into all three output bytes. Example: width 2 gives
			// stride 8; row 1 fills bytes 8 to 13 from source bytes 11 and 15, leaving 14 and 15
			// as zero padding.
			for(int y=0;y<mipMap.Height;y++)
			{
				for(int i=y*stride;i<y*stride+mipMap.Width*3;i+=3)
				{
					alpha[i]=data[x+3];
					alpha[i+1]=data[x+3];
					alpha[i+2]=data[x+3];
					x+=4;
				}
			}
			return alpha;
		}

		/// <summary>
		/// Writes only the given level: a TGA header, then the uncompressed pixels from
		/// CreateBitmapStream.
		/// </summary>
		private void WriteTGA(BinaryWriter bw, DDSMipMap mipMap)
		{
			bw.Write((byte)0);	//no image id
			bw.Write((byte)0);	//no colour map
			bw.Write((byte)2);	//uncompressed true colour
			bw.Write(new byte[5]);	//empty colour map spec
			bw.Write((ushort)0);	//x origin
			bw.Write((ushort)0);	//y origin
			bw.Write(mipMap.Width);
			bw.Write(mipMap.Height);
			bw.Write((byte)32);
			bw.Write((byte)(mipMap.HasAlpha ? 0x28 : 0x20));	//rows from the top, and 8 alpha bits where the level has them
			//B, G, R, A, as for GetImage
			bw.Write(CreateBitmapStream(mipMap));
		}

		/// <summary>
		/// Checks the header against level 0 (magic, mipmap flag, height, width, level count, pixel
		/// format) before changing anything, then reads each level with exactly the byte length of
		/// its current DDSData, so the file must hold the same format and at least as many levels;
		/// extra levels stay unread.
		/// </summary>
		private bool ImportDDS(BinaryReader br, DDSMipMap[] mipMaps)
		{
			uint dw=br.ReadUInt32();
			if(dw!=0x20534444)
			{
				throw new Exception("This file does not appear to be a DDS file");
			}
			br.ReadUInt32();
			uint dwFlags=br.ReadUInt32();
			// This is the flag WriteDDS sets when there is more than one level.
			if(mipMaps.Length>1 && (dwFlags & 0x00020000) == 0)
			{
				throw new Exception("You must import a DDS with MipMaps to replace data");
			}
			if(mipMaps[0].Height!=br.ReadInt32())
			{
				throw new Exception("This file does not appear to be the right height");
			}
			if(mipMaps[0].Width!=br.ReadInt32())
			{
				throw new Exception("This file does not appear to be the right width");
			}
			// The pitch or linear-size field is skipped.
			br.ReadUInt32();
			//depth is skipped
			br.BaseStream.Seek(4,SeekOrigin.Current);
			// Example: a stored count of 0 becomes 1, so a single-level texture passes the next
			// check.
			uint mipMapCount =Math.Max(br.ReadUInt32(),1);	//a file of one level may leave the count 0
			if(mipMapCount<mipMaps.Length)
			{
				throw new Exception("This file does not appear to have enough MipMaps to replace the data");
			}

			//Skip reserved bytes
			br.BaseStream.Seek(44,SeekOrigin.Current);
			//Now lets start reading in pixel format
			dw=br.ReadUInt32();
			// The pixel-format block must declare its own size as 32.
			if(dw!=32)
			{
				throw new Exception("Error reading header at offset: " + br.BaseStream.Position.ToString());
			}
			uint dwFlags2=br.ReadUInt32();
			// Each listed format consumes 8 bytes here, the fourCC and RGB bit-count fields, so
			// the skips below stay aligned.
			switch(mipMaps[0].Format)
			{
				case DDSFormat.HC_IMAGE_FORMAT_COMPRESSED:
					if((dwFlags2 & 0x00000004)==0)	//Yes, this is supposed to be flags, this serves to indicate if the file contains a fourcc value
					{
						throw new Exception("This file does not appear to be the correct format. File must be saved with DXT1 compression");
					}
					dw=br.ReadUInt32();
					if(dw!=0x31545844) //DXT1
					{
						throw new Exception("This file does not appear to be the correct format. File must be saved with DXT1 compression");
					}
					br.BaseStream.Seek(4,SeekOrigin.Current);//rgb bites skipped
					break;
				case DDSFormat.HC_IMAGE_FORMAT_COMPRESSED_EXPL_ALPHA:
					if((dwFlags2 & 0x00000004)==0)	//Yes, this is supposed to be flags, this serves to indicate if the file contains a fourcc value
					{
						throw new Exception("This file does not appear to be the correct format. File must be saved with DXT3 (Explicit Alpha) compression");
					}
					dw=br.ReadUInt32();
					if(dw!=0x33545844) //DXT3
					{
						throw new Exception("This file does not appear to be the correct format. File must be saved with DXT3 (Explicit Alpha) compression");
					}
					br.BaseStream.Seek(4,SeekOrigin.Current);//rgb bites skipped
					break;
				case DDSFormat.HC_IMAGE_FORMAT_COL888:
					if((dwFlags2 & 0x00000040)==0)
					{
						throw new Exception("This file does not appear to be the correct format. File must be saved 32bit RGB uncompressed");
					}
					br.BaseStream.Seek(4,SeekOrigin.Current);//fourcc skipped
					dw=br.ReadUInt32();
					if(dw!=32)
					{
						throw new Exception("This file does not appear to be the correct format. File must be saved 32bit RGB uncompressed");
					}
					break;
				case DDSFormat.HC_IMAGE_FORMAT_COLA8888:
					if((dwFlags2 & 0x00000041)==0)
					{
						throw new Exception("This file does not appear to be the correct format. File must be saved 32bit ARGB uncompressed");
					}
					br.BaseStream.Seek(4,SeekOrigin.Current);//fourcc skipped
					dw=br.ReadUInt32();
					if(dw!=32)
					{
						throw new Exception("This file does not appear to be the correct format. File must be saved 32bit ARGB uncompressed");
					}
					break;
			}
			//read in masks, doesnt matter
			br.BaseStream.Seek(16,SeekOrigin.Current);
			// Together with the skips around it this ends at byte 128, where the first level's
			// pixels begin.
			br.ReadUInt32();
			//we dont really care about the rest. Skip it
			br.BaseStream.Seek(16,SeekOrigin.Current);

			//We have passed all the checks! Now write data
			SerzStreamContainerElement sce = sd.GetContainer(@"cHcTextureGroup\Texture\cHcTexture");
			if(sce==null)
			{
				throw new Exception("something went wrong...");
			}
			sce = sce.GetChildContainer(@"Data\cHcTextureData\Mip");
			if(sce==null)
			{
				throw new Exception("something went wrong...");
			}

			SerzStreamContainerElement[] mipContainers = sce.GetChildContainers("cHcImageDx");
			for(int i=0;i<mipMaps.Length;i++)
			{
				// Both the level and its Serz blob are replaced, so later exports and SaveFile see
				// the imported pixels.
				mipMaps[i].DDSData = br.ReadBytes(mipMaps[i].DDSData.Length);
				mipContainers[i].SetDataBlob(mipMaps[i].DDSData);
			}

			return true;
		}

		/// <summary>
		/// Writes a header built from level 0, then every level's bytes in list order, adding the
		/// mipmap flag 0x00020000 when there is more than one level.
		/// </summary>
		private void WriteDDS(BinaryWriter bw, DDSMipMap[] mipMaps)
		{
			bw.Write(new byte[]{0x44,0x44,0x53,0x20}); //DDS
			bw.Write((uint)0x7C);	//124
			
			int extra = mipMaps.Length>1 ? 0x00020000 : 0;
			bw.Write(mipMaps[0].Compression==DDSCompressFormat.DXT5 ? 0x0000100F | extra : 0x00081007 | extra);
			bw.Write((uint)mipMaps[0].Height);
			bw.Write((uint)mipMaps[0].Width);

			// Compressed formats store level 0's byte length as the linear size; uncompressed
			// formats store the row pitch, e.g. width 256 gives 1024.
			switch(mipMaps[0].Format)
			{
				case DDSFormat.HC_IMAGE_FORMAT_COMPRESSED:
				case DDSFormat.HC_IMAGE_FORMAT_COMPRESSED_EXPL_ALPHA:
					//BC1 and BC2 will always be multiples of 4
					bw.Write((uint)mipMaps[0].DDSData.Length);
					break;
				case DDSFormat.HC_IMAGE_FORMAT_COL888:
					bw.Write(mipMaps[0].Width*4);
					break;
				case DDSFormat.HC_IMAGE_FORMAT_COLA8888:
					bw.Write(mipMaps[0].Width*4);
					break;
			}
			//empty depth
			bw.Write((uint)0);
			bw.Write((uint)mipMaps.Length);
			//44 reserved bytes
			bw.Write(new byte[44]);

			//begin pixel format
			bw.Write((uint)32);
			switch(mipMaps[0].Format)
			{
				case DDSFormat.HC_IMAGE_FORMAT_COMPRESSED:
					bw.Write((uint)0x00000004);
					bw.Write((uint)0x31545844);	//DXT1
					//4 skipped bytes for RGB bites
					bw.Write((uint)0);
					break;
				case DDSFormat.HC_IMAGE_FORMAT_COMPRESSED_EXPL_ALPHA:
					bw.Write((uint)0x00000005);	//This is actually supposed to be a FLAGS variable, meh whatever, it works this way
					bw.Write((uint)0x33545844);	//DXT3
					//4 skipped bytes for RGB bites
					bw.Write((uint)0);
					break;
				case DDSFormat.HC_IMAGE_FORMAT_COL888:
					// Uncompressed formats set both the RGB and alpha-pixel flags, while ImportDDS
					// checks only 0x40 for COL888.
					bw.Write((uint)0x00000040 | 0x01);
					//4 skipped bytes for fourcc
					bw.Write((uint)0);
					//RGB bites
					bw.Write((uint)32);
					break;
				case DDSFormat.HC_IMAGE_FORMAT_COLA8888:
					bw.Write((uint)0x00000040 | 0x00000001);
					//4 skipped bytes for fourcc
					bw.Write((uint)0);
					//RGB bites
					bw.Write((uint)32);
					break;
			}
			//masks
			if(mipMaps[0].Compression==DDSCompressFormat.DXT5)
			{
				bw.Write((uint)0x00FF0000);
				bw.Write((uint)0x0000FF00);
				bw.Write((uint)0x000000FF);
				bw.Write((uint)0xFF000000);
			}
			else
			{
				bw.Write(new byte[16]); //masks left empty
			}
			//write + skip the rest
			bw.Write((uint)0x1000);
			bw.Write(new byte[16]);

			for(int i=0;i<mipMaps.Length;i++)
			{
				bw.Write(mipMaps[i].DDSData);
			}
		}

		/// <summary>
		/// Drops each level's data, empties the list and marks the loader disposed; a second call
		/// throws ObjectDisposedException.
		/// </summary>
		public void Dispose()
		{
			if(isDisposed)
				throw new ObjectDisposedException(ToString());
			for(int i=0;i<ddsMipMaps.Count;i++)
			{
				ddsMipMaps[i].DDSData=null;
			}
			ddsMipMaps.Clear();
			isDisposed=true;
		}

		/// <summary>
		/// Only .dds changes anything; the other listed extensions, and any unlisted one, open and
		/// close the file without reading it. The extension is lowercased first, so .DDS also
		/// matches.
		/// </summary>
		public void ImportImage(string path)
		{
			BinaryReader br = new BinaryReader(new FileStream(path,FileMode.Open,FileAccess.Read));
			try
			{
				switch(Path.GetExtension(path).ToLower())
				{
					case ".dds":
						ImportDDS(br, ddsMipMaps.ToArray());
						break;
					case ".tga":
						break;
					case ".tif":
						break;
					case ".tiff":
						break;
					case ".bmp":
						break;
				}
			}
			finally
			{
				br.Close();
			}
		}

		/// <summary>
		/// FileMode.Create empties or creates the file before the extension is checked, so an
		/// extension with no writer leaves an empty file; TGA export writes level 0 only.
		/// </summary>
		public void ExportImage(string path)
		{
			BinaryWriter bw = new BinaryWriter(new FileStream(path,FileMode.Create,FileAccess.Write));
			try
			{
				switch(Path.GetExtension(path).ToLower())
				{
					case ".dds":
						WriteDDS(bw, ddsMipMaps.ToArray());
						break;
					case ".tga":
						WriteTGA(bw, ddsMipMaps[0]);
						break;
					case ".tif":
						break;
					case ".tiff":
						break;
					case ".bmp":
						break;
				}
			}
			finally
			{
				bw.Close();
			}
		}
	}
}
