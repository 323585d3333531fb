/*
 * Holds the controller settings and moves them between three forms. XmlSerializer reads and writes
 * them as an XML file. SerrializedStruct marshals the sequential Unicode layout into a fixed-size
 * byte image. GroupBoxShl packs checkbox and radio-button states on form panels into bit masks.
 * The MarshalAs sizes fix the length of the image, so changing a field's size or order shifts
 * every later byte of it.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace zConfig
{
    /// <summary>
    /// Настройки контроллера: файл XML и двоичный образ для команд 18 и 19.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public class TGSetup
    {
        /// <summary>
        /// Holds 32 UTF-16 characters, 64 bytes of the image, because of CharSet.Unicode; longer
        /// names are cut when marshalled.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DeviceName = "";
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)]
        public string DeviceAdr = "1";
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string Passwd = "";
        /// <summary>
        /// U1 makes each flag one byte instead of the four-byte default for bool.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)]
        public bool RestoreAfterReset;
        [MarshalAs(UnmanagedType.U1)]
        public bool CheckLine;
        [MarshalAs(UnmanagedType.U1)]
        public bool ActionAfterPowerUp;
        /// <summary>
        /// Three inline UInt32 values, 12 bytes; the array must keep three elements for the layout
        /// to match.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public UInt32[] shl = new UInt32[3];     // режимы и параметры шлейфов 1-3
        public UInt32 Siren;
        public UInt32 Zum;
        public UInt32 Out;
        public byte ZamokType;                  // Tag кнопки типа замка
        public UInt16 ZamokTime;                // время работы замка, десятые доли секунды

        public static TGSetup ReadXml(string file)
        {
            // XmlSerializer builds the object through its constructor, so elements missing from
            // the file keep their initial values, such as DeviceAdr "1". A missing or malformed
            // file throws.
            using (FileStream fs = File.OpenRead(file))
                return (TGSetup)new XmlSerializer(typeof(TGSetup)).Deserialize(fs);
        }

        public static void WriteXml(string file, TGSetup setup)
        {
            // File.Create overwrites any existing file.
            using (FileStream fs = File.Create(file))
                new XmlSerializer(typeof(TGSetup)).Serialize(fs, setup);
        }

        public static void SaveStruct(ref byte[] buf, TGSetup setup)
        {
            // buf must hold at least TypeSize bytes, or CopyTo throws ArgumentException; bytes
            // past the image are left as they were.
            SerrializedStruct<TGSetup>.ToBytes(setup).CopyTo(buf, 0);
        }

        public static void ReadStruct(ref TGSetup setup, byte[] buf)
        {
            // The caller's reference is replaced with a new instance rather than updated in place.
            setup = SerrializedStruct<TGSetup>.FromBytes(buf);
        }

        /// <summary>
        /// Each mask follows the depth-first order of the panel's controls, so reordering controls
        /// changes what saved bits mean.
        /// </summary>
        public void SaveSiren(Panel p) { Siren = GroupBoxShl.GetBits(p); }
        public void RestoreSiren(Panel p) { GroupBoxShl.SetBits(p, Siren); }
        public void SaveZum(Panel p) { Zum = GroupBoxShl.GetBits(p); }
        public void RestoreZum(Panel p) { GroupBoxShl.SetBits(p, Zum); }
        public void SaveOut(Panel p) { Out = GroupBoxShl.GetBits(p); }
        public void RestoreOut(Panel p) { GroupBoxShl.SetBits(p, Out); }

        public void SaveZamok(Panel p)
        {
            // First throws InvalidOperationException when no radio button in the panel is checked.
            RadioButton rb = GroupBoxShl.AllControls(p).OfType<RadioButton>().First(r => r.Checked);
            ZamokType = byte.Parse(rb.Tag.ToString());
            ZamokTime = (UInt16)GroupBoxShl.AllControls(p).OfType<TrackBar>().First().Value;
        }

        public void RestoreZamok(Panel p)
        {
            // Сначала тип: его обработчик сбрасывает диапазон и значение ползунка.
            GroupBoxShl.AllControls(p).OfType<RadioButton>().First(r => r.Tag.ToString() == ZamokType.ToString()).Checked = true;
            // A value outside the range that the type just set throws ArgumentOutOfRangeException.
            GroupBoxShl.AllControls(p).OfType<TrackBar>().First().Value = ZamokTime;
        }
    }

    /// <summary>
    /// Двоичный образ класса или структуры с последовательной раскладкой.
    /// </summary>
    public static class SerrializedStruct<T>
    {
        /// <summary>
        /// Marshalled size, which can differ from the managed size of T.
        /// </summary>
        public static int TypeSize()
        {
            return Marshal.SizeOf(typeof(T));
        }

        public static byte[] ToBytes(T obj)
        {
            byte[] buf = new byte[TypeSize()];
            // StructureToPtr writes only to unmanaged memory, so the image is built there and
            // copied out.
            IntPtr ptr = Marshal.AllocHGlobal(buf.Length);
            try
            {
                Marshal.StructureToPtr(obj, ptr, false);
                Marshal.Copy(ptr, buf, 0, buf.Length);
            }
            finally
            {
                // Frees the buffer even when marshalling throws.
                Marshal.FreeHGlobal(ptr);
            }
            return buf;
        }

        public static T FromBytes(byte[] buf)
        {
            IntPtr ptr = Marshal.AllocHGlobal(TypeSize());
            try
            {
                // Copies only what fits, so bytes past the image are ignored.
                Marshal.Copy(buf, 0, ptr, Math.Min(buf.Length, TypeSize()));
                return (T)Marshal.PtrToStructure(ptr, typeof(T));
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }
    }
}
