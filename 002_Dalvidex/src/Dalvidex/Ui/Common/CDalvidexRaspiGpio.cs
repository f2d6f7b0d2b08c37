/*
 * Exposes GPIO pins to the script runtime as five callable functions, each reached through a
 * lowercase name in the delegate table. A script call goes through a Wrap method, which checks the
 * argument count and converts each argument to int, and then into a worker method that opens the
 * pin on first use through GetGpioPin and openPin. Opened pins are kept in one dictionary keyed by
 * pin number and reused by every later call until Dispose releases them. No call order is
 * required, because reading, writing or configuring a pin that was never opened opens it
 * implicitly.
 */
using ParserLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Windows.Foundation.Metadata;
using Windows.UI.Core;
using Dalvidex.Runtime.Scripting;
using Dalvidex.DalvidexUtils;


namespace Dalvidex.Ui.Common
{
    public class CDalvidexRaspiGpio : CDalvidexRuntimeObjectBase
    {
        /// <summary>
        /// Maps pin number to opened pin. Only openPin adds entries and only Dispose removes them,
        /// so each pin is opened at most once per object.
        /// </summary>
        private Dictionary<int, Windows.Devices.Gpio.GpioPin> m_lstOpenPins;
        /// <summary>
        /// Stays null when the low-level device contract is absent or GetDefault throws. openPin
        /// then refuses every pin, so every worker method returns its false or 0 result.
        /// </summary>
        private Windows.Devices.Gpio.GpioController m_controller;

        public CDalvidexRaspiGpio(IScriptRuntime Runtime, CoreDispatcher Dispatcher, string ObjectName)
            : base(Runtime, Dispatcher, ObjectName)
        {
            // The contract check runs before GpioController is touched, so the type is only used
            // where the platform provides it. Any exception from GetDefault is swallowed and
            // leaves the controller null.
            if (ApiInformation.IsApiContractPresent("Windows.Devices.DevicesLowLevelContract", 1, 0))
            {
                try
                {
                    m_controller = Windows.Devices.Gpio.GpioController.GetDefault();
                }
                catch { }

            }
            
            m_lstOpenPins = new Dictionary<int, Windows.Devices.Gpio.GpioPin>();
        }

        protected override void FillDelegatesList()
        {
            // Each entry ignores the invoke type and forwards the raw argument array. GetVersion
            // takes no arguments and gets no count check.
            m_delegates["getversion"] = new InternalFunction((string f, InvokeType t, object[] p) => { return getVersion(); });
            m_delegates["setpinconfiguration"] = new InternalFunction((string f, InvokeType t, object[] p) => { return WrapSetPinConfiguration(f, p); });
            m_delegates["setpinvalue"] = new InternalFunction((string f, InvokeType t, object[] p) => { return WrapSetPinValue(f, p); });
            m_delegates["getpinvalue"] = new InternalFunction((string f, InvokeType t, object[] p) => { return WrapGetPinValue(f, p); });
            m_delegates["openpin"] = new InternalFunction((string f, InvokeType t, object[] p) => { return WrapOpenPin(f, p); });
        }

        private object WrapOpenPin(string FunctionName, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 1);
            int pin = CNumberUtils.SafeToInt(FunctionParams[0]);

            // Returns a boxed bool: true when the pin was already open or has just been opened,
            // false when there is no controller or OpenPin threw.
            return openPin(pin);
        }

        private object WrapGetPinValue(string FunctionName, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 1);
            int pin = CNumberUtils.SafeToInt(FunctionParams[0]);

            // Returns a boxed int: 1 for High, and 0 both for Low and when the pin cannot be
            // opened, so a script cannot tell a low pin from an unavailable one.
            return getPinValue(pin);
        }

        private object WrapSetPinValue(string FunctionName, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 2);
            int pin = CNumberUtils.SafeToInt(FunctionParams[0]);
            // Values outside 0 and 1 are not clamped here. setPinValue rejects them with an
            // exception.
            int val = CNumberUtils.SafeToInt(FunctionParams[1]);

            return setPinValue(pin, val);
        }

        private object WrapSetPinConfiguration(string FunctionName, object[] FunctionParameters)
        {
            CheckNullParameters(FunctionName, FunctionParameters);
            CheckIncorrectParamCount(FunctionName, FunctionParameters, 2);
            int pin = CNumberUtils.SafeToInt(FunctionParameters[0]);
            int val = CNumberUtils.SafeToInt(FunctionParameters[1]);

            return setPinConfiguration(pin, val);
        }

        protected override void FillTypeInfoList()
        {
            // Describes each function's name and int parameters for the runtime. The keys are
            // lowercased so they match the delegate names.
            CDalvidexVBSTypeInfoHolder typ = new CDalvidexVBSTypeInfoHolder("GetVersion", RuntimeTypeInfoType.RTTI_FUNCTION);
            m_typeInfoList[typ.Name.ToLower()] = typ;

            typ = new CDalvidexVBSTypeInfoHolder("SetPinConfiguration", RuntimeTypeInfoType.RTTI_FUNCTION);
            typ.AddParam("PinNumber", RuntimeParameterType.RTTI_PARAM_INT, false);
            typ.AddParam("PinType", RuntimeParameterType.RTTI_PARAM_INT, false);
            m_typeInfoList[typ.Name.ToLower()] = typ;

            typ = new CDalvidexVBSTypeInfoHolder("SetPinValue", RuntimeTypeInfoType.RTTI_FUNCTION);
            typ.AddParam("PinNumber", RuntimeParameterType.RTTI_PARAM_INT, false);
            typ.AddParam("PinValue", RuntimeParameterType.RTTI_PARAM_INT, false);
            m_typeInfoList[typ.Name.ToLower()] = typ;

            typ = new CDalvidexVBSTypeInfoHolder("GetPinValue", RuntimeTypeInfoType.RTTI_FUNCTION);
            typ.AddParam("PinNumber", RuntimeParameterType.RTTI_PARAM_INT, false);
            m_typeInfoList[typ.Name.ToLower()] = typ;
        }

        public int getVersion()
        {
            // Reports 2 only when the GpioController type is present on this platform, and -1
            // otherwise.
            if (ApiInformation.IsTypePresent("Windows.Devices.Gpio.GpioController"))
                return 2;

            return -1;
        }

        private object setPinConfiguration(int pin, int cfg)
        {
            bool retVal = false;

            // Validation runs before the platform check, so a value such as 2 or -1 throws even
            // where GPIO is unavailable. Configuration 0 maps to Input and 1 maps to Output.
            if (cfg < 0 || cfg > 1)
                throw new Exception("Script Runtime Error. Invalid Pin configuration for GPIO.");

            if (ApiInformation.IsTypePresent("Windows.Devices.Gpio.GpioController"))
            {
                // Opens the pin on first use. A null result means there is no controller or the
                // open failed, and the method then returns false without throwing.
                Windows.Devices.Gpio.GpioPin p = GetGpioPin(pin);

                if (p != null)
                {
                    switch (cfg)
                    {
                        case 0: //Input
                            p.SetDriveMode(Windows.Devices.Gpio.GpioPinDriveMode.Input);
                            retVal = true;
                            break;
                        case 1: //Output
                            p.SetDriveMode(Windows.Devices.Gpio.GpioPinDriveMode.Output);
                            retVal = true;
                            break;
                    }
                }
            }

            return retVal;
        }

        private Windows.Devices.Gpio.GpioPin GetGpioPin(int pin)
        {
            Windows.Devices.Gpio.GpioPin p;
            // On a hit the pin is already open. On a miss, openPin tries to open it and the
            // recursive call then finds it in the dictionary, so the recursion goes at most one
            // level deep.
            if (m_lstOpenPins.TryGetValue(pin, out p))
                return p;
            else
            {
                bool success = openPin(pin);
                if (success)
                    return GetGpioPin(pin);
            }

            return null;
        }

        private object setPinValue(int pin, int val)
        {
            bool retVal = false;

            // Only 0 (Low) and 1 (High) are accepted. For example, 2 throws before any pin is
            // opened.
            if (val < 0 || val > 1)
                throw new Exception("Script Runtime Error. Invalid Pin value for GPIO Pin.");

            if (ApiInformation.IsTypePresent("Windows.Devices.Gpio.GpioController"))
            {
                Windows.Devices.Gpio.GpioPin p = GetGpioPin(pin);

                if (p != null)
                {
                    switch (val)
                    {

                        case 0:
                            p.Write(Windows.Devices.Gpio.GpioPinValue.Low);
                            retVal = true;
                            break;
                        case 1:
                            p.Write(Windows.Devices.Gpio.GpioPinValue.High);
                            retVal = true;
                            break;
                    }

                }
            }

            return retVal;


            
        }

        private object getPinValue(int pin)
        {
            // Starts at 0, so an unavailable platform or a pin that cannot be opened yields 0.
            int ret = 0;

            if (ApiInformation.IsTypePresent("Windows.Devices.Gpio.GpioController"))
            {
                Windows.Devices.Gpio.GpioPin p = GetGpioPin(pin);

                if (p != null)
                {
                    Windows.Devices.Gpio.GpioPinValue val = p.Read();
                    switch (val)
                    {
                        case Windows.Devices.Gpio.GpioPinValue.High:
                            ret = 1;
                            break;
                        case Windows.Devices.Gpio.GpioPinValue.Low:
                            ret = 0;
                            break;
                    }
                }
            }

            return ret;
        }

        //Once a pin is opened it stays open for as long as this object lives.
        private bool openPin(int pin)
        {
            // A null controller means GPIO was not initialised in the constructor, so no pin can
            // be opened.
            if (m_controller == null)
                return false;

            Windows.Devices.Gpio.GpioPin p;
            // The pin is already open. Opening it again would fail because pins are held
            // exclusively, so success is reported instead.
            if(m_lstOpenPins.TryGetValue(pin, out p))
                return true;

            try
            {
                // OpenPin throws for invalid or busy pins. The error is logged and reported as
                // false, and nothing is stored, so a later call tries to open the pin again.
                p = m_controller.OpenPin(pin);
                m_lstOpenPins[pin] = p;

                return true;
            }
            catch(Exception ex)
            {
                LoggerManager.DebugLog(GetType(), "DalvidexRaspiGpio::openPin failed: {0}", ex.Message);
                return false;
            }
        }

        // The pins are held exclusively, so they are released with this object.
        protected override void Dispose(bool disposing)
        {
            // Only a disposing call releases the pins. Every opened pin is disposed and the
            // dictionary is emptied before the base class runs its own cleanup.
            if (disposing)
            {
                foreach (var p in m_lstOpenPins.Values)
                    p.Dispose();
                m_lstOpenPins.Clear();
            }
            base.Dispose(disposing);
        }
    }
}
