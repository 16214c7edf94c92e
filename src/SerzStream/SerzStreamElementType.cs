/*
 * Byte values SaveData writes after a 0xFF marker to name each element kind.
 */
namespace SerzTools.SerzStream
{
    public enum SerzStreamElementType : byte
    {
        OpenElement = 0x50,
        CloseElement = 0x70,
        DataElement = 0x56,
        DBlob = 0x42,
        unk43 = 0x43,
        DNil = 0x4E
    }
}
