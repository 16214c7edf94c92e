/*
 * Represents an empty value in the element tree. It is rendered in XML as an indented d:nil tag
 * and written in binary as a type reference with no payload.
 */
using System;
using System.Collections.Generic;

namespace SerzTools.SerzStream
{
    public class SerzStreamDNilElement : SerzStreamElementBase
    {
        public SerzStreamDNilElement(SerzStreamContainerElement parent)
        {

            this.Parent = parent;
            this.ParentStream = parent.ParentStream;
        }

        public override string GetXMLData()
        {
            string output = "";

            //Write tabs at the beginning.
            for (int i = 0; i < Level; i++)
            {
                output += "    ";
            }

            output += "<d:nil/>" + Environment.NewLine;
            return output;
        }

        public override void SaveData(ref System.IO.BinaryWriter bw, List<int> usedStringIndexes, List<int> usedElementIndexes)
        {
            int i = ParentStream.binElements.IndexOf(((byte)SerzStreamElementType.DNil).ToString());

            // After the first nil in a stream, each one is written as a single index byte. The
            // first writes 0xFF plus the DNil type byte and records the index.
            if (usedElementIndexes.Contains(i))
            {
                bw.Write((byte)i);
                return;
            }

            bw.Write((byte)0xFF);
            bw.Write((byte)SerzStreamElementType.DNil);
            usedElementIndexes.Add(i);

        }


    }
}
