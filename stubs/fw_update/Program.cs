// Stand-in for the SQ816's command-line flash tool fw_update and a connected device.
// It simulates one device whose USB IDs are the placeholder vid/pid of src/App.config,
// and prints the lines that the parser in src/Program.cs ("Handle Tool Output") reads.
using System;
using System.IO;

namespace fw_update
{
    static class Program
    {
        const String DeviceVid = "0x1234", DevicePid = "0x5678";

        static Int32 Main(String[] args)
        {
            String vid = null, pid = null, file = null;
            Boolean ver = false;

            // arguments that are not known (an ExtraArgument) are skipped
            for (var i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "-ver": ver = true; break;
                    case "-vid": if (++i < args.Length) vid = args[i]; break;
                    case "-pid": if (++i < args.Length) pid = args[i]; break;
                    case "-ix": if (++i < args.Length) file = args[i]; break;
                }
            }

            var connected = String.Equals(vid, DeviceVid, StringComparison.OrdinalIgnoreCase) &&
                            String.Equals(pid, DevicePid, StringComparison.OrdinalIgnoreCase);

            if (ver)
            {
                Console.WriteLine("fw_update Version: 1.0.0");
                if (!connected)
                {
                    Console.WriteLine("U2IO BootLoader Version reading: FAILED.");
                    return 1;
                }

                Console.WriteLine("U2IO BootLoader Version reading: 50%");
                Console.WriteLine("U2IO BootLoader Version reading: DONE.");
                Console.WriteLine("BootLoader Version: 1.0.0");
                return 0;
            }

            if (!connected)
            {
                Console.WriteLine("U2IO flash erasing: FAILED.");
                return 1;
            }

            if (file == null || !File.Exists(file) || new FileInfo(file).Length == 0)
            {
                Console.WriteLine("Firmware file missing or empty: {0}", file);
                return 2;
            }

            Console.WriteLine("U2IO flash erasing: DONE.");
            ReadFirmware(file, "programming");
            ReadFirmware(file, "verifying");
            Console.WriteLine("Reset device");
            Console.WriteLine("Operation successfully completed.");
            return 0;
        }

        // reads the file in a few chunks, printing the share read so far after each
        static void ReadFirmware(String file, String operation)
        {
            using (var stream = File.OpenRead(file))
            {
                var buffer = new Byte[Math.Max(1, (stream.Length + 3) / 4)];
                Int64 read = 0;
                Int32 n;
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    read += n;
                    Console.WriteLine("U2IO flash {0}: {1}%", operation, read * 100 / stream.Length);
                }
            }

            Console.WriteLine("U2IO flash {0}: DONE.", operation);
        }
    }
}
