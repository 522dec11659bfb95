/*
 * Tests btc4149 end to end. Each test opens a Bench with simulated instruments, runs btc4149 once
 * per call, and checks its printed text, its exit code, the files it writes into the bench folder
 * or the requests a simulator logged. Settings stay in the running simulator between runs, so a
 * test sets a value in one run and reads it back in a later run. It does this by following the
 * option with "?", which prints "Instrument # n (BTC-4149)" and then "--long-name value". Expected
 * text uses "\n" line ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Threading;
using Xunit;

namespace BTC4149Tests
{
    /// <summary>
    /// One test a job of ../shared/jobs.md, run the way a user runs it.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// The Bluetooth address that the search test expects first in the device list. The
        /// connection tests use it to call that device without searching first.
        /// </summary>
        private const string PhoneX = "00:1a:7d:da:71:13";

        [Fact]
        public void StartWithoutArguments_ShowsEachInstrument_OrThatNoneIsFound()
        {
            using (Bench bench = new Bench())
            {
                string output = bench.Output();
                Assert.Contains("Example Instruments Co, BTC-4149 Control Utility\nVersion 1.0.0", output);
                Assert.Contains("Instrument #:      0\nModel:             BTC-4149\nSerial Number:     4149-0001\nFw Ver:            1.00\nBT Fw Ver:         7.3.1", output);
                Assert.Contains("/? or --help for usage information", output);
            }
            // With no instruments, PortList points at a path nobody listens on. btc4149 is still
            // expected to end with exit code 0 and report that it found none.
            using (Bench bench = new Bench(0))
            {
                Assert.Contains("No BTC-4149 Instruments Found", bench.Output("-l"));
            }
        }

        [Fact]
        public void Help_ListsVisibleOptions_AndBadValueNamesTheOption()
        {
            using (Bench bench = new Bench())
            {
                // Both help spellings are expected to exit with code 1. The hidden terminal option
                // must stay out of the help text.
                foreach (string helpOption in new[] { "--help", "/?" })
                {
                    (string help, int exitCode) = bench.Run(helpOption);
                    Assert.Equal(1, exitCode);
                    Assert.Contains("-as, --audio-source", help);
                    Assert.Contains("Audio source [USB|SPDIF]", help);
                    Assert.DoesNotContain("--bluetooth-terminal", help);
                }

                (string output, int badValueExitCode) = bench.Run("-as", "FOO");
                Assert.Equal(1, badValueExitCode);
                Assert.Contains("-as/--audio-source", output);
                Assert.Contains("--list", output);
            }
        }

        [Fact]
        public void ChooseInstrument_ByNumberOrSerial_OnlyThatOneIsActedOn()
        {
            using (Bench bench = new Bench(2))
            {
                // With two instruments, -# takes either the index or the serial. Here 1 chooses
                // the second instrument, and 4149-0001 chooses the first.
                bench.Output("-#", "1", "-ro", "SINK");
                bench.Output("-#", "4149-0001", "-as", "SPDIF");

                // With no -# given, a query is answered by every instrument. Each instrument shows
                // only the change aimed at it, and the other keeps its factory value.
                string output = bench.Output("-ro", "?", "-as", "?");
                Assert.Contains("Instrument # 0 (BTC-4149)\n--audio-source SPDIF", output);
                Assert.Contains("Instrument # 1 (BTC-4149)\n--audio-source USB", output);
                Assert.Contains("Instrument # 0 (BTC-4149)\n--role SOURCE", output);
                Assert.Contains("Instrument # 1 (BTC-4149)\n--role SINK", output);

                // An instrument number that is not connected is reported, yet the run still exits
                // with code 0, and nothing is changed. The SINK role set earlier on instrument 1
                // is still shown.
                Assert.Contains("ERROR: Specified instrument # 7 is not connected.", bench.Output("-#", "7", "-ro", "SOURCE"));
                Assert.Contains("--role SINK", bench.Output("-ro", "?"));
            }
        }

        [Fact]
        public void Identify_PrintsEachInstrumentsBlock()
        {
            using (Bench bench = new Bench(2))
            {
                string output = bench.Output("-i");
                Assert.Contains("Instrument #:      0\nModel:             BTC-4149\nSerial Number:     4149-0001", output);
                Assert.Contains("Instrument #:      1\nModel:             BTC-4149\nSerial Number:     4149-0002", output);
                // Splitting on a text that occurs n times gives n + 1 pieces. So 2 here means one
                // Bluetooth firmware line per instrument.
                Assert.Equal(2, output.Split("BT Fw Ver:         7.3.1").Length - 1);
            }
        }

        [Fact]
        public void List_ShowsEverySettingAndTheLists()
        {
            using (Bench bench = new Bench())
            {
                string output = bench.Output("-l");
                // Factory values in listing order. There are 16 setting lines, and profile-codec
                // appears once for each profile.
                Assert.Contains("Listing settings for Instrument # 0 (BTC-4149)\n--audio-source USB\n--bluetooth-name BTC-4149\n--bluetooth-address 00:1a:7d:49:00:01\n--role SOURCE\n"
                    + "--rear-panel-fs 48000\n--bluetooth-timeout 30\n--avrcp-volume 10\n--avrcp-raw-volume 80\n--hfp-volume 10\n--hfp-mic-gain 10\n--man-in-the-middle OFF\n"
                    + "--pair-pin 0000\n--hfp-sco-role MASTER\n--class-of-device 240404\n--profile-codec A2DP;SBC\n--profile-codec HFP;NARROW_BAND\n", output);
                Assert.Contains("Found 0 open connections.", output);
                Assert.Contains("Found 0 paired devices.", output);
            }
        }

        [Fact]
        public void Save_WritesHeaderAndOneLineASetting_AFileAnInstrument()
        {
            using (Bench bench = new Bench())
            {
                // A changed name proves that save writes the current values and not the factory
                // ones.
                bench.Output("-bn", "Bench Unit");
                bench.Output("-s", "saved.txt");
                string[] lines = File.ReadAllLines(Path.Combine(bench.Folder, "saved.txt"));
                Assert.StartsWith("//", lines[0]);
                Assert.Contains("// Instrument SN:   4149-0001", lines);
                Assert.Equal(new[] { "--audio-source USB", "--bluetooth-name Bench Unit", "--role SOURCE" }, lines.Where(line => !line.StartsWith("//")).Take(3));
                Assert.Equal("--profile-codec HFP;NARROW_BAND", lines.Last());
                // The listing has 16 setting lines. The read-only bluetooth-address is left out of
                // the saved file, which leaves 15.
                Assert.Equal(15, lines.Count(line => line.StartsWith("--")));
                Assert.DoesNotContain(lines, line => line.StartsWith("--bluetooth-address"));
            }
            using (Bench bench = new Bench(2))
            {
                // The settings subfolder is created by the test before the save. With two
                // instruments, the serial is put before the extension: all.txt becomes
                // all_4149-0001.txt and all_4149-0002.txt.
                Directory.CreateDirectory(Path.Combine(bench.Folder, "settings"));
                bench.Output("-s", "settings/all.txt");
                Assert.Contains("// Instrument SN:   4149-0001", File.ReadAllLines(Path.Combine(bench.Folder, "settings", "all_4149-0001.txt")));
                Assert.Contains("// Instrument SN:   4149-0002", File.ReadAllLines(Path.Combine(bench.Folder, "settings", "all_4149-0002.txt")));
            }
        }

        [Fact]
        public void Load_AppliesAudioSourceAndRoleOfASavedFile()
        {
            using (Bench bench = new Bench())
            {
                bench.Output("-as", "SPDIF", "-ro", "SINK");
                bench.Output("-s", "saved.txt");
                // Restoring factory values between the save and the load proves that the later
                // SINK comes from the file.
                bench.Output("-r");
                Assert.Contains("--role SOURCE", bench.Output("-ro", "?"));

                bench.Output("-o", "saved.txt");
                string output = bench.Output("-as", "?", "-ro", "?");
                Assert.Contains("--audio-source SPDIF", output);
                Assert.Contains("--role SINK", output);

                // A missing file is reported in the output, but Output still requires exit code 0.
                Assert.Contains("ERROR: unable to open file - missing.txt", bench.Output("-o", "missing.txt"));
            }
        }

        [Fact]
        public void RestoreFactoryDefaults_BringsTheFactoryValuesBack()
        {
            using (Bench bench = new Bench())
            {
                // One setting run changes two options at once. Both must return to their factory
                // values after -r.
                bench.Output("-av", "3", "-pc", "A2DP;APTX");
                bench.Output("-r");
                Assert.Contains("--avrcp-volume 10", bench.Output("-av", "?"));
                Assert.Contains("--profile-codec A2DP;SBC", bench.Output("-pc", "?"));
            }
        }

        [Fact]
        public void SaveDefaults_SettingsComeBackAfterRestart()
        {
            using (Bench bench = new Bench())
            {
                bench.Output("-ro", "SINK", "-pc", "A2DP;AAC");
                bench.Output("-sd");
                // The role is changed after saving defaults. After the simulator is killed and
                // restarted under the same serial, SINK shows that the saved defaults came back,
                // not the last value set.
                bench.Output("-ro", "SOURCE");
                bench.Stop(0);
                bench.Start("4149-0001");

                Assert.Contains("--role SINK", bench.Output("-ro", "?"));
                Assert.Contains("--profile-codec A2DP;AAC", bench.Output("-pc", "?"));
            }
        }

        [Fact]
        public void ScreenCapture_WritesABitmapOfWhatWasSet()
        {
            using (Bench bench = new Bench())
            {
                bench.Output("-av", "0");
                bench.Output("-sc", "quiet.bmp");
                bench.Output("-av", "15");
                bench.Output("-sc", "loud.bmp");

                byte[] quiet = File.ReadAllBytes(Path.Combine(bench.Folder, "quiet.bmp"));
                byte[] loud = File.ReadAllBytes(Path.Combine(bench.Folder, "loud.bmp"));
                // The checks follow the BMP header layout. Offset 2 holds the file size, offset 18
                // the width 128, offset 22 the height 64, and offset 28 the bit depth 1. Offset 10
                // holds where the pixel data starts.
                Assert.Equal("BM", Encoding.ASCII.GetString(loud, 0, 2));
                Assert.Equal(loud.Length, BitConverter.ToInt32(loud, 2));
                Assert.Equal(128, BitConverter.ToInt32(loud, 18));
                Assert.Equal(64, BitConverter.ToInt32(loud, 22));
                Assert.Equal(1, BitConverter.ToInt16(loud, 28));
                Assert.Equal(quiet.Length, loud.Length);
                int pixelOffset = BitConverter.ToInt32(loud, 10);
                // Counts the set bits in the pixel data. A volume of 15 must set more of them than
                // a volume of 0, and both files have the same size.
                Func<byte[], int> pixelsOn = bitmap => bitmap.Skip(pixelOffset).Sum(b => BitOperations.PopCount(b));
                Assert.True(pixelsOn(loud) > pixelsOn(quiet));

                (string output, int exitCode) = bench.Run("-sc", "missing/screen.bmp");
                Assert.Equal(255, exitCode);
                Assert.Contains("ERROR: ", output);
            }
        }

        [Theory]
        [InlineData("-as", "SPDIF", "--audio-source SPDIF")]
        [InlineData("-ro", "SINK", "--role SINK")]
        [InlineData("-bn", "Bench Unit", "--bluetooth-name Bench Unit")]
        [InlineData("-rs", "44100", "--rear-panel-fs 44100")]
        [InlineData("-to", "60", "--bluetooth-timeout 60")]
        [InlineData("-av", "15", "--avrcp-volume 15")]
        [InlineData("-ar", "127", "--avrcp-raw-volume 127")]
        [InlineData("-hv", "0", "--hfp-volume 0")]
        [InlineData("-hg", "7", "--hfp-mic-gain 7")]
        [InlineData("-mm", "ON", "--man-in-the-middle ON")]
        [InlineData("-pp", "1234", "--pair-pin 1234")]
        [InlineData("-hr", "slave", "--hfp-sco-role SLAVE")]
        [InlineData("-cd", "200408", "--class-of-device 200408")]
        public void SetSetting_QueryShowsTheNewValue(string option, string value, string shown)
        {
            using (Bench bench = new Bench())
            {
                bench.Output(option, value);
                Assert.Contains("Instrument # 0 (BTC-4149)\n" + shown + "\n", bench.Output(option, "?"));
            }
        }

        [Fact]
        public void BluetoothAddress_QueryWithColons_SettingRefused()
        {
            using (Bench bench = new Bench())
            {
                Assert.Contains("--bluetooth-address 00:1a:7d:49:00:01", bench.Output("-ba", "?"));
                // The address can be queried, with colons, but setting it is refused with an
                // error, and the exit code is still 0.
                Assert.Contains("ERROR: --bluetooth-address is read-only.", bench.Output("-ba", "11:22:33:44:55:66"));
            }
        }

        [Fact]
        public void ProfileCodec_SetForEachProfile_QueryListsBoth()
        {
            using (Bench bench = new Bench())
            {
                // The codec is kept per profile, so setting the HFP codec leaves the A2DP one in
                // place.
                bench.Output("-pc", "A2DP;APTX");
                bench.Output("-pc", "HFP;WIDE_BAND");
                string output = bench.Output("-pc", "?");
                Assert.Contains("--profile-codec A2DP;APTX\n--profile-codec HFP;WIDE_BAND\n", output);
            }
        }

        [Fact]
        public void Search_ListsTheDevicesNearby()
        {
            using (Bench bench = new Bench())
            {
                // The search finds three devices. The two shown must appear in this order, one
                // "address | name" line each.
                string output = bench.Output("-q", "1");
                Assert.Contains("Found 3 Bluetooth devices.", output);
                Assert.Contains(PhoneX + " | Phone X\na4:c3:f0:85:1e:22 | Car Kit\n", output);
                Assert.Contains("Bluetooth device search finished.", output);
            }
        }

        [Fact]
        public void Call_ByNameOrAddress_OpensTheConnection()
        {
            using (Bench bench = new Bench())
            {
                // Calling by name needs a search in the same run. Calling by address works without
                // one, and both calls leave two connections open.
                Assert.Contains("SUCCESS - Bluetooth connection open.", bench.Output("-q", "1", "-c", "Phone X;A2DP"));
                Assert.Contains("SUCCESS - Bluetooth connection open.", bench.Output("-c", "a4:c3:f0:85:1e:22;HFP"));
                Assert.Contains("Found 2 open connection(s):", bench.Output("-lc"));
            }
        }

        [Fact]
        public void ListConnections_ShowsAddressProfileCodecAndRate()
        {
            using (Bench bench = new Bench())
            {
                // The HFP codec set beforehand is what the connection reports, with a rate of
                // 16000. A query on -lc gives the same listing as -lc alone.
                bench.Output("-pc", "HFP;WIDE_BAND");
                bench.Output("-c", PhoneX + ";HFP");
                Assert.Contains(PhoneX + " | HFP     | WIDE_BAND   | 16000", bench.Output("-lc"));
                Assert.Contains("Found 1 open connection(s):", bench.Output("-lc", "?"));
            }
        }

        [Fact]
        public void Disconnect_ClosesAllConnections()
        {
            using (Bench bench = new Bench())
            {
                bench.Output("-c", PhoneX + ";A2DP");
                Assert.Contains("Closing all open connections.\nComplete.", bench.Output("-d"));
                Assert.Contains("Found 0 open connections.", bench.Output("-lc"));
            }
        }

        [Fact]
        public void ListPaired_ShowsAddressLinkKeyAndName_AndLinkKeyMatches()
        {
            using (Bench bench = new Bench())
            {
                bench.Output("-c", PhoneX + ";A2DP");
                // A paired row is "address | link key | name". The key must be 32 lowercase hex
                // digits, and -lk with the address must print that same key.
                string row = bench.Output("-lp").Split('\n').Single(line => line.StartsWith(PhoneX));
                string[] columns = row.Split(" | ");
                Assert.Matches("^[0-9a-f]{32}$", columns[1]);
                Assert.Equal("Phone X", columns[2]);

                Assert.Contains("--link-key " + columns[1], bench.Output("-lk", PhoneX));
            }
        }

        [Fact]
        public void ClearPaired_EmptiesThePairedList()
        {
            using (Bench bench = new Bench())
            {
                bench.Output("-c", PhoneX + ";A2DP");
                bench.Output("-cp");
                Assert.Contains("Found 0 paired devices.", bench.Output("-lp"));
            }
        }

        [Fact]
        public void Rssi_OfTheOpenConnection_OrMinus127()
        {
            using (Bench bench = new Bench())
            {
                // With no connection open, the RSSI level is -127. With one open, it is -48.
                Assert.Contains("--rssi-level -127", bench.Output("-rl"));
                bench.Output("-c", PhoneX + ";A2DP");
                Assert.Contains("--rssi-level -48", bench.Output("-rl"));
            }
        }

        [Fact]
        public void AudioPaths_ReachTheInstrument()
        {
            using (Bench bench = new Bench())
            {
                bench.Output("-aa", "ON", "-ha", "OFF");
                // The simulator log is collected in the background, so the check waits until both
                // audio path requests have arrived instead of reading the log once.
                Bench.WaitUntil(() => bench.Log(0).Contains("MSG_SET_A2DP_AUDIO_STATE ON") && bench.Log(0).Contains("MSG_SET_HFP_AUDIO_STATE OFF"));
            }
        }

        [Fact]
        public void ResetBluetoothRadio_ClosesConnections()
        {
            using (Bench bench = new Bench())
            {
                bench.Output("-c", PhoneX + ";A2DP");
                bench.Output("-br");
                // Resetting the radio drops the open connection. The request must appear in the
                // simulator's log.
                Assert.Contains("Found 0 open connections.", bench.Output("-lc"));
                Assert.Contains("MSG_RESET_BT_RADIO", bench.Log(0));
            }
        }

        [Fact]
        public void BluetoothTerminal_TypedLineGetsTheModulesAnswer_ControlCLeaves()
        {
            using (Bench bench = new Bench())
            {
                // The script command gives btc4149 a pseudo-terminal. -q silences script's own
                // messages, -e passes on btc4149's exit code, and /dev/null throws away the
                // typescript.
                ProcessStartInfo start = new ProcessStartInfo("script") { RedirectStandardInput = true, RedirectStandardOutput = true };
                foreach (string arg in new[] { "-q", "-e", "-c", "exec '" + Bench.Btc4149Path + "' -t", "/dev/null" })
                {
                    start.ArgumentList.Add(arg);
                }
                start.Environment["PTD_SERIAL_PORTS"] = bench.PortList;
                using (Process terminal = Process.Start(start))
                {
                    StringBuilder screen = Bench.CollectOutput(terminal);
                    Bench.WaitUntil(() => Bench.Text(screen).Contains("Press Control-C to exit terminal mode."));
                    Thread.Sleep(500); // the prompt comes just before btc4149 starts reading keys
                    terminal.StandardInput.Write("AT\r");
                    terminal.StandardInput.Flush();
                    Bench.WaitUntil(() => Bench.Text(screen).Contains("AT\nOK\n"));
                    // Sends the Control-C character. btc4149 must then leave with exit code 0 and
                    // turn terminal mode off on the instrument.
                    terminal.StandardInput.Write("\u0003");
                    terminal.StandardInput.Flush();

                    Assert.True(terminal.WaitForExit(30000));
                    Assert.Equal(0, terminal.ExitCode);
                    Bench.WaitUntil(() => Bench.Text(screen).Contains("Disconnecting from Bluetooth terminal."));
                    Bench.WaitUntil(() => bench.Log(0).Contains("MSG_SET_BT_TERMINAL_MODE OFF"));
                }
            }
        }

        [Fact]
        public void BluetoothUpdate_EntersUpdateMode_AndNamesThePort()
        {
            using (Bench bench = new Bench())
            {
                string output = bench.Output("-bu");
                // With one instrument, PortList is exactly that instrument's port path, which
                // btc4149 must name after entering update mode.
                Assert.Contains("Entering Bluetooth module firmware update mode.\nBluetooth module is on: " + bench.PortList, output);
                Assert.Contains("MSG_SET_BT_TERMINAL_MODE UPDATE", bench.Log(0));
            }
        }

        [Fact]
        public void BluetoothFile_SendsEachLineToTheModule()
        {
            using (Bench bench = new Bench())
            {
                File.WriteAllLines(Path.Combine(bench.Folder, "cmds.txt"), new[] { "SET BT NAME=Bench", "WRITE" });
                string output = bench.Output("-tf", "cmds.txt");
                // Each file line is sent as a command and answered OK. The role query afterwards
                // shows the instrument's settings still work after the module commands.
                Assert.Contains("Command ->SET BT NAME=Bench\nResponse ->OK\n\nCommand ->WRITE\nResponse ->OK\nDisconnecting from Bluetooth terminal.", output);
                Assert.Contains("--role SOURCE", bench.Output("-ro", "?"));
            }
        }

        [Fact]
        public void QueryOnOptionsWithoutOne_SaysSo()
        {
            using (Bench bench = new Bench())
            {
                (string output, int exitCode) = bench.Run("-d", "?", "-cp", "?", "-q", "?");
                Assert.Equal(3, output.Split("This option does not support query.").Length - 1);
                Assert.Equal(255, exitCode);
                Assert.DoesNotContain("Closing all open connections.", output);
            }
        }
    }
}
