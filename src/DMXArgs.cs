/*
 * Holds one set of DMX command arguments as public fields: a mode, a pin, a duration, pan and
 * tilt, a reference, red, green and blue, and seven custom values.
 */
namespace BraleLio
{
    public class DMXArgs
    {
        public short mod;
        public short pin;
        public long dur;
        public short pan;
        public short tilt;
        public short reference;
        public short red;
        public short green;
        public short blue;
        public short cust2;
        public short cust3;
        public short cust4;
        public short cust5;
        public short cust6;
        public short cust7;
        public short cust8;

        public DMXArgs()
        {
            // Each of the sixteen fields, including the long dur, starts at -1, so a fresh
            // instance differs from any non-negative setting until a caller assigns it.
            mod = -1;
            pin = -1;
            dur = -1;
            pan = -1;
            tilt = -1;
            reference = -1;
            red = -1;
            green = -1;
            blue = -1;
            cust2 = -1;
            cust3 = -1;
            cust4 = -1;
            cust5 = -1;
            cust6 = -1;
            cust7 = -1;
            cust8 = -1;
        }
    }
}
