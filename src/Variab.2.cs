using System.IO.Ports;

namespace CoSA
{
    public class Variab
    {
        public string COMp { get; set; } = "";
        public int Baud { get; set; } = 115200;
        public SerialPort GlobalCOM { get; set; } = new SerialPort();

    }
}
