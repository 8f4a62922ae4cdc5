// Stand-in for the shell object of Windows Script Host (IWshRuntimeLibrary.WshShell, COM on
// Windows): its shortcuts read and write Shell Link (.lnk) files as the published format lays
// them out, with the target as the LinkInfo's LocalBasePath.
using System;
using System.IO;
using System.Text;

namespace IWshRuntimeLibrary
{
    public class WshShell : IWshShell
    {
        public object CreateShortcut(string PathLink)
        {
            return new WshShortcut(PathLink);
        }

        // The vtable gaps of the COM interfaces stand for native slots only.
        void IWshShell._VtblGap1_4() { }
    }

    public class WshShortcut : IWshShortcut
    {
        private const int HasLinkTargetIDList = 0x01, HasLinkInfo = 0x02, HasName = 0x04, HasRelativePath = 0x08, HasWorkingDir = 0x10, IsUnicode = 0x80;

        private const int LinkInfoHeaderSize = 0x1C, VolumeIDSize = 0x11;

        public WshShortcut(string path)
        {
            FullName = path;
            if (!File.Exists(path))
            {
                return;
            }
            byte[] data = File.ReadAllBytes(path);
            int flags = BitConverter.ToInt32(data, 20);
            int pos = 76;
            if ((flags & HasLinkTargetIDList) != 0)
            {
                pos += 2 + BitConverter.ToUInt16(data, pos);
            }
            if ((flags & HasLinkInfo) != 0)
            {
                // LinkInfoFlags bit 0: VolumeIDAndLocalBasePath; the target is LocalBasePath followed by CommonPathSuffix.
                if ((BitConverter.ToInt32(data, pos + 8) & 1) != 0)
                {
                    TargetPath = Ansi(data, pos + BitConverter.ToInt32(data, pos + 16)) + Ansi(data, pos + BitConverter.ToInt32(data, pos + 24));
                }
                pos += BitConverter.ToInt32(data, pos);
            }
            Description = (flags & HasName) != 0 ? Text(data, flags, ref pos) : string.Empty;
            if ((flags & HasRelativePath) != 0)
            {
                Text(data, flags, ref pos);
            }
            WorkingDirectory = (flags & HasWorkingDir) != 0 ? Text(data, flags, ref pos) : string.Empty;
        }

        void IWshShortcut._VtblGap1_2() { }

        void IWshShortcut._VtblGap2_5() { }

        void IWshShortcut._VtblGap3_2() { }

        void IWshShortcut._VtblGap4_1() { }

        public string FullName { get; }

        public string Description { get; set; } = string.Empty;

        public string TargetPath { get; set; } = string.Empty;

        public string WorkingDirectory { get; set; } = string.Empty;

        public void Save()
        {
            byte[] target = Encoding.Default.GetBytes(TargetPath + "\0");
            using (BinaryWriter w = new BinaryWriter(File.Create(FullName)))
            {
                // ShellLinkHeader: size, CLSID, LinkFlags at offset 20, then attributes, times,
                // file size, icon, show command and hot key left zero, to 76 bytes.
                w.Write(76);
                w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
                w.Write(HasLinkInfo | HasName | HasWorkingDir | IsUnicode);
                w.Write(new byte[52]);
                // LinkInfo: header, VolumeID (fixed drive, empty label), LocalBasePath, empty CommonPathSuffix.
                w.Write(LinkInfoHeaderSize + VolumeIDSize + target.Length + 1);
                w.Write(LinkInfoHeaderSize);
                w.Write(1);
                w.Write(LinkInfoHeaderSize);
                w.Write(LinkInfoHeaderSize + VolumeIDSize);
                w.Write(0);
                w.Write(LinkInfoHeaderSize + VolumeIDSize + target.Length);
                w.Write(VolumeIDSize);
                w.Write(3);
                w.Write(0);
                w.Write(0x10);
                w.Write((byte)0);
                w.Write(target);
                w.Write((byte)0);
                // StringData in Unicode, then the TerminalBlock of the empty ExtraData.
                foreach (string text in new[] { Description, WorkingDirectory })
                {
                    w.Write((ushort)text.Length);
                    w.Write(Encoding.Unicode.GetBytes(text));
                }
                w.Write(0);
            }
        }

        private static string Ansi(byte[] data, int start)
        {
            int end = Array.IndexOf(data, (byte)0, start);
            return Encoding.Default.GetString(data, start, end - start);
        }

        private static string Text(byte[] data, int flags, ref int pos)
        {
            int count = BitConverter.ToUInt16(data, pos);
            int size = (flags & IsUnicode) != 0 ? count * 2 : count;
            string text = ((flags & IsUnicode) != 0 ? Encoding.Unicode : Encoding.Default).GetString(data, pos + 2, size);
            pos += 2 + size;
            return text;
        }
    }
}
