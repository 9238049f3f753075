namespace BrinoVia
{
    /// <summary>
    /// A COM port in the port list, with the flags that show a Bluetooth or TI USB serial port
    /// </summary>
    public class SerialPort
    {
        public int number { get; set; }
        public string name { get; set; }
        public bool isBluetooth { get; set; }
        public bool isTI { get; set; }

        public SerialPort(int number, string name)
        {
            this.number = number;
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
