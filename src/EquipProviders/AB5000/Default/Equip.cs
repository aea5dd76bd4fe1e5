/*
 * Implements a BaseEquip device over the native DTL32 wrappers for a local driver connection. Open
 * initialises the library, takes the driver name from a cache file under the application's Log
 * folder or, when that is empty, from the first entry of the native driver list (caching it on
 * success), and then opens that driver. Read and Write each call Open first, build a text item
 * definition naming block, start word and count, define it to get an id, transfer 16-bit words and
 * undefine the id at once. Every public operation locks on the instance; Monitor locks are
 * reentrant, so Read and Write can call Open while holding it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

using Zenrolor.Equips.Connection;
using Zenrolor.Equips;
using Zenrolor.Equips.Connection.Net;
using ICSharpCode.Core;

namespace Zenrolor.Equip.AllenBradley.AB5000.Default
{
    public class Equip : BaseEquip
    {
        /// <summary>
        /// Copies each struct into one AllocHGlobal block, element i at offset i *
        /// Marshal.SizeOf(T); the caller owns the block and must release it with FreeHGlobal, as
        /// Open does.
        /// </summary>
        private IntPtr structToIntPtr<T>(T[] lst)
        {
            int size = Marshal.SizeOf(typeof(T));

            IntPtr p = Marshal.AllocHGlobal(size * lst.Length);
            for (int i = 0; i < lst.Length; i++)
            {
                // fDeleteOld is false because the freshly allocated memory holds no earlier
                // structure whose referenced memory would need freeing.
                Marshal.StructureToPtr(lst[i], p + i * size, false);
            }

            return p;
        }

        /// <summary>
        /// Reads lst.Length structs back from the layout structToIntPtr wrote, overwriting lst in
        /// place and returning that same array; p must cover at least lst.Length * SizeOf(T) bytes.
        /// </summary>
        private T[] IntPtrTostruct<T>(IntPtr p, T[] lst)
        {
            int size = Marshal.SizeOf(typeof(T));
            for (int i = 0; i < lst.Length; i++)
            {
                T t = (T)Marshal.PtrToStructure(p + i * size, typeof(T));
                lst[i] = t;
            }

            return lst;
        }

        private string getDriverNameFileFullName()
        {
            // Cache path is <application base directory>/Log/AB5000.DriverName.bin, shared by
            // saveDriverName and getDriverName.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", "AB5000.DriverName.bin");
        }

        private void saveDriverName(string name)
        {
            // Blank names are never cached, so a lookup that produced nothing leaves any existing
            // file untouched.
            if (String.IsNullOrWhiteSpace(name))
            {
                return;
            }
            string fileName = getDriverNameFileFullName();

            FileInfo file = new FileInfo(fileName);
            // Creates the Log folder on first use so the StreamWriter below does not hit a missing
            // directory.
            if (!file.Directory.Exists)
            {
                file.Directory.Create();
            }
            if (file.Exists)
            {
                file.Delete();
            }
            StreamWriter writer = new StreamWriter(file.FullName, false);
            writer.WriteLine(name);
            writer.Close();
        }

        private string getDriverName()
        {
            string fileName = getDriverNameFileFullName();
            FileInfo file = new FileInfo(fileName);
            if (!file.Directory.Exists)
            {
                file.Directory.Create();
            }
            // An empty result means nothing is cached yet, which makes Open query the native
            // driver list.
            if (!file.Exists)
            {
                return String.Empty;
            }
            StreamReader sr = new StreamReader(file.FullName);
            string str = sr.ReadToEnd();
            sr.Close();
            return str;
        }

        public override bool Open()
        {
            lock (this)
            {
                try
                {
                    // State stays false until DTL_DRIVER_OPEN succeeds, so every early return
                    // reports the device as not open.
                    State = false;

                    LoggingService.Info("DTL_INIT");
                    int ret = 0;
                    uint driverId = 0;
                    ret = DTL32.DTL_INIT(2048);
                    LoggingService.Info("DTL_INIT Result=" + ret);
                    // Only DTL_INIT results 0 and 39 go on to the driver lookup; any other result
                    // leaves State false and returns false.
                    switch (ret)
                    {
                        case 0:
                        case 39:
                            {
                                // A cached name skips the driver list query entirely; deleting the
                                // cache file forces a new lookup.
                                string szDriverName = getDriverName();

                                if (String.IsNullOrWhiteSpace(szDriverName))
                                {
                                    LoggingService.Info("get szDriverName");
                                    uint driverCount = 0;
                                    // Sixteen default entries are marshalled out as the buffer
                                    // DTL_DRIVER_LIST fills, and driverCount receives the count it
                                    // reports.
                                    DTL32.DtlDriver[] drvList = new DTL32.DtlDriver[16];
                                    IntPtr ptSrc = structToIntPtr<DTL32.DtlDriver>(drvList);

                                    LoggingService.Info("DTL_DRIVER_LIST");
                                    ret = DTL32.DTL_DRIVER_LIST(ptSrc, ref driverCount, 1000);
                                    LoggingService.Info("DTL_DRIVER_LIST Result=" + ret);
                                    drvList = IntPtrTostruct<DTL32.DtlDriver>(ptSrc, drvList);
                                    LoggingService.Info("IntPtrTostruct");

                                    //获取到驱动名称
                                    szDriverName = new string(drvList[driverId].szDriverName);
                                    LoggingService.Info("szDriverName=" + szDriverName);
                                    // driverId is 0 here, so the name is always taken from the
                                    // first entry; it is cached only when the list call returned 0
                                    // and reported at least one driver.
                                    if (ret == 0 && driverCount > 0)
                                        saveDriverName(szDriverName);

                                    // Freed before the ret check so the unmanaged buffer is
                                    // released on both the success and failure paths.
                                    Marshal.FreeHGlobal(ptSrc);
                                    LoggingService.Info("FreeHGlobal");

                                    if (ret != 0)
                                    {
                                        State = false;
                                        return State;
                                    }
                                }

                                // The driver is opened under id 0, the value driverId still holds,
                                // with a timeout argument of 5000.
                                ret = DTL32.DTL_DRIVER_OPEN(driverId, szDriverName, 5000);
                                LoggingService.Info("DTL_DRIVER_OPEN Result=" + ret);
                                // Results 0 and 47 both count as an open driver; anything else
                                // leaves State false.
                                if (ret == 0 || ret == 47)
                                {
                                    State = true;
                                }

                                return State;
                            }
                        default:
                            State = false;
                            return State;
                    }
                }
                finally
                {

                }
            }
        }

        public override bool Read(string block, int start, int len, out object[] buff)
        {
            lock (this)
            {
                try
                {
                    // buff is assigned before Open so the out parameter is set even on the early
                    // false returns.
                    buff = new object[len];
                    if (!Open())
                    {
                        return false;
                    }

                    int state = 0;
                    ushort[] buffer = new ushort[len];

                    // Example: block "7", start 10, len 4 gives
                    // "$N7:10,4,WORD,READ,AB:LOCAL,1,PLC5,0".
                    String name = string.Concat("$N", block, ":", start.ToString(), ",", len.ToString(), ",WORD,READ,AB:LOCAL,1,PLC5,0");
                    LoggingService.Info("DTL_C_DEFINE=" + name);

                    uint id = 0;
                    int ret = DTL32.DTL_C_DEFINE(ref id, name);
                    LoggingService.Info("DTL_C_DEFINE Result=" + ret);
                    if (ret != 0)
                    {
                        return false;
                    }

                    ret = DTL32.DTL_READ_W(id, buffer, ref state, 1000);
                    LoggingService.Info("DTL_READ_W Result=" + ret);
                    // The id is undefined right after the transfer and before ret is checked, so
                    // each Read releases its definition whether or not the read succeeded.
                    DTL32.DTL_UNDEF(id);

                    if (ret != 0)
                    {
                        return false;
                    }

                    for (int n = 0; n < len; n++)
                    {
                        int value = buffer[n];
                        // Reinterprets each unsigned word as signed 16-bit: 65535 becomes -1,
                        // 40000 becomes -25536 and 32767 stays 32767; results are boxed as int.
                        if (value > 32767) value = value - 65536;
                        buff[n] = value;
                    }

                    LoggingService.Info("Read True");
                    return true;
                }
                finally
                {

                }
            }
        }

        /// <summary>
        /// Tries the text as unsigned, then as signed: "65535" gives 65535 and "-1" gives 65535
        /// through the cast; null, DBNull, out-of-range text such as "70000" and non-integer text
        /// such as "3.5" return defaultValue.
        /// </summary>
        private ushort ToValue(object obj, ushort defaultValue)
        {
            ushort d = 0;
            if (obj != null && obj != DBNull.Value)
            {
                if (ushort.TryParse(obj.ToString(), out d))
                {
                    return d;
                }
                if (short.TryParse(obj.ToString(), out short signedValue))
                {
                    return (ushort)signedValue;
                }
            }
            return defaultValue;
        }

        public override bool Write(int block, int start, object[] buff)
        {
            lock (this)
            {
                try
                {
                    // An empty array returns true without opening the driver or defining any item.
                    if (buff.Length == 0)
                    {
                        return true;
                    }

                    LoggingService.Info("Open");
                    if (!Open())
                    {
                        return false;
                    }

                    int state = 0;
                    ushort[] b = new ushort[buff.Length];

                    // Items that fail to parse become 0 and are still written.
                    for (int i = 0; i < buff.Length; i++)
                    {
                        //将object类型的转换为ushort
                        b[i] = ToValue(buff[i], 0);
                    }

                    // Same shape as Read's definition but with MODIFY, and the word count taken
                    // from buff.Length.
                    String name = string.Concat("$N", block.ToString(), ":", start.ToString(), ",", buff.Length.ToString(), ",WORD,MODIFY,AB:LOCAL,1,PLC5,0");

                    uint id = 0;
                    int ret = DTL32.DTL_C_DEFINE(ref id, name);
                    if (ret != 0)
                    {
                        return false;
                    }

                    ret = DTL32.DTL_WRITE_W(id, b, ref state, 1000);
                    // Undefined before the result check, as in Read, so a failed write leaves no
                    // id defined.
                    DTL32.DTL_UNDEF(id);

                    if (ret != 0)
                    {
                        return false;
                    }

                    return true;
                }
                finally
                {

                }
            }
        }

        public override void Close()
        {
            lock (this)
            {
                try
                {
                    // Native return codes are ignored and any exception is swallowed, so Close
                    // never throws; each call is given 0 as its argument or id.
                    DTL32.DTL_UNINIT(0);
                    DTL32.DTL_UNDEF(0);
                    DTL32.DTL_DRIVER_CLOSE(0, 100);
                }
                catch
                {
                }
            }
        }
    }
}
