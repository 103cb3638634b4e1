/*
 * Reads commands from standard input, one per line, queues each on a device_thread and prints what
 * the thread reports through its events. The first word of a line must be the exact name of a
 * ThreadCommands member. Set commands also need a second word, which ParseValue turns into the
 * type of value that command carries. Input stops at end of stream, at dtsAbort (which is not
 * queued) or just after dtsDeviceShutDown is queued, and the device is then disposed.
 */
using System;
using System.Reflection;


namespace prospector_collimator_test
{
    class Program
    {
        // the value that a set command takes, boxed as BaseTask unboxes it; null when the text does not give one
        static object ParseValue(ThreadCommands command, string text)
        {
            byte b;
            uint u;

            // Shutter position and work mode take a byte (0 to 255), and the serial number takes
            // text. Every other set command that reaches here takes a uint, so "-5" fails here,
            // and "300" fails for a byte command.
            switch (command)
            {
                case ThreadCommands.dtsSetShutterWorkMode:
                case ThreadCommands.dtsSetShuttetPosition:
                    if (byte.TryParse(text, out b)) return b;
                    break;

                case ThreadCommands.dtsSetShutterSn:
                    if (text.Length <= 8) return text; // серийный номер шаттера - 8 символов.
                    break;

                default:
                    if (uint.TryParse(text, out u)) return u;
                    break;
            }
            return null;
        }

        public static void Main(string[] args)
        {
            device_thread device = new device_thread();

            device.DeviceConnectionChange += (s, e) => Console.WriteLine(e.connection_message ? "connected" : "disconnected");
            device.GetDeviceState += (s, e) =>
            {
                string line = "device state:";
                // Prints each public field of the state, found by reflection, as name=value.
                foreach (FieldInfo flag in typeof(TSyvatoDeviceState).GetFields()) line += " " + flag.Name + "=" + flag.GetValue(e.msg);
                Console.WriteLine(line);
            };
            device.ShutterGetId += (s, e) => Console.WriteLine("shutter id: " + e.msg);
            device.GetShutterState += (s, e) => Console.WriteLine("shutter state: work state " + e.msg.WorkState + ", end stop 1 " + e.msg.EndStop1 + ", end stop 2 " + e.msg.EndStop2 + ", cuvette " + e.msg.QuvetePresent);
            device.GetShutterTemperatures += (s, e) => Console.WriteLine("temperatures: tube case " + e.msg.TubeCase + ", detector case " + e.msg.DetectorCase);
            device.GetShutterPwm1 += (s, e) => Console.WriteLine("PWM 1: " + e.msg);
            device.GetShutterPwm2 += (s, e) => Console.WriteLine("PWM 2: " + e.msg);
            device.GetShutterTimeout += (s, e) => Console.WriteLine("timeout: " + e.msg);
            device.GetShutterSn += (s, e) => Console.WriteLine("serial number: " + e.msg);

            string input;

            while ((input = Console.ReadLine()) != null)
            {
                // Splitting on whitespace with empty entries dropped gives no words for a blank
                // line. Words after the second are ignored, so a serial number cannot hold spaces.
                string[] words = input.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);

                if (words.Length == 0) continue;

                // Given a string, Enum.IsDefined matches member names only and is case-sensitive,
                // so numbers and wrongly cased names are refused.
                if (!Enum.IsDefined(typeof(ThreadCommands), words[0]))
                {
                    Console.WriteLine("unknown command: " + words[0]);
                    continue;
                }

                DeviceThreadCommands cmd = new DeviceThreadCommands();
                cmd.commands = (ThreadCommands)Enum.Parse(typeof(ThreadCommands), words[0]);

                // Every command whose value lies from dtsSetShutterWorkMode to dtsSetShutterSn is
                // treated as needing a value, so this depends on the order of the enum's members.
                if (cmd.commands >= ThreadCommands.dtsSetShutterWorkMode && cmd.commands <= ThreadCommands.dtsSetShutterSn)
                {
                    if (words.Length > 1) cmd.data = ParseValue(cmd.commands, words[1]);

                    if (cmd.data == null)
                    {
                        Console.WriteLine(words[0] + " needs a value: " + (words.Length > 1 ? words[1] + " does not fit" : "none given"));
                        continue;
                    }
                }

                if (cmd.commands == ThreadCommands.dtsAbort) break;

                device.AddCommand(cmd);

                if (cmd.commands == ThreadCommands.dtsDeviceShutDown) break;
            }

            device.Dispose();
        }
    }
}
