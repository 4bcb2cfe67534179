/*
 * Defines the template that a device driver fills in. Every public operation except the three
 * public abstract getters forwards straight to a protected abstract method, with no checks of its
 * own. Connect is the only step with logic: it asks the subclass for a comm port, opens it, hands
 * it over through InternalSetupComm and only then calls InitializeMonitorInfo, while Disconnect
 * closes that port. The port held in commPort is the only state the class keeps, and the protected
 * AllocCommPort overload gives subclasses a TcpCommPort for the NET type.
 */
using System;
using System.Collections.Generic;

namespace MelviRix.Device
{
    /// <summary>
    /// A device that the engine monitors. Each public call hands on to the device's own
    /// implementation.
    /// </summary>
    public abstract class DeviceBase
    {
        /// <summary>
        /// Non-null only from a successful Connect until Disconnect.
        /// </summary>
        private ICommPort commPort;

        public abstract bool GetRecordInterval(int monitorGroupIndex, out double recordInterval);
        public abstract bool GetMonitorInterval(int monitorGroupIndex, out double monitorInterval);
        public abstract string GetDeviceSerialNo();

        protected abstract void InitializeMonitorInfo();
        protected abstract ICommPort AllocCommPort();
        protected abstract void InternalSetupComm(IComm comm);
        protected abstract LoginErrorCode InternalLogin();
        protected abstract void InternalLogout();
        protected abstract bool InternalStartMath();
        protected abstract bool InternalStopMath();
        protected abstract bool InternalResetMath();
        protected abstract bool InternalStartRecord();
        protected abstract bool InternalStopRecord();
        protected abstract bool UpdateDeviceConfig(out bool configChanged);
        protected abstract DeviceMonitorSetting GetDeviceMonitorSetting();
        protected abstract bool ReadData(int monitorGroupIndex, ref long startNo, ref long endNo, out List<byte[]> datas, out DateTime firstDataTime, out ReadDataError errorCode);

        /// <summary>
        /// Opens the device's comm port and hands it to the device. False when the device has no
        /// port for its connection or the port does not open.
        /// </summary>
        public bool Connect()
        {
            commPort = AllocCommPort();
            if (commPort == null || commPort.Open() == false)
            {
                // Cleared on failure so that a later Disconnect finds nothing to close.
                commPort = null;
                return false;
            }

            // The subclass gets the link before InitializeMonitorInfo runs, and neither runs when
            // the port did not open.
            InternalSetupComm(commPort);
            InitializeMonitorInfo();
            return true;
        }

        public void Disconnect()
        {
            // Does nothing when no port is held, so it may follow a failed Connect or be called
            // twice.
            if (commPort != null)
            {
                commPort.Close();
                commPort = null;
            }
        }

        public bool StartMath()
        {
            return InternalStartMath();
        }

        public bool StopMath()
        {
            return InternalStopMath();
        }

        public bool ResetMath()
        {
            return InternalResetMath();
        }

        public bool StartRecord()
        {
            return InternalStartRecord();
        }

        public bool StopRecord()
        {
            return InternalStopRecord();
        }

        public bool UpdateConfig(out bool configChanged)
        {
            return UpdateDeviceConfig(out configChanged);
        }

        public DeviceMonitorSetting GetMonitorSetting()
        {
            return GetDeviceMonitorSetting();
        }

        public bool ReadMonitorData(int monitorGroupIndex, ref long startNo, ref long endNo, out List<byte[]> datas, out DateTime firstDataTime, out ReadDataError errorCode)
        {
            return ReadData(monitorGroupIndex, ref startNo, ref endNo, out datas, out firstDataTime, out errorCode);
        }

        protected ICommPort AllocCommPort(CommType commType, string host, int port)
        {
            ICommPort result = null;

            switch (commType)
            {
                case CommType.NET:
                    // The port is returned unopened, and Connect opens it; a type with no case
                    // gives null, which Connect reports as false.
                    result = new TcpCommPort(host, port);
                    break;
            }

            return result;
        }
    }
}
