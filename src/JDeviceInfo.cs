namespace JallaLix
{
    /// <summary>
    /// One entry of the device list: an installed J2534 device (key = registry subkey, dll =
    /// FunctionLibrary), the simulation device or a native-provider profile.
    /// </summary>
    public sealed class JDeviceInfo
    {
        public string key;
        public string name;
        public string dll;
        public string source;

        public override string ToString()
        {
            return name ?? string.Empty;
        }
    }
}
