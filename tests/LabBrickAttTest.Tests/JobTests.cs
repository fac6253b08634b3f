/*
 * Tests start the built program with dotnet in the test output folder, pass it command-line
 * switches, and check either its printed text or the per-device state files the attenuator library
 * keeps in that folder. Run gathers standard output and can end the process early once a marker
 * line appears. Fresh turns a number into a loopback address 127.0.0.n and deletes that address's
 * live and saved state files, so the device starts from its defaults. ReadChannels splits the -r
 * output on the per-channel header. The last test drives the wrapper class in-process instead of
 * through the program.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using LDATest;
using Xunit;

namespace LabBrickAttTest.Tests
{
    /// <summary>
    /// The program runs as its users run it, in the output folder that holds the attenuator
    /// library's stand-in; each test works on a loopback device of its own.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Text from the program's usage banner; finding it in the output shows the help was
        /// printed.
        /// </summary>
        private const string Help = "Teldenex Attenuator Demonstration";

        /// <summary>Runs the program; with until, stops it after the first line that holds it.</summary>
        private static string Run(string[] args, string? until = null)
        {
            // The program runs from the test output folder, where it finds the library and where
            // the state files are written.
            var start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardOutput = true,
            };
            // ArgumentList passes each item as its own argument, so values such as 2450.5 reach
            // the program unchanged.
            start.ArgumentList.Add("LabBrickAttTest.dll");
            foreach (var arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            using var program = Process.Start(start)!;
            var output = new StringBuilder();
            // Reads until end of stream, which comes when the program exits or is killed.
            for (string? line; (line = program.StandardOutput.ReadLine()) != null;)
            {
                output.AppendLine(line);
                if (until != null && line.Contains(until))
                {
                    // Without -b the program can keep printing, as in the watch test; the line
                    // holding the marker has already been added to the output.
                    program.Kill();
                    break;
                }
            }
            // Waits whether the process ended on its own or was killed, so the process has
            // finished before the output is returned.
            program.WaitForExit();
            return output.ToString();
        }

        /// <summary>The address of device n, with no state left from an earlier run.</summary>
        private static string Fresh(int n)
        {
            // n must be 1 to 255 to give a usable address; for example, 3 gives 127.0.0.3.
            var ip = "127.0.0." + n;
            // File.Delete does nothing when the file is absent, so the first run against an
            // address does not fail.
            File.Delete(StateFile(ip));
            File.Delete(StateFile(ip, "-saved"));
            return ip;
        }

        /// <summary>The stand-in's file of a device's live (or, with -saved, saved) state.</summary>
        private static string StateFile(string ip, string suffix = "") =>
            Path.Combine(AppContext.BaseDirectory, $"LDA-{ip}{suffix}.txt");

        /// <summary>The -r output of a device, split so that element n is channel n's block.</summary>
        private static string[] ReadChannels(string ip) =>
            Run(["-d", ip, "-r", "-b"]).Split("Parameters for device");

        [Fact]
        public void BadSwitchesPrintTheHelpAndEnd()
        {
            var unknown = Run(["-x"]);
            Assert.Contains(Help, unknown);
            Assert.DoesNotContain("Lab Brick Multi Attenuator", unknown);

            // A switch that needs a value but gets none is expected to bring back the help before
            // any connection line is printed.
            var noValue = Run(["-d", Fresh(2), "-a"]);
            Assert.Contains(Help, noValue);
            Assert.DoesNotContain("Device Connection", noValue);

            // With a first value of 3, the -t switch is expected to print the help, unlike the 1
            // and 2 used in the ramp test.
            Assert.Contains(Help, Run(["-d", "127.0.0.2", "-t", "3", "500", "-b"]));
        }

        /// <summary>
        /// The cases are, in order: too few parts, too many parts, an octet over 255, an empty
        /// part, and a leading sign.
        /// </summary>
        [Theory]
        [InlineData("1.2.3")]
        [InlineData("1.2.3.4.5")]
        [InlineData("256.1.1.1")]
        [InlineData("1..2.3")]
        [InlineData("+1.2.3.4")]
        public void InvalidAddressesAreRefused(string ip)
        {
            var output = Run(["-d", ip, "-b"]);
            Assert.Contains("Invalid IP Address", output);
            Assert.Contains("No valid IP address given", output);
        }

        [Fact]
        public void AValidAddressWithNoDeviceFailsToConnect()
        {
            // A leading zero still passes address validation, so the failure comes from the
            // connection, not from parsing.
            var output = Run(["-d", "010.0.0.1", "-b"]);
            Assert.DoesNotContain("Invalid IP Address", output);
            Assert.Contains("Device Connection Error: 010.0.0.1", output);
        }

        [Fact]
        public void ConnectPrintsModelAndSerialUnlessQuiet()
        {
            var ip = Fresh(3);
            var output = Run(["-d", ip, "-b"]);
            Assert.Contains($"Device Connection Success: {ip}", output);
            Assert.Contains($"Device {ip} is an LDA-SIM4", output);
            Assert.Contains("Device has serial number ", output);

            // -q hides the model, serial number and channel count but keeps the connection line.
            var quiet = Run(["-d", ip, "-q", "-r", "-b"]);
            Assert.Contains($"Device Connection Success: {ip}", quiet);
            Assert.DoesNotContain("is an", quiet);
            Assert.DoesNotContain("serial number", quiet);
            Assert.DoesNotContain("Channels", quiet);
        }

        [Fact]
        public void ReadShowsRangesAndEveryChannel()
        {
            var ip = Fresh(4);
            var output = Run(["-d", ip, "-r", "-b"]);
            Assert.Contains("Device has 4 Channels", output);
            Assert.Contains("Minimum Attenuation = 0.00 db", output);
            Assert.Contains("Maximum Attenuation = 63.00 db", output);
            Assert.Contains("Minimum Frequency = 100.00 Mhz", output);
            Assert.Contains("Maximum Frequency = 6000.00 Mhz", output);
            // Index 0 holds the text before the first header, so four channels give five parts and
            // channel n sits at index n.
            var channels = output.Split("Parameters for device");
            Assert.Equal(5, channels.Length);
            for (var chan = 1; chan <= 4; chan++)
            {
                Assert.StartsWith($" {ip} channel {chan}", channels[chan]);
                Assert.Contains("Ramp End Level = 63.00 db", channels[chan]);
                Assert.Contains("Second Phase Ramp Attenuation Step Size = 0.50 db", channels[chan]);
                Assert.Contains("Ramp Hold Time = 1 ms", channels[chan]);
            }
            Assert.DoesNotContain("Error", output);

            // Rewriting the live state with a channel count of 1 makes the device report a single
            // channel, whose output has no per-channel header.
            File.WriteAllText(StateFile(ip), "channels 1\n");
            var single = Run(["-d", ip, "-r", "-b"]);
            Assert.Contains("Single Channel Device", single);
            Assert.DoesNotContain("Parameters for device", single);
            Assert.Contains("First Phase Ramp Dwell Time = 1000 ms", single);
        }

        [Fact]
        public void AttenuationIsSetOnTheChannelGiven()
        {
            var ip = Fresh(5);
            // Without -c the value goes to channel 1, as the read below shows 1.50 db there.
            Run(["-d", ip, "-a", "1.5", "-b"]);
            Assert.Contains("Setting the attenuation for channel 3 to 12.50 db", Run(["-d", ip, "-c", "3", "-a", "12.5", "-b"]));
            var channels = ReadChannels(ip);
            Assert.Contains("Attenuation = 1.50 db", channels[1]);
            Assert.Contains("Attenuation = 0.00 db", channels[2]);
            Assert.Contains("Attenuation = 12.50 db", channels[3]);
            Assert.Contains("Attenuation = 0.00 db", channels[4]);

            // 70 db is above the 63 db maximum, so the library returns status 1.
            Assert.Contains("*** Error: LDA API returned status = 1, STATUS_ERROR ***", Run(["-d", ip, "-a", "70", "-b"]));
        }

        [Fact]
        public void WorkingFrequencyIsClampedToTheRange()
        {
            var ip = Fresh(6);
            // 7000 MHz is above the 6000 MHz maximum and is clamped to it. Likewise 50 MHz is
            // raised to the 100 MHz minimum below.
            Assert.Contains("of 7000.00 Mhz too high", Run(["-d", ip, "-f", "7000", "-b"]));
            var set = Run(["-d", ip, "-c", "2", "-f", "2450.5", "-b"]);
            Assert.DoesNotContain("too", set);
            Assert.Contains("channel 2 to 2450.50 Mhz", set);
            var channels = ReadChannels(ip);
            Assert.Contains("Working Frequency = 6000.00 Mhz", channels[1]);
            Assert.Contains("Working Frequency = 2450.50 Mhz", channels[2]);

            Assert.Contains("of 50.00 Mhz too low", Run(["-d", ip, "-f", "50", "-b"]));
            Assert.Contains("Working Frequency = 100.00 Mhz", ReadChannels(ip)[1]);
        }

        [Fact]
        public void RampParametersAreSet()
        {
            var ip = Fresh(7);
            // -i and -t take a phase, 1 or 2, followed by a value. With no -c every setting lands
            // on channel 1 only, so channel 2 keeps its start level of 0.
            Run(["-d", ip, "-s", "3", "-e", "40", "-i", "1", "1.5", "-i", "2", "2", "-t", "1", "50", "-t", "2", "60", "-w", "7", "-h", "8", "-b"]);
            var channels = ReadChannels(ip);
            Assert.Contains("Ramp Start Level = 3.00 db", channels[1]);
            Assert.Contains("Ramp End Level = 40.00 db", channels[1]);
            Assert.Contains("First Phase Ramp Attenuation Step Size = 1.50 db", channels[1]);
            Assert.Contains("Second Phase Ramp Attenuation Step Size = 2.00 db", channels[1]);
            Assert.Contains("First Phase Ramp Dwell Time = 50 ms", channels[1]);
            Assert.Contains("Second Phase Ramp Dwell Time = 60 ms", channels[1]);
            Assert.Contains("Ramp Idle Time = 7 ms", channels[1]);
            Assert.Contains("Ramp Hold Time = 8 ms", channels[1]);
            Assert.Contains("Ramp Start Level = 0.00 db", channels[2]);
        }

        [Theory]
        [InlineData(8, "5", 0, 0, 0, 1)]
        [InlineData(9, "18", 1, 1, 1, 1)]
        [InlineData(10, "0", 1, 0, 0, 0)]
        public void RampModeBitsSetTheRampFlags(int device, string mode, int up, int continuous, int bidirectional, int running)
        {
            var ip = Fresh(device);
            // Mode 1 is applied first so that each case starts from the same flags before the mode
            // under test is set.
            Run(["-d", ip, "-g", "1", "-b"]);
            Run(["-d", ip, "-g", mode, "-b"]);
            // State lines have the form name.channel value. The surrounding newlines keep a match
            // from landing inside a longer name or value.
            var state = File.ReadAllText(StateFile(ip));
            Assert.Contains($"\nrampup.1 {up}\n", state);
            Assert.Contains($"\nrampcontinuous.1 {continuous}\n", state);
            Assert.Contains($"\nrampbidirectional.1 {bidirectional}\n", state);
            Assert.Contains($"\nramprunning.1 {running}\n", state);
        }

        [Fact]
        public void SavedSettingsAreWhatTheDeviceStartsWith()
        {
            var ip = Fresh(11);
            // -y stores the current settings, 20 db, as the saved state. The next run changes only
            // the live state to 30 db, and deleting the live file makes the device start again
            // from the saved 20 db.
            Run(["-d", ip, "-a", "20", "-y", "-b"]);
            Run(["-d", ip, "-a", "30", "-b"]);
            File.Delete(StateFile(ip));
            Assert.Contains("Attenuation = 20.00 db", ReadChannels(ip)[1]);
        }

        [Fact]
        public void WatchReadsEveryChannel()
        {
            var ip = Fresh(12);
            Run(["-d", ip, "-c", "4", "-a", "2", "-b"]);
            // With no read or set switch the program keeps polling; Run stops at the first line
            // naming channel 4, after channels 1 to 3 have printed.
            var output = Run(["-d", ip, "-q"], "channel 4");
            Assert.Contains($"Attenuation = 0.00 db for device {ip}, channel 1", output);
            Assert.Contains($"Attenuation = 0.00 db for device {ip}, channel 3", output);
            Assert.Contains($"Attenuation = 2.00 db for device {ip}, channel 4", output);
        }

        [Fact]
        public void WrapperSetsAndReadsTheDevice()
        {
            var ip = Fresh(20);
            // The wrapper is used in-process and shares the same state files as the program.
            var lda = new LDAEthWrapper();
            lda.SetTestMode(false);
            Assert.NotEqual(0, lda.InitDevice("10.0.0.1"));
            Assert.Equal(0, lda.InitDevice(ip));

            Assert.Equal(0, lda.SetAttenuationInDb(ip, 31.5f));
            // 31.5 db reads back as 630, so attenuation is counted in 0.05 db steps; 200 is 10 db
            // and 100 is 5 db.
            Assert.Equal(630, lda.GetAttenuation(ip));
            Assert.Equal(0, lda.SetAttenuation(ip, 200));
            // Each channel keeps its own attenuation: channel 2 holds 100 while channel 1 keeps
            // 200.
            Assert.Equal(0, lda.SetChannel(ip, 2));
            Assert.Equal(0, lda.SetAttenuation(ip, 100));
            Assert.Equal(100, lda.GetAttenuation(ip));
            Assert.Equal(0, lda.SetChannel(ip, 1));
            Assert.Equal(200, lda.GetAttenuation(ip));

            // 24500 matches the 2450.50 MHz the program printed earlier, so frequency is in 100
            // kHz units. 70000, or 7000 MHz, is refused with status 1 and leaves 24500 in place.
            Assert.Equal(0, lda.SetWorkingFrequency(ip, 24500));
            Assert.Equal(1, lda.SetWorkingFrequency(ip, 70000));
            LDAEthWrapper.fnLDA_GetWorkingFrequency(ip, out var frequency);
            Assert.Equal(24500, frequency);

            var version = lda.GetDLLVersion();
            // The high byte is the major number and the low byte the minor, so 0x0105 would give
            // "1.5".
            Assert.StartsWith($"{version >> 8}.{version & 0xff}", LDAEthWrapper.fnLDA_LibVersion());
            // The trailing newline ensures the whole serial number matches, not just a prefix of a
            // longer one.
            Assert.Contains($"serial number {lda.GetSerialNumber(ip)}\n", Run(["-d", ip, "-b"]));

            // Once the device is closed, a set returns 1 and a get returns -1.
            Assert.Equal(0, lda.CloseDevice(ip));
            Assert.Equal(1, lda.SetAttenuation(ip, 100));
            Assert.Equal(-1, lda.GetAttenuation(ip));
        }
    }
}
