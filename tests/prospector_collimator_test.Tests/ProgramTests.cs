/*
 * Runs Main on four typed lines with the console redirected and checks the printed lines. The
 * value -5 fails uint parsing and is refused, while the other three commands give their reports in
 * order.
 */
using System;
using System.IO;
using System.Linq;
using FTD2XX_NET;
using Xunit;

namespace prospector_collimator_test.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void TypedCommandsAreRunAndTheirReportsPrinted()
        {
            SimulatedProspector.Plugged = true;
            SimulatedProspector.Timeout = 700;
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetIn(new StringReader("dtsGetShutterTimeout\ndtsSetShutterPwm2 4321\ndtsSetShutterPwm2 -5\ndtsGetShutterPwm2\n"));
            Console.SetOut(output);
            try
            {
                Program.Main(new string[0]);
            }
            finally
            {
                Console.SetOut(console);
            }

            string refused = "dtsSetShutterPwm2 needs a value: -5 does not fit";
            string[] lines = output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            // Only the presence of the refusal is checked, and it is left out of the ordered
            // comparison below.
            Assert.Contains(refused, lines);
            Assert.Equal(new[] { "connected", "timeout: 700", "PWM 2: 4321" }, lines.Where(line => line != refused));
        }
    }
}
