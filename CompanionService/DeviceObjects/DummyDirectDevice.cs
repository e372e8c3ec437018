/*
 * Stands in as a DirectDevice that never connects: Open and Active report false, Close and Release
 * do nothing, and both Exchange overloads fail, so callers get a device known by identifier but
 * unusable.
 */
using SpringCard.SpringCore.Direct;

namespace CompanionService.DeviceObjects
{
    class DummyDirectDevice : DirectDevice
    {
        public DummyDirectDevice(string deviceId)
            : base(deviceId)
        {
            this.deviceId = deviceId;
        }

        public override bool Open()
        {
            return false;
        }

        public override void Close()
        { 
        
        }

        public override void Release()
        { 
        
        }

        public override bool Active()
        {
            return false;
        }

        public override bool Exchange(byte cla, byte[] send, out byte[] recv, ExchangeOptions options)
        {
            // Out parameters must be assigned before returning; null output with a false result
            // means callers must check the result before reading recv.
            recv = null;
            return false;
        }

        public override bool Exchange(byte cla, byte cmd, byte[] send_data, out byte sta, out byte[] recv_data, ExchangeOptions options)
        {
            // Status 0 and null data go with the false result, like the other overload.
            sta = 0;
            recv_data = null;
            return false;
        }
    }
}
