/*
 * Gives scripts byte-level register access to I2C devices on the first I2C controller found on the
 * system. The constructor starts an asynchronous search for controllers, and GetDevice blocks
 * until that search has finished before opening one device per address on demand and caching it in
 * m_devices. write and read go through the device and also record each byte in a 16-byte shadow
 * kept per address; readCache, toggleBit and writeMask use that shadow to change single bits
 * without reading the bus. Script calls arrive through Wrap methods that check argument counts,
 * and m_locker serialises all register work.
 */
using System;
using Windows.Devices.Enumeration;
using Windows.Devices.I2c;
using Windows.Foundation.Metadata;
using ParserLib;
using Windows.UI.Core;
using Dalvidex.Runtime.Scripting;
using Dalvidex.DalvidexUtils;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Dalvidex.Ui.Common
{
    public class CDalvidexRaspiI2cController : CDalvidexRuntimeObjectBase
    {
        /// <summary>
        /// Set in a finally block of the initialisation task, so it becomes true whether the search
        /// succeeds, finds nothing or throws. GetDevice waits on this flag.
        /// </summary>
        private bool m_bInitComplete;
        /// <summary>
        /// True only when the contract is present and at least one controller was found.
        /// </summary>
        private bool m_bInitSuccess;
        /// <summary>
        /// Set only when no controllers are found; otherwise it stays null.
        /// </summary>
        private string m_strStatus;
        /// <summary>
        /// Keyed by the bus address after 0x20 is ORed in, not by the address the script passed.
        /// </summary>
        private ConcurrentDictionary<byte, I2cDevice> m_devices;
        private DeviceInformationCollection m_devCollection;

        /// <summary>
        /// Keyed by the address the script passed. Each array holds the last byte written or read
        /// for registers 0 to 15 and starts as all zeros.
        /// </summary>
        private ConcurrentDictionary<int, byte[]> m_lstRegCache;

        /// <summary>
        /// Guards device opening and every cache access. It is taken again inside nested calls,
        /// which C# lock allows on the same thread.
        /// </summary>
        private object m_locker;

        public string Status { get { return m_strStatus; } }

        public CDalvidexRaspiI2cController(IScriptRuntime Runtime, CoreDispatcher Dispatcher, string ObjectName)
            : base(Runtime, Dispatcher, ObjectName)
        {
            m_locker = new object();
            m_lstRegCache = new ConcurrentDictionary<int, byte[]>();
            m_devices = new ConcurrentDictionary<byte, I2cDevice>();

            // The constructor returns before the search ends. Any call that needs a device blocks
            // in GetDevice until m_bInitComplete is set.
            Task.Run(async () =>
            {
                try
                {
                    // Initialize I2C controller
                    if (ApiInformation.IsApiContractPresent("Windows.Devices.DevicesLowLevelContract", 1, 0))
                    {
                        string aqs = I2cDevice.GetDeviceSelector();          /* Get a selector string that will return all I2C controllers on the system */

                        // GetDevice only ever uses the first controller in this collection.
                        m_devCollection = await DeviceInformation.FindAllAsync(aqs);             /* Find the I2C controller on the system */

                        if (m_devCollection.Count == 0)
                        {
                            m_strStatus = "No I2C controllers were found on this system.";
                            return;
                        }

                        m_bInitSuccess = true;
                    }
                }
                finally
                {
                    m_bInitComplete = true;
                }
            });
        }

        protected override void FillDelegatesList()
        {
            // Each entry forwards the raw argument array and ignores the invoke type.
            m_delegates["getversion"] = new InternalFunction((string f, InvokeType t, object[] p) => { return getVersion(); });
            m_delegates["write"] = new InternalFunction((string f, InvokeType t, object[] p) => { return WrapWrite(f, p); });
            m_delegates["writemask"] = new InternalFunction((string f, InvokeType t, object[] p) => { return WrapWriteMask(f, p); });
            m_delegates["togglebit"] = new InternalFunction((string f, InvokeType t, object[] p) => { return WrapToggleBit(f, p); });
            m_delegates["read"] = new InternalFunction((string f, InvokeType t, object[] p) => { return WrapRead(f, p); });
            m_delegates["readcache"] = new InternalFunction((string f, InvokeType t, object[] p) => { return WrapReadCache(f, p); });
        }

        private object WrapToggleBit(string FunctionName, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 3);
            int addr = CNumberUtils.SafeToInt(FunctionParams[0]);
            int reg = CNumberUtils.SafeToInt(FunctionParams[1]);
            // The bit must be 0 to 7; toggleBit returns false for anything else.
            int bit = CNumberUtils.SafeToInt(FunctionParams[2]);

            return toggleBit(addr, reg, bit);
        }

        private object WrapRead(string FunctionName, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 2);
            int addr = CNumberUtils.SafeToInt(FunctionParams[0]);
            int reg = CNumberUtils.SafeToInt(FunctionParams[1]);

            return read(addr, reg);
        }

        private object WrapReadCache(string FunctionName, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 2);
            int addr = CNumberUtils.SafeToInt(FunctionParams[0]);
            int reg = CNumberUtils.SafeToInt(FunctionParams[1]);

            return readCache(addr, reg);
        }

        private object WrapWrite(string FunctionName, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 3);
            int addr = CNumberUtils.SafeToInt(FunctionParams[0]);
            int reg = CNumberUtils.SafeToInt(FunctionParams[1]);
            int val = CNumberUtils.SafeToInt(FunctionParams[2]);

            // The cast keeps only the low 8 bits, so for example 300 becomes 44.
            return write(addr, reg, (byte)val);
        }

        private object WrapWriteMask(string FunctionName, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 4);
            int addr = CNumberUtils.SafeToInt(FunctionParams[0]);
            int reg = CNumberUtils.SafeToInt(FunctionParams[1]);
            int mask = CNumberUtils.SafeToInt(FunctionParams[2]);
            // Selects the operation in writeMask: 2 is OR, 3 is XOR, and any other value is AND.
            int oper = CNumberUtils.SafeToInt(FunctionParams[3]);

            return writeMask(addr, reg, (byte)mask, oper);
        }

        /// <summary>
        /// Built once and shared, because FillTypeInfoList hands this same instance to every
        /// object. The case-insensitive comparer makes lookups independent of the script's casing.
        /// </summary>
        static Dictionary<string, CDalvidexVBSTypeInfoHolder> s_typeinfo = new Dictionary<string, CDalvidexVBSTypeInfoHolder>(StringComparer.OrdinalIgnoreCase)
        {
            {"GetVersion", new CDalvidexVBSTypeInfoHolder("GetVersion", RuntimeTypeInfoType.RTTI_FUNCTION)},
            {"Write", new CDalvidexVBSTypeInfoHolder("Write", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder[]{
                    new CDalvidexVBSParamInfoHolder("Address", RuntimeParameterType.RTTI_PARAM_INT, false),
                    new CDalvidexVBSParamInfoHolder("Register", RuntimeParameterType.RTTI_PARAM_INT, false),
                    new CDalvidexVBSParamInfoHolder("Value", RuntimeParameterType.RTTI_PARAM_INT, false),
                }) },
            {"WriteMask", new CDalvidexVBSTypeInfoHolder("WriteMask", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder[]{
                    new CDalvidexVBSParamInfoHolder("Address", RuntimeParameterType.RTTI_PARAM_INT, false),
                    new CDalvidexVBSParamInfoHolder("Register", RuntimeParameterType.RTTI_PARAM_INT, false),
                    new CDalvidexVBSParamInfoHolder("Bitmask", RuntimeParameterType.RTTI_PARAM_INT, false),
                    new CDalvidexVBSParamInfoHolder("Operation", RuntimeParameterType.RTTI_PARAM_INT, false),
                }) },
            {"ToggleBit", new CDalvidexVBSTypeInfoHolder("ToggleBit", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder[]{
                    new CDalvidexVBSParamInfoHolder("Address", RuntimeParameterType.RTTI_PARAM_INT, false),
                    new CDalvidexVBSParamInfoHolder("Register", RuntimeParameterType.RTTI_PARAM_INT, false),
                    new CDalvidexVBSParamInfoHolder("Value", RuntimeParameterType.RTTI_PARAM_INT, false),
                }) },
            {"Read", new CDalvidexVBSTypeInfoHolder("Read", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder[]{
                    new CDalvidexVBSParamInfoHolder("Address", RuntimeParameterType.RTTI_PARAM_INT, false),
                    new CDalvidexVBSParamInfoHolder("Register", RuntimeParameterType.RTTI_PARAM_INT, false),
                }) },
            {"ReadCache", new CDalvidexVBSTypeInfoHolder("ReadCache", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder[]{
                    new CDalvidexVBSParamInfoHolder("Address", RuntimeParameterType.RTTI_PARAM_INT, false),
                    new CDalvidexVBSParamInfoHolder("Register", RuntimeParameterType.RTTI_PARAM_INT, false),
                }) },
        };

        protected override void FillTypeInfoList()
        {
            this.m_typeInfoList = s_typeinfo;
        }

        private byte[] GetReadCache(int addr)
        {
            byte[] data = null;
            if (!m_lstRegCache.TryGetValue(addr, out data))
            {
                // Sixteen bytes cover registers 0 to 15. A register outside that range throws
                // IndexOutOfRangeException from the array access.
                data = new byte[16];
                m_lstRegCache[addr] = data;
            }

            return data;
        }

        private I2cDevice GetDevice(byte addr) //Addresses are 7-bit for UWP
        {
            try
            {
                // Polls until the initialisation task has finished. That happens exactly once,
                // whether the task succeeds or not.
                while (!m_bInitComplete)
                    CDalvidexThreadingUtils.Wait(1);

                if (!m_bInitSuccess)
                    return null;

                lock (m_locker)
                {
                    I2cDevice dev;
                    if (m_devices.TryGetValue(addr, out dev))
                        return dev;

                    // The address is 7-bit; for example, script address 3 arrives here as 0x23.
                    // The device runs at fast-mode bus speed.
                    I2cConnectionSettings settings = new I2cConnectionSettings((int)addr);
                    settings.BusSpeed = I2cBusSpeed.FastMode;

                    var result = I2cDevice.FromIdAsync(m_devCollection[0].Id, settings);
                    // Waits up to 10000 ms for the open. On timeout it returns null and caches
                    // nothing, so the next call tries again. A failed open throws from Wait, is
                    // caught below, and also returns null.
                    if (!result.AsTask().Wait(10000))
                        return null;

                    dev = result.GetResults();
                    m_devices[addr] = dev;
                    return dev;
                }
            }
            catch (Exception e)
            {
                LoggerManager.DebugLog(GetType(), "DalvidexRaspiI2cController::Write failed: {0}", e.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns 2 when the I2C device API is available, -1 otherwise.
        /// </summary>
        public int getVersion()
        {
            if (ApiInformation.IsTypePresent("Windows.Devices.I2c.I2cDevice"))
                return 2;

            return -1;
        }

        /// <summary>
        /// Writes a value to the I2C device.
        /// </summary>
        /// <param name="addr">I2C device address</param>
        /// <param name="reg">Register to write</param>
        /// <param name="value">Value to store in provided register</param>
        public bool write(int addr, int reg, byte value)
        {
            try
            {
                lock (m_locker)
                {
                    // 0x20 is ORed into the script's address, so address 5 goes to bus address
                    // 0x25 while the cache stays keyed by 5.
                    I2cDevice dev = this.GetDevice((byte)(0x20 | (byte)addr));
                    if (dev == null)
                        return false;

                    // Sends the register and then the value as one two-byte transfer. The shadow
                    // is updated only after the device has accepted the write.
                    dev.Write(new byte[] { (byte)reg, value });
                    byte[] data = GetReadCache(addr);
                    data[reg] = value;
                }

                
                return true;
            }
            catch (Exception e)
            {
                LoggerManager.DebugLog(GetType(), "DalvidexRaspiI2cController::Write failed: {0}", e.Message);
                return false;
            }
        }

        public bool toggleBit(int addr, int reg, int bit)
        {
            try
            {
                if (bit < 0 || bit > 7)
                    return false;
                // For example, bit 3 gives the mask 0x08.
                byte mask = (byte)(1 << bit);

                lock (m_locker)
                {
                    I2cDevice dev = this.GetDevice((byte)(0x20 | (byte)addr));
                    if (dev == null)
                        return false;

                    // Works from the shadow byte, not the bus. With bit 3, a shadow of 0x05
                    // becomes 0x0D, and 0x0D becomes 0x05.
                    byte R = readCache(addr, reg);
                    if ((R & mask) == 0)
                        R |= mask;
                    else
                        R &= (byte)(~mask);

                    // write takes m_locker again, which is allowed, and stores the new byte in the
                    // shadow.
                    return write(addr, reg, R);
                }
            }
            catch (Exception e)
            {
                LoggerManager.DebugLog(GetType(), "DalvidexRaspiI2cController::Write failed: {0}", e.Message);
                return false;
            }
        }

        public bool writeMask(int addr, int reg, byte mask, int oper)
        {
            try
            {
                lock (m_locker)
                {
                    // There is no device check here; write returns false if the device cannot be
                    // opened, and the shadow is then unchanged. With a shadow of 0xA5 and mask
                    // 0x0F, OR gives 0xAF, XOR gives 0xAA and AND gives 0x05.
                    byte R = readCache(addr, reg);
                    switch (oper)
                    {
                        case 2:
                            R |= mask;
                            break;
                        case 3:
                            R ^= mask;
                            break;
                        default:
                            R &= mask;
                            break;
                    }

                    return write(addr, reg, R);
                }
            }
            catch (Exception e)
            {
                LoggerManager.DebugLog(GetType(), "DalvidexRaspiI2cController::Write failed: {0}", e.Message);
                return false;
            }
        }

        public byte read(int addr, int reg)
        {
            try
            {
                lock (m_locker)
                {
                    I2cDevice dev = this.GetDevice((byte)(0x20 | (byte)addr));
                    if (dev == null)
                        return 0;

                    byte[] rd = new byte[1];
                    // Writes the register number and reads one byte back in a single combined
                    // transfer, then stores that byte in the shadow.
                    dev.WriteRead(new byte[] { (byte)reg }, rd);

                    byte[] data = GetReadCache(addr);
                    data[reg] = rd[0];
                    return rd[0];
                }
            }
            catch (Exception e)
            {
                LoggerManager.DebugLog(GetType(), string.Format("DalvidexRaspiI2cController::Read failed: {0}", e.Message));
                // Any failure returns 0, which cannot be told apart from a register that holds 0.
                return 0;
            }
        }

        public byte readCache(int addr, int reg)
        {
            lock (m_locker)
            {
                // Never touches the bus, so a register not yet written or read returns 0. This is
                // not inside a try, so an out-of-range register throws to the caller.
                byte[] data = GetReadCache(addr);
                return data[reg];
            }
        }

        // The devices are opened exclusively, so they are released with this object.
        protected override void Dispose(bool disposing)
        {
            // Disposes every opened device and empties the dictionary before the base class runs
            // its own cleanup.
            if (disposing)
            {
                foreach (var dev in m_devices.Values)
                    dev.Dispose();
                m_devices.Clear();
            }
            base.Dispose(disposing);
        }
    }

}
