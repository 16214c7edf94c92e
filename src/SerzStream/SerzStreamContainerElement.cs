using System;
using System.Text;
using System.Collections.Generic;

namespace SerzTools.SerzStream
{
    /// <summary>
    /// A named node in the tree. A negative name index marks the root, which writes only the XML
    /// declaration and no tags of its own.
    /// </summary>
    public class SerzStreamContainerElement : SerzStreamElementBase
    {
        private int nameStringIndex;
        private int iD;

        public int ID
        {
            get { return iD; }
            set { iD = value; }
        }

        private List<SerzStreamElementBase> children = new List<SerzStreamElementBase>();

        //Properties
        public int NameStringIndex
        {
            get { return nameStringIndex; }
            set { nameStringIndex = value; }
        }

        public List<SerzStreamElementBase> Children
        {
            get { return children; }
        }

        public String Name
        {
            get
            {
                // A name index of -1 or lower never reads the string table.
                if (nameStringIndex > -1)
                {
                    return ParentStream.cDeltaStrings[nameStringIndex];
                }
                else
                {
                    return "BASE";
                }
            }
        }

        //Constructor
        public SerzStreamContainerElement(SerzStreamContainerElement parent, int nameStringIndex, int iD)
        {
            if (parent != null)
            {
                this.ParentStream = parent.ParentStream;
            }
            this.Parent = parent;
            ID = iD;
            this.nameStringIndex = nameStringIndex;
        }

        //Methods
        /// <summary>
        /// Returns all of the data within this element in XML format.
        /// The data is represented as a SerzStream XML non-compliant string.
        /// </summary>
        /// <returns></returns>
        public override string GetXMLData()
        {
            //Begin output.
            StringBuilder output = new StringBuilder();

            //Write tabs at the beginning.
            for (int i = 0; i < Level; i++)
            {
                output.Append("    ");
            }

            //Write this element.
            if (nameStringIndex > -1)
            {
                //SerzStreamContainerElement is not the base-element.

                //First, we should write any XML data declarations that should be here.
                if(nameStringIndex == 0) {
                    output.Append("<"+ParentStream.cDeltaStrings[nameStringIndex]
                    +" xmlns:d=\"http://www.kuju.com/TnT/2003/Delta\" d:version=\"1.0\"");
                }
                else {
                    output.Append("<"+ParentStream.cDeltaStrings[nameStringIndex]);
                }
                

                //Second, we should write out the element ID if there is one.
                if(ID > 0) {
                    output.Append(" d:id=\""+ID.ToString()+"\"");
                }

                //Third, we finish the element tag.
                output.Append(">");
            }
            //THIS IS THE BASE ELEMENT!!!!
            else
            {
                output.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            }

            output.Append(Environment.NewLine);

            //Write children out.
            for (int i = 0; i < children.Count; i++)
            {
                output.Append(children[i].GetXMLData());
            }



            //Write tabs at the beginning.
            if (nameStringIndex > -1)
            {
                for (int i = 0; i < Level; i++)
                {
                    output.Append("    ");
                }
                output.Append("</" + ParentStream.cDeltaStrings[nameStringIndex] + ">" + Environment.NewLine);
            }
            return output.ToString();


        }

        /// <summary>
        /// This function iterates through all of the CDataElements within this container
        /// and returns the Type for the first one that matches the name provided.
        /// </summary>
        /// <param name="name">The name of the CData child to search for.</param>
        /// <returns></returns>
        internal Type GetCDataType(string name)
        {
            for (int i = 0; i < children.Count; i++)
            {
                if (children[i] is SerzStreamDataElement && ((SerzStreamDataElement)children[i]).Name == name)
                {
                    switch (ParentStream.cDeltaStrings[((SerzStreamDataElement)children[i]).DataStringIndex])
                    {
                        case "cDeltaString":
                            return typeof(string);
                        case "sUInt32":
                            return typeof(UInt32);
                        case "sUInt16":
                            return typeof(UInt16);
                        case "bool":
                            return typeof(bool);
                    }
                }
            }
            // Null is returned both when the name is absent and when its type is not handled.
            return null;
        }

        /// <summary>
        /// This function iterates through all of the CDataElements within this container
        /// working out the appropriate data from the element that matches the name provided.
        /// </summary>
        /// <param name="name">The name of the CData child to search for.</param>
        /// <returns></returns>
        internal object GetDataElement(string name)
        {
            for (int i = 0; i < children.Count; i++)
            {
                if (children[i] is SerzStreamDataElement && ((SerzStreamDataElement)children[i]).Name == name)
                {
                    switch (ParentStream.cDeltaStrings[((SerzStreamDataElement)children[i]).DataStringIndex])
                    {
                        case "cDeltaString":
                            // For a string value, Data holds an index into the string table, not
                            // the text.
                            return ParentStream.cDeltaStrings[(int)((SerzStreamDataElement)children[i]).Data];
                        case "sUInt32":
                            return ((SerzStreamDataElement)children[i]).Data;
                        case "sUInt16":
                            return (UInt16)((SerzStreamDataElement)children[i]).Data;
                        case "bool":
                            // A bool is true only when Data is exactly 1, so any other nonzero
                            // value reads as false.
                            return ((SerzStreamDataElement)children[i]).Data == 1;
                    }
                }
            }
            // When no child matches, or the type name is not one of the four handled, this returns
            // the boxed int 0 rather than null, so callers cannot test the result for null.
            return 0x00;
        }

        /// <summary>
        /// This method takes a string split by '\' and returns the identified child by name.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        internal SerzStreamContainerElement GetChildContainer(string path)
        {
            SerzStreamContainerElement rContainer = this;
            SerzStreamContainerElement prevContainer = rContainer;
            // Each path segment goes one level deeper and takes the first child container with
            // that name. For example, "A\\B" finds A under this node, then B under A.
            string[] folders = path.Split(new char[] { '\\' });
            for (int i = 0; i < folders.Length; i++)
            {
                prevContainer = rContainer;
                for (int j = 0; j < rContainer.children.Count; j++)
                {
                    if (rContainer.children[j] is SerzStreamContainerElement && ((SerzStreamContainerElement)rContainer.children[j]).Name == folders[i])
                    {
                        rContainer = (SerzStreamContainerElement)rContainer.children[j];
                        break;
                    }

                }

                //If we havent moved deeper into the container list, it doesnt exist.
                if (rContainer == prevContainer)
                {
                    return null;
                }
            }

            //Finally, return the container we reached.
            return rContainer;
        }

        internal SerzStreamContainerElement[] GetChildContainers(string name)
        {
            // Matching children are counted first so the array can be sized exactly. The second
            // pass fills it in child order.
            int count = 0;
            for (int j = 0; j < children.Count; j++)
            {
                if (children[j] is SerzStreamContainerElement && ((SerzStreamContainerElement)children[j]).Name == name)
                {
                    count++;
                }
            }
            if (count > 0)
            {
                SerzStreamContainerElement[] containers = new SerzStreamContainerElement[count];
                count = 0;
                for (int j = 0; j < children.Count; j++)
                {
                    if (children[j] is SerzStreamContainerElement && ((SerzStreamContainerElement)children[j]).Name == name)
                    {
                        containers[count] = (SerzStreamContainerElement)children[j];
                        count++;
                    }
                }
                return containers;
            }

            //No child container with this name exists.
            return null;
        }

        internal byte[] GetDataBlob()
        {
            // Only the first blob child is returned.
            for (int j = 0; j < children.Count; j++)
            {
                if (children[j] is SerzStreamDBlobElement)
                {
                    return ((SerzStreamDBlobElement)children[j]).Data;
                }

            }

            //We havent found the data blob child, it doesnt exist.
            return null;
        }

        /// <summary>
        /// Iterate through all of the children of this container
        /// as well as this container and work out the raw data for it.
        /// </summary>
        public override void SaveData(ref System.IO.BinaryWriter bw, List<int> usedStringIndexes, List<int> usedElementIndexes)
        {

            int i;

            //1. Store opening element. NOTE: This element cannot be the base element.
            i = ParentStream.binElements.IndexOf(((byte)SerzStreamElementType.OpenElement).ToString() + ":" + nameStringIndex.ToString());

            // An element kind already written is stored as its one-byte table index. The first use
            // writes 0xFF, the type byte and the name, and then records the index so later uses
            // can point back to it.
            if (usedElementIndexes.Contains(i))
            {
                bw.Write((byte)i);
            }
            else
            {
                bw.Write((byte)0xFF);
                bw.Write((byte)SerzStreamElementType.OpenElement);
                WriteString(ref bw, usedStringIndexes, nameStringIndex);
                usedElementIndexes.Add(i);
            }

            //2. Write out the Object ID of this element
            bw.Write((UInt32)ID);

            //3. Write the amount of children
            bw.Write((UInt32)Children.Count);

            //4. Write the children
            for (int j = 0; j < Children.Count; j++)
            {
                // Children are written between the child count and the close tag, so the count
                // must match what is written here.
                Children[j].SaveData(ref bw, usedStringIndexes, usedElementIndexes);
            }
            
            //5. Store closing element.
            i = ParentStream.binElements.IndexOf(((byte)SerzStreamElementType.CloseElement).ToString() + ":" + nameStringIndex.ToString());

            if (usedElementIndexes.Contains(i))
            {
                bw.Write((byte)i);
            }
            else
            {
                // The first close tag writes the name index as a raw UInt16 rather than through
                // WriteString, unlike the open tag.
                bw.Write((byte)0xFF);
                bw.Write((byte)SerzStreamElementType.CloseElement);
                bw.Write((UInt16)nameStringIndex);
                usedElementIndexes.Add(i);
            }


            return;
        }

        internal void SetDataBlob(byte[] data)
        {
            // Every blob child is replaced, not just the first. If there is no blob child, nothing
            // happens.
            for (int j = 0; j < children.Count; j++)
            {
                if (children[j] is SerzStreamDBlobElement)
                {
                    ((SerzStreamDBlobElement)children[j]).Data = data;
                }

            }
        }
    }
}
