/*
 * Drives a command-line tool through a Bench helper and checks its option rules by the text it
 * prints and its exit code. Output returns only the printed text, while Run also returns the exit
 * code. Each test opens its own Bench in a using block, and values set by one call are still there
 * for later calls on the same Bench. Most tests send refused values, query with "?" to show the
 * defaults stayed, then set boundary values and read them back.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace BTC4149Tests
{
    /// <summary>
    /// The rules, branches and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Counts non-overlapping occurrences as the number of pieces minus one: "aXbXc" split on
        /// "X" gives 3 pieces, so 2; text without the part gives 1 piece, so 0.
        /// </summary>
        private static int CountOf(string text, string part)
        {
            return text.Split(part).Length - 1;
        }

        [Fact]
        public void RangeChecks_RefuseWithTheValidRange_AndAcceptTheBounds()
        {
            using (Bench bench = new Bench())
            {
                // Each message names the long option, the refused value and the inclusive range,
                // with the range on a second line.
                Assert.Contains("Value: 500 for option: --bluetooth-timeout is out of range for BTC-4149\nValid range is: [0 120]", bench.Output("-to", "500"));
                Assert.Contains("Value: 128 for option: --avrcp-raw-volume is out of range for BTC-4149\nValid range is: [0 127]", bench.Output("-ar", "128"));
                Assert.Contains("Value: -1 for option: --hfp-mic-gain is out of range for BTC-4149\nValid range is: [0 15]", bench.Output("-hg", "-1"));
                Assert.Contains("ERROR: 22050 is not a supported sample rate.", bench.Output("-rs", "22050"));
                // Both outputs are joined so that a count of 2 shows each of 0 and 49 was refused,
                // one on each side of the range.
                Assert.Equal(2, CountOf(bench.Output("-q", "0") + bench.Output("-q", "49"), "ERROR - query timeout must be in the range [1-48]."));

                // Querying after the refusals shows that a refused value leaves the stored default
                // in place.
                string unchanged = bench.Output("-to", "?", "-ar", "?", "-hg", "?", "-rs", "?");
                Assert.Contains("--bluetooth-timeout 30", unchanged);
                Assert.Contains("--avrcp-raw-volume 80", unchanged);
                Assert.Contains("--hfp-mic-gain 10", unchanged);
                Assert.Contains("--rear-panel-fs 48000", unchanged);

                // The upper bound 120 and the lower bound 0 are accepted, which shows the ranges
                // are inclusive.
                bench.Output("-to", "120", "-hv", "0");
                Assert.Contains("--bluetooth-timeout 120", bench.Output("-to", "?"));
                Assert.Contains("--hfp-volume 0", bench.Output("-hv", "?"));
            }
        }

        [Fact]
        public void ProfileCodec_OnlyPairsOfTheProfileAreSet()
        {
            using (Bench bench = new Bench())
            {
                (string output, int exitCode) = bench.Run("-pc", "HFP;SBC");
                // An unknown pair fails with exit code 1, not just a printed error.
                Assert.Contains("ERROR: Invalid profile and codec pair.", output);
                Assert.Equal(1, exitCode);
                Assert.Contains("ERROR: Invalid profile and codec pair.", bench.Run("-pc", "A2DP;WIDE_BAND").Output);
                Assert.Contains("ERROR: Invalid profile specified.", bench.Run("-pc", "FOO;SBC").Output);
                Assert.Contains("ERROR: Invalid codec specified.", bench.Run("-pc", "A2DP;FOO").Output);
                Assert.Contains("ERROR: The --profile-codec option requires 2 parameters.", bench.Output("-pc", "A2DP"));

                // The query prints one line per profile, A2DP before HFP, each with the pair's
                // current codec.
                Assert.Contains("--profile-codec A2DP;SBC\n--profile-codec HFP;NARROW_BAND\n", bench.Output("-pc", "?"));
                // Lowercase input is accepted and read back in uppercase.
                bench.Output("-pc", "a2dp;aptxhd");
                Assert.Contains("--profile-codec A2DP;APTXHD", bench.Output("-pc", "?"));
            }
        }

        [Fact]
        public void Call_ChecksNameAddressProfileAndParameterCount()
        {
            using (Bench bench = new Bench())
            {
                // Sets the query timeout to 1, the lowest value its range check allows, before the
                // calls that look up devices.
                bench.Output("-q", "1");
                Assert.Contains("ERROR: Unable to find device with specified friendly name.", bench.Run("-c", "Nobody;A2DP").Output);
                // A five-part address is not taken as an address and fails the same way as an
                // unknown name.
                Assert.Contains("ERROR: Unable to find device with specified friendly name.", bench.Run("-c", "00:1a:7d:da:71;A2DP").Output);
                Assert.Contains("ERROR: Invalid profile specified.", bench.Run("-c", "Phone X;FOO").Output);
                Assert.Contains("ERROR: The --call option requires 2 parameters.", bench.Output("-c", "Phone X"));

                (string output, int exitCode) = bench.Run("-c", "11:22:33:44:55:66;A2DP");
                // A well-formed address that finds no device gives exit code 1 and leaves no open
                // connection.
                Assert.Contains("FAILURE - Unable to open Bluetooth connection.", output);
                Assert.Equal(1, exitCode);
                Assert.Contains("Found 0 open connections.", bench.Output("-lc"));

                // The friendly name matches regardless of case, and the profile is accepted in
                // lowercase.
                Assert.Contains("SUCCESS - Bluetooth connection open.", bench.Output("-c", "PHONE X;hsp"));
                Assert.Contains("HSP", bench.Output("-lc"));
            }
        }

        [Fact]
        public void TextValues_AddressNamePinCodAndScoRoleChecks()
        {
            using (Bench bench = new Bench())
            {
                // Both a short address and one with non-hex digits are refused.
                Assert.Contains("Invalid Bluetooth address.", bench.Output("-lk", "00:1a:7d:da:71"));
                Assert.Contains("Invalid Bluetooth address.", bench.Output("-lk", "00:1a:7d:da:71:zz"));
                Assert.Contains("--link-key 00000000000000000000000000000000", bench.Output("-lk", "00:1A:7D:DA:71:13"));

                // 32 characters is the longest accepted name, so one more character is refused.
                string longestName = new string('n', 32);
                Assert.Contains("ERROR - Max friendly name length is 32 characters.", bench.Output("-bn", longestName + "x"));
                Assert.Contains("ERROR - Pin must be 4 characters.", bench.Output("-pp", "12345"));
                // Five characters are refused, since exactly six are required.
                Assert.Contains("ERROR - COD must be 6 characters.", bench.Output("-cd", "24040"));
                Assert.Contains("ERROR - Invalid hfp sco role parameter.", bench.Output("-hr", "foo"));
                string unchanged = bench.Output("-bn", "?", "-pp", "?", "-cd", "?", "-hr", "?");
                Assert.Contains("--bluetooth-name BTC-4149", unchanged);
                Assert.Contains("--pair-pin 0000", unchanged);
                Assert.Contains("--class-of-device 240404", unchanged);
                Assert.Contains("--hfp-sco-role MASTER", unchanged);

                // The longest name and a mixed-case role are both taken, and the role reads back
                // as SLAVE.
                bench.Output("-bn", longestName, "-hr", "Slave");
                // The trailing newline shows the stored name is exactly the 32 characters, with
                // nothing appended.
                Assert.Contains("--bluetooth-name " + longestName + "\n", bench.Output("-bn", "?"));
                Assert.Contains("--hfp-sco-role SLAVE", bench.Output("-hr", "?"));
            }
        }

        [Fact]
        public void FileLoad_SkipsCommentsAndUndeclaredOptions_RefusesBadValues()
        {
            using (Bench bench = new Bench())
            {
                // The file mixes a comment line, options the load accepts and options it passes
                // over.
                File.WriteAllLines(Path.Combine(bench.Folder, "mine.txt"), new[]
                {
                    "// written by hand", "--bluetooth-name Bench Unit", "--pair-pin 9999", "--role SINK", "--rear-panel-fs 44100", "--profile-codec A2DP;APTX"
                });
                Assert.DoesNotContain("ERROR", bench.Output("-o", "mine.txt"));
                string loaded = bench.Output("-ro", "?", "-bn", "?", "-pp", "?");
                Assert.Contains("--role SINK", loaded);
                // The name and pin lines were passed over without an error, so their defaults
                // stay.
                Assert.Contains("--bluetooth-name BTC-4149", loaded);
                Assert.Contains("--pair-pin 0000", loaded);

                File.WriteAllLines(Path.Combine(bench.Folder, "bad.txt"), new[] { "--audio-source SPDIF", "--role FOO" });
                // The failure names the file that held the invalid line.
                Assert.Contains("ERROR: File load failed because invalid option(s) were found in file: bad.txt", bench.Output("-o", "bad.txt"));
                // The valid line in the same file was not applied either, so a failed load changes
                // nothing.
                Assert.Contains("--audio-source USB", bench.Output("-as", "?"));
            }
        }

        [Fact]
        public void SingleInstrumentCommands_RefusedWithTwo_UnlessOneIsChosen()
        {
            // Built with 2, the bench answers as if two instruments are connected.
            using (Bench bench = new Bench(2))
            {
                Assert.Contains("ERROR - this command only works if there is 1 instrument connected.", bench.Output("-sc", "screen.bmp"));
                // The refused screenshot leaves no file behind.
                Assert.False(File.Exists(Path.Combine(bench.Folder, "screen.bmp")));

                string output = bench.Run("-q", "1", "-lc", "-rl", "-bn", "Two", "-c", "Phone X;A2DP").Output;
                // All five options are refused, including the query timeout and the call.
                Assert.Equal(5, CountOf(output, "ERROR - this command can only be run on one instrument at a time."));
                // The call was refused before any device search began.
                Assert.DoesNotContain("Searching for Bluetooth devices.", output);

                // Choosing instrument 1 with -# lets a single-instrument command run.
                Assert.Contains("--rssi-level -127", bench.Output("-#", "1", "-rl"));
                bench.Output("-#", "1", "-bn", "Two");
                // A query with no instrument chosen prints a header per instrument, and instrument
                // 1 shows the name set just before.
                Assert.Contains("Instrument # 1 (BTC-4149)\n--bluetooth-name Two", bench.Output("-bn", "?"));
            }
        }

        [Fact]
        public void Parsing_LongNamesWork_BadOrMissingValuesAreRefused()
        {
            using (Bench bench = new Bench())
            {
                // Long option names set the same values as the short forms.
                bench.Output("--role", "SINK", "--bluetooth-timeout", "45");
                string output = bench.Output("--role", "?", "--bluetooth-timeout", "?");
                Assert.Contains("--role SINK", output);
                Assert.Contains("--bluetooth-timeout 45", output);

                (string badNumber, int badNumberExitCode) = bench.Run("-to", "abc");
                Assert.Equal(1, badNumberExitCode);
                // A non-numeric value fails with exit code 1, and the message names both forms of
                // the option.
                Assert.Contains("-to/--bluetooth-timeout", badNumber);
                (string missing, int missingExitCode) = bench.Run("-ro", "SOURCE", "-s");
                Assert.Equal(1, missingExitCode);
                // The missing argument for -s fails the whole command.
                Assert.Contains("-s/--save", missing);
                // The role from the failed command was not applied, so SINK from earlier in this
                // test stays.
                Assert.Contains("--role SINK", bench.Output("-ro", "?"));
                Assert.Equal(1, bench.Run("-ro", "1").ExitCode);
            }
        }
    }
}
