// Stand-in for a PyroDigital firing panel on a serial port (a socat pty in tests and tries).
// Usage: PyroDigitalPanel PORT MODULE:PIN,PIN... [MODULE:PIN,...]   (decimal; "7:" = no pins loaded)
// For a status request [0x80|module, 0x00] of a module it has, it answers two bytes, pins 0-7
// then 8-15, a clear bit for a loaded pin; other modules stay silent. For each fire packet
// [0x80|module, 0x10|pin] it prints "FIRE mm pp" (the packet in hex); a fired pin is then empty.
using System;
using System.Collections.Generic;
using System.IO.Ports;

class PyroDigitalPanel
{
    static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: PyroDigitalPanel PORT MODULE:PIN,PIN... ...");
            return 2;
        }
        Dictionary<int, int> loaded = new Dictionary<int, int>();     // module -> loaded pin bits
        for (int i = 1; i < args.Length; i++)
        {
            string[] parts = args[i].Split(':');
            int bits = 0;
            if (parts.Length > 1)
                foreach (string pin in parts[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    bits |= 1 << int.Parse(pin);
            loaded[int.Parse(parts[0])] = bits;
        }

        SerialPort port = new SerialPort(args[0], 2400, Parity.None, 8, StopBits.One);
        port.Open();
        Console.WriteLine("READY");
        Console.Out.Flush();

        int first = port.ReadByte();
        while (first >= 0)
        {
            if ((first & 0x80) == 0)            // not an address byte: resynchronise
            {
                first = port.ReadByte();
                continue;
            }
            int second = port.ReadByte();
            if ((second & 0x80) != 0)           // a new address: the packet before it was cut short
            {
                first = second;
                continue;
            }
            int module = first & 0x7F;
            if (second == 0x00 && loaded.ContainsKey(module))
            {
                int raw = ~loaded[module];
                port.Write(new byte[] { (byte)raw, (byte)(raw >> 8) }, 0, 2);
            }
            else if ((second & 0xF0) == 0x10)
            {
                Console.WriteLine("FIRE {0:X2} {1:X2}", first, second);
                Console.Out.Flush();
                if (loaded.ContainsKey(module))
                    loaded[module] &= ~(1 << (second & 0x0F));
            }
            first = port.ReadByte();
        }
        return 0;
    }
}
