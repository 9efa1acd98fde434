namespace LORRIVEX.Utils.Devices
{
    /// <summary>
    /// Describes a device by its type, serial number and name.
    /// </summary>
    public abstract class DeviceInfo
    {
        public abstract string TypeName { get; }

        public abstract string SerialNumber { get; set; }

        public abstract string Name { get; set; }
    }
}
