using System.Runtime.InteropServices;

namespace VelvoLin
{
    // 8-byte header of a UI, logo or animation file and of each picture block in it.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct spi_file_head_t
    {
        public uint magic_num;
        public uint file_size;
    }

    // One 20-byte entry of the table that follows the file header.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ui_head_t
    {
        public uint ui_magic;
        public int offset;
        public ushort x_pos;
        public ushort y_pos;
        public ushort x_width;
        public ushort y_height;
        public uint reserved;
    }
}
