/*
 * Wraps a caller's pixel array as a GDI+ Bitmap by pinning it, so the Bitmap built over its
 * address reads the array in place; Dispose unpins the array and disposes the Bitmap.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;

namespace SerzTools
{
	public sealed class ByteBitmap
	{
		private GCHandle handle;
		private Bitmap bitmap;
		private byte[] data;

		public Bitmap Bitmap
		{
			get
			{
				return bitmap;
			}
		}

		public ByteBitmap(byte[] data, int width, int height, PixelFormat pf, bool alpha)
		{
			this.data=data;
			// A 32-bit ARGB request without alpha becomes 32bpp RGB, so the fourth byte of each
			// pixel is ignored.
			if(pf==PixelFormat.Format32bppArgb && alpha==false)
			{
				pf=PixelFormat.Format32bppRgb;
			}
			if(data==null)
			{
				throw new ArgumentNullException("data");
			}
			int bytesPerPixel = 0;
			if(pf==PixelFormat.Format32bppArgb || pf==PixelFormat.Format32bppRgb)
			{
				bytesPerPixel = 4;
			}
			if(pf==PixelFormat.Format24bppRgb)
			{
				bytesPerPixel = 3;
			}
			// Example: width 5 at 3 bytes per pixel gives (15+3)/4*4 = 16 bytes per row.
			int stride = (width*bytesPerPixel+3)/4*4;	//GDI+ starts each row on a 4-byte boundary
			// The cast to long keeps stride*height from overflowing int.
			if(width<0 || height<0 || (long)stride*height > data.Length)
			{
				throw new ArgumentException("Image data is too small for the given width and height");
			}
			handle = GCHandle.Alloc(data,GCHandleType.Pinned);
			try
			{
				IntPtr ptr = Marshal.UnsafeAddrOfPinnedArrayElement(data,0);
				if(pf==PixelFormat.Format32bppArgb || pf==PixelFormat.Format32bppRgb)
				{
					bitmap = new Bitmap(width,height,width*4,pf,ptr);
				}
				if(pf==PixelFormat.Format24bppRgb)
				{
					bitmap = new Bitmap(width,height,stride,pf,ptr);
				}
			}
			catch
			{
				// Unpins on failure so the array is not left pinned.
				handle.Free();
				throw;
			}
		}

		public void Dispose()
		{
			DisposeBitmap();
		}

		private void DisposeBitmap()
		{
			handle.Free();
			bitmap.Dispose();
			bitmap = null;
			data = null;
		}
	}
}
