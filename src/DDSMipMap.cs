/*
 * Holds one texture mip level: its pixel format, ID, size, raw bytes and a swizzle flag, all as
 * plain settable properties. The format is usually set from its text name through SetFormat. Two
 * read-only properties derive from the format: whether the level carries alpha, and which
 * SquishNET DXT mode suits it.
 */
using System;

namespace SerzTools
{
    public enum DDSFormat
    {
        HC_IMAGE_FORMAT_COMPRESSED = 1,
        HC_IMAGE_FORMAT_COMPRESSED_EXPL_ALPHA = 2,
        HC_IMAGE_FORMAT_COL888 = 3,
        HC_IMAGE_FORMAT_COLA8888 = 4
    }

    public class DDSMipMap
    {
        private DDSFormat format;
        private int iD;
        private UInt16 width, height;
        private Byte[] ddsData;
        private bool isSwizzled;

        public DDSFormat Format
        {
            get { return format; }
            set { format = value; }
        }
        public int ID
        {
            get { return iD; }
            set { iD = value; }
        }
        public UInt16 Width
        {
            get { return width; }
            set { width = value; }
        }
        public UInt16 Height
        {
            get { return height; }
            set { height = value; }
        }
        public Byte[] DDSData
        {
            get { return ddsData; }
            set { ddsData = value; }
        }

        public bool IsSwizzled
        {
            get { return isSwizzled; }
            set { isSwizzled = value; }
        }

        /// <summary>
        /// True only for the explicit-alpha compressed format and COLA8888; the other two formats
        /// and any value outside the enum give false.
        /// </summary>
        public bool HasAlpha
        {
            get
            {
                switch (format)
                {
                    case DDSFormat.HC_IMAGE_FORMAT_COMPRESSED_EXPL_ALPHA:
                    case DDSFormat.HC_IMAGE_FORMAT_COLA8888:
                        return true;
                    case DDSFormat.HC_IMAGE_FORMAT_COMPRESSED:
                    case DDSFormat.HC_IMAGE_FORMAT_COL888:
                        return false;
                    default:
                        return false;
                }

            }
        }

        /// <summary>
        /// Matches the name exactly and case-sensitively against the four enum names. Null or any
        /// other string, such as a lower-case name, throws FormatException and leaves the current
        /// format unchanged.
        /// </summary>
        internal void SetFormat(string p)
        {
            switch (p)
            {
                case "HC_IMAGE_FORMAT_COMPRESSED":
                    format = DDSFormat.HC_IMAGE_FORMAT_COMPRESSED;
                    break;
                case "HC_IMAGE_FORMAT_COMPRESSED_EXPL_ALPHA":
                    format = DDSFormat.HC_IMAGE_FORMAT_COMPRESSED_EXPL_ALPHA;
                    break;
                case "HC_IMAGE_FORMAT_COL888":
                    format = DDSFormat.HC_IMAGE_FORMAT_COL888;
                    break;
                case "HC_IMAGE_FORMAT_COLA8888":
                    format = DDSFormat.HC_IMAGE_FORMAT_COLA8888;
                    break;
                default:
                    throw new FormatException("Image format not recognised.");
            }
        }

        /// <summary>
        /// COMPRESSED maps to DXT1 and COMPRESSED_EXPL_ALPHA maps to DXT3; everything else,
        /// including the uncompressed COL888 and COLA8888 formats, falls through to DXT5.
        /// </summary>
        public SquishNET.DDSCompressFormat Compression
        {
            get
            {
                if(this.Format == DDSFormat.HC_IMAGE_FORMAT_COMPRESSED) {
                    return SquishNET.DDSCompressFormat.DXT1;
                }
                else if(this.Format == DDSFormat.HC_IMAGE_FORMAT_COMPRESSED_EXPL_ALPHA) {
                    return SquishNET.DDSCompressFormat.DXT3;
                }
                else {
                     return SquishNET.DDSCompressFormat.DXT5;
                }
            }
        }
    }


    
}
