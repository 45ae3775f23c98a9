/*
 * Read returns one configuration report as a single string whose lines end in carriage returns;
 * its banner and SETnn lines are what Y86000Model.ParseDeviceReport picks apart.
 */
namespace CytaRix.Devices
{
    public class DevicePort
    {
        public string Read()
        {
            return "RPT\r\rYOUNG 86000 / 86106 / 86004 v1.09\r------------------------------------\rSET01 04\rSET02 2\rSET03 38\rSET04 4\rSET05 0\rSET06 025\rSET07 10000\rSET08 00000\rSET09 00\rSET10 0250\rSET11 36\rSET12 016\rSET13 0\rSET14 1\rSET15 0\rSET20 0\rCAL21 8053  2136  2135\rCAL22 8049  2170  2168\rCAL23 8063  2093  2089\rCAL41 15\rCAL42  4\rCAL43  8\r >";
        }

        public void Write(string cmd)
        {

        }
    }
}
