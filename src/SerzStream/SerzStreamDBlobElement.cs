/*
 * Wraps a raw byte payload inside a serialized element tree and writes it out in two forms.
 * GetXMLData renders it as a d:blob tag whose size attribute is the byte count and whose body is
 * grouped hex. SaveData writes the binary form: a type reference, a 32-bit length, then the bytes
 * themselves.
 */
using System;
using System.Text;
using System.Collections.Generic;

namespace SerzTools.SerzStream
{
    public class SerzStreamDBlobElement : SerzStreamElementBase
    {
        private Byte[] data;

        public Byte[] Data
        {
            get { return data; }
            set { data = value; }
        }

        /// <summary>
        /// Keeps the array reference as given rather than a copy, and needs a non-null parent
        /// because the stream is taken from it.
        /// </summary>
        public SerzStreamDBlobElement(SerzStreamContainerElement parent, ref Byte[] data)
        {
            this.ParentStream = parent.ParentStream;
            this.Parent = parent;
            this.data = data;
        }

        /// <summary>
        /// First turns each byte into two upper-case hex digits, padding single digits with a
        /// leading zero, so 0x0A becomes 0A.
        /// </summary>
        private string getDataHex()
        {
            StringBuilder formatted = new StringBuilder(data.Length * 2);
            string tempString;
            int groupsOnLine = 0;

            for (int i = 0; i < data.Length; i++)
            {
                tempString = Convert.ToString(data[i], 16);
                if (tempString.Length == 0)
                {
                    formatted.Append("00");
                }
                else if (tempString.Length == 1)
                {
                    formatted.Append("0");
                    formatted.Append(tempString);
                }
                else
                {
                    formatted.Append(tempString);
                }
            }
            tempString = formatted.ToString().ToUpper();
            formatted = new StringBuilder(tempString.Length + ((tempString.Length / 16)));
            // Then splits the hex into groups of 16 characters (eight bytes each), with a space
            // after every group but the last and a line break before every fifth group. For
            // example, 40 bytes give 80 characters: four groups on one line, then the last group
            // alone.
            for (int i = 0; i < tempString.Length; i += 16)
            {
                if (groupsOnLine == 4)
                {
                    formatted.Append(Environment.NewLine);
                    groupsOnLine = 0;
                }
                if (16 < tempString.Length - i)
                {
                    formatted.Append(tempString.Substring(i, 16));
                    formatted.Append(" ");
                }
                else
                {
                    formatted.Append(tempString.Substring(i, tempString.Length - i));
                }
                groupsOnLine++;

            }
            return formatted.ToString();
        }

        public override string GetXMLData()
        {
            StringBuilder output = new StringBuilder();

            //Write tabs at the beginning.
            for (int i = 0; i < Level; i++)
            {
                output.Append("    ");
            }

            output.Append("<d:blob d:size=\"" + data.Length + "\">");
            output.Append(getDataHex());
            output.Append("</d:blob>" + Environment.NewLine);
            return output.ToString();
        }

        /// <summary>
        /// Store data from this DBlob element in binary format.
        /// </summary>
        /// <param name="bw"></param>
        public override void SaveData(ref System.IO.BinaryWriter bw, List<int> usedStringIndexes, List<int> usedElementIndexes)
        {

            //1. Find element index for this type.
            int i = ParentStream.binElements.IndexOf(((byte)SerzStreamElementType.DBlob).ToString());
            //2. Store index
            if (usedElementIndexes.Contains(i))
            {
                // Once this kind has been written in the stream, it is referred to by its one-byte
                // index into binElements.
                bw.Write((byte)i);
            }
            else
            {
                // The first use writes 0xFF and the type byte instead, then records the index so
                // later blobs take the short form.
                bw.Write((byte)0xFF);
                bw.Write((byte)SerzStreamElementType.DBlob);
                usedElementIndexes.Add(i);
            }

            //3. Write the size of this data.
            bw.Write((UInt32)Data.Length);

            //4. Write the data.
            bw.Write(Data);

        }


    }
}
