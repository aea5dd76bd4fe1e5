/*
 * Reads and writes word ranges in a device data file through the DTL32 wrapper calls, driving
 * every transfer through Open, define, transfer and undefine in that order. Open initialises the
 * library and opens driver 0 under a driver name. That name comes from a cached file under the Log
 * folder or, when the file is missing or blank, from entry 0 of the driver list, which is then
 * cached. Read and Write accept at most 256 words and split them into chunks of 100. ReadByLen and
 * WriteMax100 reopen the driver for each chunk. Each member locks on the instance, and Open's
 * result is mirrored in State.
 */
using Zenrolor.Equips;
using ICSharpCode.Core;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Zenrolor.Equip.AllenBradley.AB500.Default
{
    /// <summary>
    /// ETHERNET-IP协议
    ///一块IP板串行通信工方式准许可以对多台AB500连接1.一般应一台IP板连接一台AB500.
    /// 2.对于多台AB500的通信应用IP板的GATEWAY方式的{通信嚣
    /// </summary>
    public class Equip : BaseEquip
    {
        /// <summary>
        /// Copies each element of lst into one newly allocated unmanaged block at Marshal.SizeOf(T)
        /// strides; the caller owns the block and must release it with Marshal.FreeHGlobal, as Open
        /// does after listing drivers.
        /// </summary>
        private IntPtr structToIntPtr<T>(T[] lst)
        {
            int rawsize = Marshal.SizeOf(typeof(T));

            IntPtr buffer = Marshal.AllocHGlobal(rawsize * lst.Length);
            for (int i = 0; i < lst.Length; i++)
            {
                Marshal.StructureToPtr(lst[i], buffer + i * rawsize, true);
            }
            return buffer;
        }

        /// <summary>
        /// Reads elements back at the same stride that structToIntPtr used, overwriting lst in
        /// place and returning that same array; p must hold at least lst.Length elements.
        /// </summary>
        private T[] IntPtrTostruct<T>(IntPtr p, T[] lst)
        {
            int size = Marshal.SizeOf(typeof(T));
            for (int i = 0; i < lst.Length; i++)
            {
                T struct1 = (T)Marshal.PtrToStructure(p + i * size, typeof(T));
                lst[i] = struct1;
            }
            return lst;
        }

        /// <summary>
        /// 得到中转文件的全名
        /// </summary>
        /// <returns></returns>
        private string getDriverNameFileFullName()
        {
            // saveDriverName and getDriverName share this file under the application base
            // directory, so a name found once is reused by later Open calls.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", "AB500.DriverName.bin");
        }
        /// <summary>
        /// 保存驱动名
        /// </summary>
        private void saveDriverName(string name)
        {
            // A blank name is never cached, so Open keeps querying the driver list until a
            // non-blank name has been stored.
            if (String.IsNullOrWhiteSpace(name))
                return;
            string path = getDriverNameFileFullName();
            FileInfo file = new FileInfo(path);
            if (!file.Directory.Exists)
                file.Directory.Create();
            if (file.Exists)
            {
                file.Delete();
            }

            // WriteLine adds a line terminator, and getDriverName reads with ReadToEnd, so the
            // name it returns still carries that terminator.
            StreamWriter sw = new StreamWriter(file.FullName, false);
            sw.WriteLine(name);
            sw.Close();
        }
        private string getDriverName()
        {
            string path = getDriverNameFileFullName();
            FileInfo file = new FileInfo(path);
            // The directory is created even on a read, so a first call leaves an empty Log folder
            // behind.
            if (!file.Directory.Exists)
                file.Directory.Create();
            if (!file.Exists)
            {
                // An empty result makes Open query the driver list instead.
                return string.Empty;
            }
            StreamReader sr = new StreamReader(file.FullName);
            string szDriverName = sr.ReadToEnd();
            sr.Close();

            return szDriverName;
        }
        /// <summary>
        /// 打开设备
        /// </summary>
        /// <returns>操作结果</returns> 
        public override bool Open()
        {
            lock (this)
            {
                try
                {
                    // State is cleared first, so every early return below reports a closed device
                    // unless the driver open succeeds.
                    this.State = false;
                    //初始化 DTL32.
                    LoggingService.Info("DTL_INIT");
                    uint tableSize = 2048;
                    int result = DTL32.DTL_INIT(tableSize);
                    LoggingService.Info("DTL_INIT Result=" + result.ToString());
                    // DTL_INIT results 0 and 39 both let Open continue; any other value ends it
                    // with State false.
                    if (result == 0 || result == 39)
                    {
                        string szDriverName = getDriverName();

                        uint driverId = 0;

                        if (String.IsNullOrWhiteSpace(szDriverName))
                        {
                            LoggingService.Info("get szDriverName");

                            uint count = 0;
                            // Sixteen entries are marshalled into unmanaged memory for the list
                            // call to fill; count receives the number of drivers the library
                            // reports.
                            DTL32.DtlDriver[] drvList = new DTL32.DtlDriver[16];
                            IntPtr p = structToIntPtr(drvList);
                            LoggingService.Info("DTL_DRIVER_LIST");
                            result = DTL32.DTL_DRIVER_LIST(p, ref count, 1000);
                            LoggingService.Info("DTL_DRIVER_LIST Result=" + result.ToString());
                            //为了便于查看 翻译成可见数据
                            drvList = IntPtrTostruct(p, drvList);
                            LoggingService.Info("IntPtrTostruct");
                            //得到szDriverName驱动名
                            szDriverName = new string(drvList[driverId].szDriverName);
                            LoggingService.Info("szDriverName=" + szDriverName);

                            // The name is cached only when the list call succeeded and reported at
                            // least one driver.
                            if (result == 0 && count > 0)
                                saveDriverName(szDriverName);
                            // The buffer is freed before the result check, so both the success
                            // path and the failure path release it.
                            Marshal.FreeHGlobal(p);
                            LoggingService.Info("FreeHGlobal");

                            if (result != 0)
                            {
                                this.State = false;
                                return this.State;
                            }
                        }

                        //驱动器打开 
                        result = DTL32.DTL_DRIVER_OPEN(driverId, szDriverName, 5000);
                        LoggingService.Info("DTL_DRIVER_OPEN Result=" + result.ToString());
                        // DTL_DRIVER_OPEN results 0 and 47 both mark the device open; any other
                        // value leaves State false.
                        if (result == 0 || result == 47)
                        {
                            this.State = true;
                        }

                        return this.State;
                    }
                    else
                    {
                        this.State = false;
                        return this.State;
                    }
                }
                catch (Exception er)
                {
                    // Any exception is logged here and becomes a false result, including a DLL
                    // that fails to load or a permission demand in the wrappers that is refused.
                    LoggingService.Error(String.Format("打开PLC（AB500）设备连接失败-({0})!", er.Message));
                    this.State = false;
                    return this.State;
                }
            }
        }

        /// <summary>
        /// 设备读处理
        /// </summary>
        /// <param name="block"></param>
        /// <param name="start"></param>
        /// <param name="len"></param>
        /// <param name="buff"></param>
        /// <returns></returns>
        public override bool Read(string block, int start, int len, out object[] buff)
        {
            lock (this)
            {

                // buff is allocated before the try so the out parameter is set on every path. Only
                // the oversize branch fills it with zeros; other failures leave null entries.
                buff = new object[len];
                try
                {
                    // Requests above 256 words are refused outright rather than split.
                    if (len > 256)
                    {

                        for (int i = 0; i < len; i++)
                        {
                            buff[i] = 0;
                        }
                        this.State = false;
                        return false;
                    }
                    // Example: len 250 gives count 2 and last 50. Chunks of 100 words therefore
                    // start at start, start+100 and start+200, and each is copied into buff at the
                    // matching offset.
                    int lenMax = 100;
                    int count = len / lenMax;
                    int last = len % lenMax;
                    bool s = true;
                    for (int i = 0; i < count; i++)
                    {
                        object[] buffs = new object[lenMax];
                        // A failed chunk ends the loop; words from earlier chunks stay in buff and
                        // the rest stay null.
                        s = ReadByLen(block, start + i * lenMax, lenMax, out buffs);
                        if (!s)
                        {
                            this.State = s;
                            return false;
                        }
                        for (int j = i * lenMax; j < (i + 1) * lenMax; j++)
                        {
                            buff[j] = buffs[j - i * lenMax];
                        }
                    }
                    if (last > 0)
                    {
                        object[] buffs = new object[last];
                        s = ReadByLen(block, start + count * lenMax, last, out buffs);
                        if (!s)
                        {
                            this.State = s;
                            return false;
                        }
                        for (int j = count * lenMax; j < count * lenMax + last; j++)
                        {
                            buff[j] = buffs[j - count * lenMax];
                        }
                    }

                    // With len 0 both loops are skipped, and the method reports success with an
                    // empty buff.
                    this.State = s;
                    return s;
                }
                catch (Exception)
                {
                    this.State = false;
                    return false;

                }
            }
        }

        /// <summary>
        /// Performs one transfer of len words: it reopens the driver, defines an id from a command
        /// string, reads, undefines the id and widens each word to a signed int. Taking the lock
        /// again is allowed because Read already holds it on the same thread.
        /// </summary>
        private bool ReadByLen(string block, int start, int len, out object[] buff)
        {
            lock (this)
            {

                buff = new object[len];
                if (!this.Open())
                    return false;

                int state = 0;

                ushort[] buf = new ushort[len];

                // Example: block "7", start 10, len 100 gives
                // "$N7:10,100,WORD,READ,AB:LOCAL,1,SLC500,0".
                string commandStr = "$N" + block + ":" + start.ToString() + "," + len.ToString() + ",WORD,READ,AB:LOCAL,1,SLC500,0";

                uint id = 0;

                //分配id

                int result = DTL32.DTL_C_DEFINE(ref id, commandStr);
                // On a failed define the method returns before any read or undefine.
                if (result != 0)
                    return false;
                //从PLC中读
                result = DTL32.DTL_READ_W(id, buf, ref state, 1000);

                //释放id
                DTL32.DTL_UNDEF(id);

                // The id is released before this check, so it is freed whether the read succeeded
                // or not.
                if (result != 0)
                    return false;

                for (int i = 0; i < len; i++)
                {
                    int tmp = buf[i];
                    // Each word is treated as two's complement: 65535 becomes -1 and 40000 becomes
                    // -25536, while 0 to 32767 pass unchanged.
                    if (tmp > 32767)
                        tmp = tmp - 65536;
                    buff[i] = tmp;
                }
                return true;

            }
        }

        /// <summary>
        /// 类型转换
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        private ushort ToValue(object obj, ushort defaultValue)
        {
            // Parsing goes through ToString, so numbers and numeric strings both work. "-1" fails
            // as ushort but parses as short and casts to 65535, which reverses the sign handling
            // in ReadByLen. Inputs such as "70000", "3.5", null and DBNull fall back to
            // defaultValue.
            ushort val = 0;
            if ((obj != null) && (obj != DBNull.Value))
            {
                if (ushort.TryParse(obj.ToString(), out val))
                    return val;
                if (short.TryParse(obj.ToString(), out short signedValue))
                    return (ushort)signedValue;
            }

            return defaultValue;
        }

        /// <summary>
        ///设备写处理
        /// </summary>
        /// <param name="block"></param>
        /// <param name="start"></param>
        /// <param name="buff"></param>
        /// <returns></returns>
        public override bool Write(int block, int start, object[] buff)
        {
            lock (this)
            {
                try
                {
                    // Writes above 256 words are refused, and a null buff throws here and is
                    // caught as false. Write never sets State itself; only the Open call inside
                    // WriteMax100 changes it.
                    if (buff.Length > 256)
                    {
                        return false;
                    }

                    int len = buff.Length;

                    // Example: 150 values give one 100-word chunk at start and a 50-word chunk at
                    // start+100. Chunks go out in order and a failure stops the loop, so earlier
                    // chunks remain written on the device.
                    int count = len / 100;
                    int last = len % 100;
                    bool s = true;
                    for (int i = 0; i < count; i++)
                    {
                        object[] buffs = new object[100];
                        for (int j = i * 100; j < (i + 1) * 100; j++)
                        {
                            buffs[j - i * 100] = buff[j];
                        }

                        s = WriteMax100(block, start + i * 100, buffs);
                        if (!s)
                            return false;
                    }
                    if (last > 0)
                    {
                        object[] buffs = new object[last];
                        for (int j = count * 100; j < count * 100 + last; j++)
                        {
                            buffs[j - count * 100] = buff[j];
                        }
                        s = WriteMax100(block, start + count * 100, buffs);
                    }
                    return s;
                }
                catch (Exception)
                {
                    return false;

                }
            }
        }

        /// <summary>
        /// Empty input returns true without opening the driver. Values that ToValue cannot convert
        /// are written as 0.
        /// </summary>
        private bool WriteMax100(int block, int start, object[] buff)
        {
            lock (this)
            {
                if (buff.Length == 0)
                    return true;
                LoggingService.Info("Open");
                if (!this.Open())
                    return false;

                int state = 0;

                ushort[] buf = new ushort[buff.Length];

                for (int i = 0; i < buff.Length; i++)
                {
                    buf[i] = ToValue(buff[i], 0);
                }

                // Example: block 7, start 100 and 50 values give
                // "$N7:100,50,WORD,MODIFY,AB:LOCAL,1,SLC500,0".
                string commandStr = "$N" + block.ToString() + ":" + start.ToString() + "," + buff.Length.ToString() + ",WORD,MODIFY,AB:LOCAL,1,SLC500,0";

                uint id = 0;

                //分配id

                int result = DTL32.DTL_C_DEFINE(ref id, commandStr);
                if (result != 0)
                    return false;
                //往PLC中写
                result = DTL32.DTL_WRITE_W(id, buf, ref state, 1000);

                //释放id
                DTL32.DTL_UNDEF(id);

                // As in ReadByLen, the id has already been released when this result is checked.
                if (result != 0)
                    return false;
                return true;
            }
        }
        /// <summary>
        /// 关闭设备
        /// </summary>
        public override void Close()
        {
            lock (this)
            {
                try
                {
                    // The return codes of all three calls are ignored and only an exception is
                    // logged; State ends false on both paths.
                    DTL32.DTL_UNINIT(0);
                    DTL32.DTL_UNDEF(0);
                    DTL32.DTL_DRIVER_CLOSE(0, 100);
                    this.State = false;
                }
                catch (Exception ex)
                {
                    this.State = false;
                    LoggingService.Error(string.Format("关闭PLC(AB500)设备连接失败-({0})!", ex.Message));
                }
            }
        }

    }
}
