/*
 * Wraps the native DTL32.dll library: a private nested class holds the raw P/Invoke imports, and
 * public static methods of the same names forward to them after demanding UI permission for all
 * windows. The Equip class in this namespace uses them in this order: initialise, list and open a
 * driver, define a data item from a text definition to get a numeric id, read or write words
 * through that id, undefine it, and finally uninitialise and close. DtlDriver is the managed shape
 * of one entry in the buffer DTL_DRIVER_LIST fills.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Security;
using System.Security.Permissions;
namespace Zenrolor.Equip.AllenBradley.AB5000.Default
{
    /// <summary>
    /// AB5000 本机制造商接口
    /// 命名规范,按帮助中出现的顺序来
    /// </summary>
    public class DTL32
    {
        /// <summary>
        /// DTL 驱动信息结构
        /// </summary>
        public struct DtlDriver
        {
            /// <summary>
            /// A C# struct defaults to sequential layout, so these fields are marshalled in
            /// declaration order; Equip marshals an array of these as one contiguous buffer, so
            /// adding, removing or reordering fields changes each element's size and offsets.
            /// </summary>
            public ushort wType;
            public ushort wLength;
            public ushort wMfgMask;
            public ushort wNetworkType;
            public ushort wDriverID;
            public ushort wDstDriverID;
            public uint dwHandle;
            public uint dwStation;
            public uint dwMaxStation;
            public ushort wCapabilities;
            public ushort wMTU;
            /// <summary>
            /// ByValArray places the 16 elements inline in the marshalled struct instead of a
            /// pointer, so they count directly toward Marshal.SizeOf of DtlDriver.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public char[] szDriverName;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public char[] szDriverAlias;
            public byte bAddrRadix;
            /// <summary>
            /// Three reserved bytes are kept inline so the trailing space still takes up room in
            /// each marshalled element.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public byte[] bReserved;
        }

        /// <summary>
        /// A nested class with no access modifier is private, so outside code can reach these
        /// imports only through the public wrappers below.
        /// </summary>
        class DllImport
        {
            [DllImport("DTL32.dll")]
            public static extern int DTL_INIT(uint id);

            [DllImport("DTL32.dll")]
            public static extern int DTL_UNINIT(uint dwError);

            [DllImport("DTL32.dll")]
            public static extern int DTL_DRIVER_LIST(IntPtr dtlDriver, ref uint drivers, int timeout);

            [DllImport("DTL32.dll")]
            public static extern int DTL_DRIVER_OPEN(uint id, string name, int timeout);

            [DllImport("DTL32.dll")]
            public static extern int DTL_DRIVER_CLOSE(uint id, int timeout);

            /// <summary>
            /// A StringBuilder is marshalled as a writable character buffer; the public wrapper
            /// builds it from a plain string.
            /// </summary>
            [DllImport("DTL32.dll")]
            public static extern int DTL_C_DEFINE(ref uint id, StringBuilder defString);

            [DllImport("DTL32.dll")]
            public static extern int DTL_UNDEF(uint id);

            /// <summary>
            /// buff is marshalled as an array of 16-bit words; Equip sizes it to the word count it
            /// wrote into the item definition.
            /// </summary>
            [DllImport("DTL32.dll")]
            public static extern int DTL_READ_W(uint name_id, ushort[] buff, ref int state, int timeout);

            [DllImport("DTL32.dll")]
            public static extern int DTL_WRITE_W(uint name_id, ushort[] buff, ref int state, int timeout);
        }

        /// <summary>
        /// DTL_INIT
        /// </summary>
        public static int DTL_INIT(uint tableSize)
        {
            // Every wrapper starts with this demand; if it fails a SecurityException is thrown and
            // the native function is never called.
            new UIPermission(UIPermissionWindow.AllWindows).Demand();
            return DllImport.DTL_INIT(tableSize);
        }

        /// <summary>
        /// DTL_UNINIT
        /// </summary>
        public static int DTL_UNINIT(uint dwError)
        {
            new UIPermission(UIPermissionWindow.AllWindows).Demand();
            return DllImport.DTL_UNINIT(dwError);
        }

        public static int DTL_DRIVER_LIST(IntPtr dtlDriver, ref uint drivers, int timeout)
        {
            new UIPermission(UIPermissionWindow.AllWindows).Demand();
            return DllImport.DTL_DRIVER_LIST(dtlDriver, ref drivers, timeout);
        }

        public static int DTL_DRIVER_OPEN(uint id, string name, int timeout)
        {
            new UIPermission(UIPermissionWindow.AllWindows).Demand();
            return DllImport.DTL_DRIVER_OPEN(id, name, timeout);
        }

        public static int DTL_DRIVER_CLOSE(uint id, int timeout)
        {
            new UIPermission(UIPermissionWindow.AllWindows).Demand();
            return DllImport.DTL_DRIVER_CLOSE(id, timeout);
        }

        public static int DTL_C_DEFINE(ref uint id, string defString)
        {
            new UIPermission(UIPermissionWindow.AllWindows).Demand();
            // Copies the definition into a StringBuilder only to match the imported signature.
            StringBuilder str = new StringBuilder();
            str.Append(defString);
            return DllImport.DTL_C_DEFINE(ref id, str);
        }

        public static int DTL_UNDEF(uint id)
        {
            new UIPermission(UIPermissionWindow.AllWindows).Demand();
            return DllImport.DTL_UNDEF(id);
        }

        /// <summary>
        /// DTL_READ_W
        /// </summary>
        public static int DTL_READ_W(uint name_id, ushort[] buff, ref int state, int timeout)
        {
            new UIPermission(UIPermissionWindow.AllWindows).Demand();
            return DllImport.DTL_READ_W(name_id, buff, ref state, timeout);
        }

        /// <summary>
        /// DTL_WRITE_W
        /// </summary>
        public static int DTL_WRITE_W(uint name_id, ushort[] buff, ref int state, int timeout)
        {
            new UIPermission(UIPermissionWindow.AllWindows).Demand();
            return DllImport.DTL_WRITE_W(name_id, buff, ref state, timeout);
        }
    }
}
