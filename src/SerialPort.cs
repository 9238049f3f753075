namespace BrinoVia
{
    /// <summary>
    /// A COM port in the port list, with the flags that show a Bluetooth or TI USB serial port;
    /// the list gives the port's number and its name, COMn, of which the drivers use the name
    /// </summary>
    public class SerialPort
    {
        public string name { get; set; }
        public bool isBluetooth { get; set; }
        public bool isTI { get; set; }

        public SerialPort(int number, string name)
        {
            this.name = name;
        }

        public override string ToString()
        {
            if (isBluetooth) return name + " (Bluetooth)";
            if (isTI) return name + " (TI)";
            return name;
        }
    }
}
