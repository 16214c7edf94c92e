/*
 * Carries raw bytes for the 0x43 element kind and emits no XML text. In binary it writes the usual
 * type reference followed directly by the bytes, without the length prefix that a blob gets.
 */
using System;
using System.Collections.Generic;

namespace SerzTools.SerzStream
{
    public class SerzStreamUnk43Element : SerzStreamElementBase
    {
        private Byte[] data;

        public Byte[] Data
        {
            get { return data; }
            set { data = value; }
        }

        /// <summary>
        /// The constructor leaves Data unassigned, so it has to be set before SaveData, which
        /// writes it directly.
        /// </summary>
        public SerzStreamUnk43Element(SerzStreamContainerElement parent)
        {
            this.ParentStream = parent.ParentStream;
            this.Parent = parent;
        }

        /// <summary>
        /// Returns an empty string, so this element adds nothing to the XML output of its
        /// container.
        /// </summary>
        public override string GetXMLData()
        {
            return "";
        }

        /// <summary>
        /// Store data from this unk43 element in binary format.
        /// </summary>
        /// <param name="bw"></param>
        public override void SaveData(ref System.IO.BinaryWriter bw, List<int> usedStringIndexes, List<int> usedElementIndexes)
        {

            //1. Find element index for this type.
            int i = ParentStream.binElements.IndexOf(((byte)SerzStreamElementType.unk43).ToString());
            //2. Store index
            if (usedElementIndexes.Contains(i))
            {
                bw.Write((byte)i);
            }
            else
            {
                bw.Write((byte)0xFF);
                bw.Write((byte)SerzStreamElementType.unk43);
                usedElementIndexes.Add(i);
            }

            //3. Write the data.
            bw.Write(data);

        }


    }
}
