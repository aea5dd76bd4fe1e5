using System;
using System.Security.Permissions;
using System.Text;
using System.Runtime.InteropServices;

namespace Zenrolor.Equip.AllenBradley.AB500.Net
{
    /// <summary>
    /// DTL32 COM DLL的C封装，为了降低耦合、降低之间的没必要的依赖关系,直接引用DLL，不使用COM
    /// </summary>
    public class DTL32
    {
        /// <summary>
        /// Every wrapper demands UIPermission for all windows before entering the DLL. Demand
        /// throws SecurityException if any caller up the stack lacks it, and the native call never
        /// runs. Return codes pass through unchanged; Equip treats 0 as success.
        /// </summary>
        public static int DTL_INIT(uint tableSize)
        {
            //demand that a calling instance has permissions to create windows with the AllWindows property
            UIPermission uiPerm = new UIPermission(UIPermissionWindow.AllWindows);
            //verify the ability to procede within the trust settings on the Client and Server
            uiPerm.Demand();
            return DllImport.DTL_INIT(tableSize);
        }

        public static int DTL_UNINIT(uint dwError)
        {
            //demand that a calling instance has permissions to create windows with the AllWindows property
            UIPermission uiPerm = new UIPermission(UIPermissionWindow.AllWindows);
            //verify the ability to procede within the trust settings on the Client and Server
            uiPerm.Demand();
            return DllImport.DTL_UNINIT(dwError);
        }

        /// <summary>
        /// dtlDriver must point at unmanaged memory big enough for the entries written there. Equip
        /// passes a block of 16 DtlDriver records and reads the count back through drivers.
        /// </summary>
        public static int DTL_DRIVER_LIST(IntPtr dtlDriver,ref uint drivers, int timeout)
        {
            //demand that a calling instance has permissions to create windows with the AllWindows property
            UIPermission uiPerm = new UIPermission(UIPermissionWindow.AllWindows);
            //verify the ability to procede within the trust settings on the Client and Server
            uiPerm.Demand();
            return DllImport.DTL_DRIVER_LIST(dtlDriver, ref drivers, timeout);
        }
        public static int DTL_DRIVER_OPEN(uint id,string name, int timeout)
        {
            //demand that a calling instance has permissions to create windows with the AllWindows property
            UIPermission uiPerm = new UIPermission(UIPermissionWindow.AllWindows);
            //verify the ability to procede within the trust settings on the Client and Server
            uiPerm.Demand();
            return DllImport.DTL_DRIVER_OPEN(id, name, timeout);
        }

        public static int DTL_DRIVER_CLOSE(uint id, int timeout)
        {
            //demand that a calling instance has permissions to create windows with the AllWindows property
            UIPermission uiPerm = new UIPermission(UIPermissionWindow.AllWindows);
            //verify the ability to procede within the trust settings on the Client and Server
            uiPerm.Demand();
            return DllImport.DTL_DRIVER_CLOSE(id, timeout);
        }

        /// <summary>
        /// The text is copied into a StringBuilder because the extern takes one. With no CharSet
        /// given, it marshals as an ANSI character buffer.
        /// </summary>
        public static int DTL_C_DEFINE(ref uint id, string defString)
        {
            //demand that a calling instance has permissions to create windows with the AllWindows property
            UIPermission uiPerm = new UIPermission(UIPermissionWindow.AllWindows);
            //verify the ability to procede within the trust settings on the Client and Server
            uiPerm.Demand();
            StringBuilder str = new StringBuilder();
            str.Append(defString);
            return DllImport.DTL_C_DEFINE(ref id, str);
        }

        public static int DTL_UNDEF(uint id)
        {
            //demand that a calling instance has permissions to create windows with the AllWindows property
            UIPermission uiPerm = new UIPermission(UIPermissionWindow.AllWindows);
            //verify the ability to procede within the trust settings on the Client and Server
            uiPerm.Demand();
            return DllImport.DTL_UNDEF(id);
        }

        /// <summary>
        /// Equip sizes buff to exactly the word count named in the defined command string, so the
        /// array length and that count must stay in step.
        /// </summary>
        public static int DTL_READ_W(uint name_id, ushort[] buff, ref int state, int timeout)
        {
            //demand that a calling instance has permissions to create windows with the AllWindows property
            UIPermission uiPerm = new UIPermission(UIPermissionWindow.AllWindows);
            //verify the ability to procede within the trust settings on the Client and Server
            uiPerm.Demand();
            return DllImport.DTL_READ_W(name_id, buff, ref state, timeout);
        }
        /// <summary>
        /// Same buffer rule as DTL_READ_W: buff holds one ushort per word named in the command.
        /// </summary>
        public static int DTL_WRITE_W(uint name_id, ushort[] buff, ref int state, int timeout)
        {
            //demand that a calling instance has permissions to create windows with the AllWindows property
            UIPermission uiPerm = new UIPermission(UIPermissionWindow.AllWindows);
            //verify the ability to procede within the trust settings on the Client and Server
            uiPerm.Demand();
            return DllImport.DTL_WRITE_W(name_id, buff, ref state, timeout);
        }

        /// <summary>
        /// 将C++非托管代码放置到内部私有类，为了代码的安全性
        /// </summary>
        private class DllImport
        {
            /// <summary>
            /// Entry points are bound by name on first call. A missing DTL32.dll surfaces as
            /// DllNotFoundException at that point, after the permission demand has passed.
            /// </summary>
            [DllImport("DTL32.dll", EntryPoint = "DTL_INIT")]
            public extern static int DTL_INIT(uint id);

            [DllImport("DTL32.dll", EntryPoint = "DTL_UNINIT")]
            public extern static int DTL_UNINIT(uint dwError);

            /// <summary>
            /// Takes IntPtr rather than DtlDriver[], so the caller allocates, copies back and frees
            /// the block itself.
            /// </summary>
            [DllImport("DTL32.dll", EntryPoint = "DTL_DRIVER_LIST")]
            public extern static int DTL_DRIVER_LIST(IntPtr dtlDriver, ref uint drivers, int timeout);

            [DllImport("DTL32.dll", EntryPoint = "DTL_DRIVER_OPEN")]
            public extern static int DTL_DRIVER_OPEN(uint id, string name, int timeout);

            [DllImport("DTL32.dll", EntryPoint = "DTL_DRIVER_CLOSE")]
            public extern static int DTL_DRIVER_CLOSE(uint id, int timeout);

            [DllImport("DTL32.dll", EntryPoint = "DTL_C_DEFINE")]
            public extern static int DTL_C_DEFINE(ref uint id, StringBuilder defString);

            [DllImport("DTL32.dll", EntryPoint = "DTL_UNDEF")]
            public extern static int DTL_UNDEF(uint id);

            [DllImport("DTL32.dll", EntryPoint = "DTL_READ_W")]
            public extern static int DTL_READ_W(uint name_id, ushort[] buff, ref int state, int timeout);

            [DllImport("DTL32.dll", EntryPoint = "DTL_WRITE_W")]
            public extern static int DTL_WRITE_W(uint name_id, ushort[] buff, ref int state, int timeout);
        }


        /// <summary>
        /// Field order, widths and Pack must match the native driver record. Entries sit back to
        /// back in the list buffer, so any size change shifts every entry after the first. The
        /// 16-element char arrays use the default ANSI charset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct DtlDriver
        {
            //定义wType变量类型为16位整型
            public ushort wType;
            //定义wLengh变量类型为16位整型
            public ushort wLength;
            //定义wMfgMask变量类型为16位整型
            public ushort wMfgMask;
            //定义wNetworkType变量类型为16位整型
            public ushort wNetworkType;
            //定义wDriverID变量类型为16位整型
            public ushort wDriverID;
            //定义wDstDriverDI变量类型为16位整型
            public ushort wDstDriverID;
            //定义dwHandle变量类型为32位整型
            public uint dwHandle;
            //定义dwStation变量类型为32位整型
            public uint dwStation;
            //定义dwMaxstation变量类型为32位整型
            public uint dwMaxStation;
            //定义wCapabilities变量类型为16整型
            public ushort wCapabilities;
            //定义wMTU变量类型为16整型
            public ushort wMTU;
            //定义szDriverName变量类型为有16个元素的字符型数组
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public char[] szDriverName;
            //定义szDriverAlias变量类型为有16个元素的字符型数组
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public char[] szDriverAlias;
            //定义bAddrRadix变量类型为字节型
            public byte bAddrRadix;
            //定义bReserved变量类型为有3个元素的Byte型数组
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public byte[] bReserved;
        }
    }

}
