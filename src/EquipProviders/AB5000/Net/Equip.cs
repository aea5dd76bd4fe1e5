/*
 * Implements a BaseEquip device over the native DTL32 wrappers that addresses the controller by a
 * network path built from the configured IP address. Open initialises the library, takes the
 * driver name from a cache file or the first native driver-list entry, and opens that driver. Read
 * and Write split requests into chunks of at most 100 words; for each chunk ReadByLen or
 * WriteMax100 calls Open, builds a definition string containing the IP encoded by getIP, defines
 * it, transfers the words and undefines it. All methods lock on the instance, and the nested locks
 * are reentrant on the same thread.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

using Zenrolor.Equips.Connection;
using Zenrolor.Equips;
using Zenrolor.Equips.Connection.Net;
using ICSharpCode.Core;

namespace Zenrolor.Equip.AllenBradley.AB5000.Net
{
    public class Equip : BaseEquip
    {
        /// <summary>
        /// Lays the structs out in one AllocHGlobal block at stride Marshal.SizeOf(T); the caller
        /// must free it with FreeHGlobal, as Open does.
        /// </summary>
        private IntPtr structToIntPtr<T>(T[] lst)
        {
            int size = Marshal.SizeOf(typeof(T));

            IntPtr p = Marshal.AllocHGlobal(size * lst.Length);
            for (int i = 0; i < lst.Length; i++)
            {
                // fDeleteOld is false because newly allocated memory has no earlier structure to
                // clean up.
                Marshal.StructureToPtr(lst[i], p + i * size, false);
            }

            return p;
        }

        /// <summary>
        /// Rebuilds lst.Length structs from the buffer at the same stride, writing into lst itself
        /// and returning it; p must span lst.Length * SizeOf(T) bytes.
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
            // Same cache file location used by both the save and load helpers:
            // Log/AB5000.DriverName.bin under the application base directory.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", "AB5000.DriverName.bin");
        }

        private void saveDriverName(string name)
        {
            // Whitespace-only or null names are not written, so an existing cache survives an
            // empty lookup.
            if (String.IsNullOrWhiteSpace(name))
            {
                return;
            }
            string fileName = getDriverNameFileFullName();

            FileInfo file = new FileInfo(fileName);
            // Creates the Log directory when absent so opening the writer cannot fail for that
            // reason.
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
            // No cache file yields an empty string, which sends Open to the native driver list.
            if (!file.Exists)
            {
                return String.Empty;
            }
            StreamReader sr = new StreamReader(file.FullName);
            string str = sr.ReadToEnd();
            sr.Close();
            return str;
        }

        /// <summary>
        /// Unsigned parse first, then signed: "40000" gives 40000, "-2" gives 65534; null, DBNull,
        /// "70000" or "1.5" fall back to defaultValue.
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

        private string getIP()
        {
            string ipv4 = string.Empty;
            string ip = ((ConnType)Main.ConnType).IP;
            int len = ip.Length;
            if (ip.Length % 2 != 0)
            {
                len += 1;
            }
            ipv4 = len.ToString();
            foreach (char c in ip)
            {
                ipv4 += "." + Convert.ToInt32(c);
            }

            if (ip.Length % 2 != 0)
            {
                ipv4 += ".0";
            }

            return ipv4;
        }

        public override bool Open()
        {
            lock (this)
            {
                try
                {
                    // getIP runs before any native call, so a missing or mistyped connection
                    // setting throws here, before DTL_INIT.
                    string ip = getIP();

                    // State remains false unless DTL_DRIVER_OPEN later returns 0 or 47.
                    State = false;
                    int ret = 0;
                    uint driverId = 0;
                    try
                    {
                        ret = DTL32.DTL_INIT(2048);
                    }
                    catch (Exception e)
                    {
                        LoggingService.Error(e.Message, e);
                    }
                    // DTL_INIT results 0 and 39 lead to the driver lookup; every other value
                    // returns false.
                    switch (ret)
                    {
                        case 0:
                        case 39:
                            {
                                string szDriverName = getDriverName();
                                // A cached name bypasses the native driver list; removing the
                                // cache file forces a fresh query.
                                if (String.IsNullOrWhiteSpace(szDriverName))
                                { 
                                    uint driverCount = 0;
                                    // Sixteen default elements form the output buffer for
                                    // DTL_DRIVER_LIST; driverCount receives the reported count.
                                    DTL32.DtlDriver[] drvList = new DTL32.DtlDriver[16];
                                    IntPtr ptSrc = structToIntPtr<DTL32.DtlDriver>(drvList);

                                    ret = DTL32.DTL_DRIVER_LIST(ptSrc, ref driverCount, 1000);
                                    drvList = IntPtrTostruct<DTL32.DtlDriver>(ptSrc, drvList);
                                    

                                    //获取到驱动名称
                                    szDriverName = new string(drvList[driverId].szDriverName);
                                    // With driverId at 0 the first entry's name is used, and it is
                                    // cached only if the call returned 0 and listed at least one
                                    // driver.
                                    if (ret == 0 && driverCount > 0)
                                        saveDriverName(szDriverName);

                                    // Released before ret is tested, so the buffer is freed on
                                    // every path through this block.
                                    Marshal.FreeHGlobal(ptSrc);

                                    if (ret != 0)
                                    {
                                        State = false;
                                        return State;
                                    }
                                }

                                // Opens driver id 0 by name with a timeout argument of 5000.
                                ret = DTL32.DTL_DRIVER_OPEN(driverId, szDriverName, 5000);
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
                    // Every slot is preset to 0, so if a later chunk fails, slots not yet read
                    // hold 0 instead of null.
                    buff = new object[len];
                    try
                    {
                        for (int n = 0; n < len; n++)
                        {
                            buff[n] = 0;
                        }

                        // Example: len 250 gives groupLen 2 and moreLen 50, so ReadByLen reads 100
                        // words at start, 100 at start+100 and 50 at start+200; len 100 gives one
                        // chunk and no remainder.
                        int maxLen = 100;
                        int groupLen = len / maxLen;
                        int moreLen = len % maxLen;
                        bool ret = true;
                        for (int n = 0; n < groupLen; n++)
                        {
                            object[] lst = new object[maxLen];
                            ret = ReadByLen(block, start + n * maxLen, maxLen, out lst);
                            if (!ret)
                            {
                                // A failed chunk marks State false and returns at once; chunks
                                // already read keep their values in buff.
                                State = ret;
                                return false;
                            }
                            // Copies chunk n into buff starting at index n*100.
                            for (int i = n * maxLen; i < (n + 1) * maxLen; i++)
                            {
                                buff[i] = lst[i - n * maxLen];
                            }
                        }
                        if (moreLen > 0)
                        {
                            object[] lst = new object[moreLen];
                            ret = ReadByLen(block, start + groupLen * maxLen, moreLen, out lst);
                            if (!ret)
                            {
                                State = ret;
                                return false;
                            }
                            for (int i = groupLen * maxLen; i < groupLen * maxLen + moreLen; i++)
                            {
                                buff[i] = lst[i - groupLen * maxLen];
                            }
                        }
                        State = ret;
                        return ret;
                    }
                    catch (Exception)
                    {
                        // Any exception, from getIP or the native calls included, is reported as
                        // failure with State false.
                        State = false;
                        return false;
                    }
                }
                finally
                {

                }
            }
        }

        /// <summary>
        /// One define-read-undefine cycle for len words with no chunking of its own; Read never
        /// passes it more than 100.
        /// </summary>
        public bool ReadByLen(string block, int start, int len, out object[] buff)
        {
            lock (this)
            {
                try
                {
                    buff = new object[len];
                    if (!Open())
                    {
                        return false;
                    }

                    int state = 0;
                    //"PLC-5"， "SLC-500（还有501，503，504，505，5/02）", "MicroLogix系列"， "CV系列"， "DTL_1485"
                    String name = string.Concat("$N", block, ":", start.ToString(), ",",
                        len.ToString(), ",WORD,READ,AB:CIP,16.", getIP(), ".1.0,PLC5,0");

                    ushort[] buffer = new ushort[len];

                    uint id = 0;
                    int ret = DTL32.DTL_C_DEFINE(ref id, name);
                    if (ret != 0)
                    {
                        return false;
                    }

                    ret = DTL32.DTL_READ_W(id, buffer, ref state, 1000);
                    // The id is undefined before ret is tested, so every call releases its
                    // definition.
                    DTL32.DTL_UNDEF(id);

                    if (ret != 0)
                    {
                        return false;
                    }

                    for (int n = 0; n < len; n++)
                    {
                        int value = buffer[n];
                        // Unsigned words are turned into signed values: 65535 becomes -1, 32768
                        // becomes -32768, 32767 is unchanged.
                        if (value > 32767) value = value - 65536;
                        buff[n] = value;
                    }

                    return true;
                }
                finally
                {

                }
            }
        }

        public override bool Write(int block, int start, object[] buff)
        {
            lock (this)
            {
                try
                {
                    try
                    {
                        // Same 100-word split as Read: 250 items write 100 at start, 100 at
                        // start+100, then 50 at start+200. An empty array yields no chunks and
                        // returns true without calling Open.
                        int maxLen = 100;
                        int len = buff.Length;
                        int groupLen = len / maxLen;
                        int moreLen = len % maxLen;
                        bool ret = true;

                        for (int n = 0; n < groupLen; n++)
                        {
                            object[] lst = new object[maxLen];
                            for (int i = n * maxLen; i < (n + 1) * maxLen; i++)
                            {
                                lst[i - n * maxLen] = buff[i];
                            }
                            ret = WriteMax100(block, start + n * maxLen, lst);
                            if (!ret)
                            {
                                // A failed full chunk ends the loop at once; chunks already sent
                                // are not undone.
                                return false;
                            }
                        }
                        if (moreLen > 0)
                        {
                            object[] lst = new object[moreLen];
                            for (int i = groupLen * maxLen; i < groupLen * maxLen + moreLen; i++)
                            {
                                lst[i - groupLen * maxLen] = buff[i];
                            }
                            // The remainder chunk's result becomes the method's return value
                            // directly.
                            ret = WriteMax100(block, start + groupLen * maxLen, lst);
                        }
                        return ret;
                    }
                    catch (Exception e)
                    {
                        // Exceptions are logged with their message and reported as false rather
                        // than rethrown.
                        LoggingService.Error(string.Format("写入PLC（AB5000）设备失败-({0})!", e.Message));
                        return false;
                    }
                }
                finally
                {

                }
            }
        }

        /// <summary>
        /// Writes one chunk of any length; Write is what keeps each chunk at 100 items or fewer.
        /// </summary>
        private bool WriteMax100(int block, int start, object[] buff)
        {
            lock (this)
            {
                try
                {
                    try
                    {
                        // An empty chunk returns true without opening the driver.
                        if (buff.Length == 0)
                        {
                            return true;
                        }

                        if (!Open())
                        {
                            return false;
                        }

                        int state = 0;
                        ushort[] b = new ushort[buff.Length];

                        // Each item goes through ToValue, so unparsable items are written as 0.
                        for (int i = 0; i < buff.Length; i++)
                        {
                            //将object类型的转换为ushort
                            b[i] = ToValue(buff[i], 0);
                        }

                        String name = string.Concat("$N", block.ToString(), ":", start.ToString(), ",",
                            buff.Length.ToString(), ",WORD,MODIFY,AB:CIP,16.", getIP(), ".1.0,PLC5,0");

                        uint id = 0;
                        int ret = DTL32.DTL_C_DEFINE(ref id, name);
                        if (ret != 0)
                        {
                            // The log records block and start only, not the native return code.
                            LoggingService.Error(string.Format("写入AB_PLC异常：block ={0}，Start={1}", block, start));

                            return false;
                        }

                        ret = DTL32.DTL_WRITE_W(id, b, ref state, 1000);
                        // Undefined before the result check, so a failed write still releases the
                        // id.
                        DTL32.DTL_UNDEF(id);

                        if (ret != 0)
                        {
                            LoggingService.Error(string.Format("写入AB_PLC异常：block ={0}，Start={1}", block, start));
                            return false;
                        }

                        return true;
                    }
                    catch (Exception e)
                    {
                        LoggingService.Error(string.Format("写入AB_PLC异常：block ={0}，Start={1}", block, start), e);
                        return false;
                    }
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
                    // Native results are ignored and all exceptions swallowed, so Close never
                    // throws; each call receives 0 as its argument or id.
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
