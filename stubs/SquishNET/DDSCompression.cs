// Stand-in for the SquishNET library, which no package registry serves.
// It holds only what SerzTools calls and hands the decoding to BCnEncoder.Net.
using BCnEncoder.Decoder;
using BCnEncoder.Shared;

namespace SquishNET
{
	public enum DDSCompressFormat
	{
		DXT1,
		DXT3,
		DXT5
	}

	public static class DDSCompression
	{
		/// <summary>
		/// Decodes a DXT level to width*height pixels of 4 bytes each, B, G, R, A, rows from the top.
		/// </summary>
		public static byte[] DecompressDDS(DDSCompressFormat format, byte[] data, int width, int height)
		{
			CompressionFormat bcFormat = format == DDSCompressFormat.DXT1 ? CompressionFormat.Bc1
				: format == DDSCompressFormat.DXT3 ? CompressionFormat.Bc2 : CompressionFormat.Bc3;
			ColorRgba32[] pixels = new BcDecoder().DecodeRaw(data, width, height, bcFormat);
			byte[] bgra = new byte[width * height * 4];
			for(int i=0;i<width*height;i++)
			{
				bgra[i*4] = pixels[i].b;
				bgra[i*4+1] = pixels[i].g;
				bgra[i*4+2] = pixels[i].r;
				bgra[i*4+3] = pixels[i].a;
			}
			return bgra;
		}
	}
}
