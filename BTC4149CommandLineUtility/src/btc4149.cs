using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Runtime.InteropServices;

using System.Globalization;
using System.Threading;

using System.IO.Ports;

using System.Collections.Generic;

using CommandLine;
using CommandLine.Text;

using BTC4149DotNetInterface;
using PtdCommonDotNet;

namespace BTC4149CommandLineUtility
{
    /// <summary>
    /// Command-line front end for BTC-4149 instruments. All work happens in the constructor: detect
    /// instruments, parse the arguments, run the requested options in a fixed order, then close
    /// every open serial port.
    /// </summary>
    public class btc4149
    {
        /// <summary>
        /// Maps a setting to its long option name for messages. Any setting passed to
        /// QueryConnectedInstrumentsAndPrintValue or the Print*Support helpers needs an entry here,
        /// or the lookup throws KeyNotFoundException.
        /// </summary>
        private Dictionary<BTC4149Setting, string> _settingToLongNameMap;

        /// <summary>
        /// Keyed by InstrumentConnectionNumber. The values are BTC4149Control objects stored as
        /// object, so every use casts them back. Looking up a number that is not a key throws
        /// KeyNotFoundException.
        /// </summary>
        private Dictionary<int, object> _instrumentNumberToControlInterfaceMap;

        /// <summary>
        /// Source of the command list, the per-setting command lookup, and the setting and value
        /// validity checks used throughout.
        /// </summary>
        private BTC4149InstrumentCommandCollection _Btc4149InstrumentCmdCollection;

         //instrument
        private List<BTC4149InstrumentCommandInfo> _BTC4149InstrumentCommandList;

        //instrument list of instruments specified on the command line
        private List<int> _userSpecifiedInstrumentNumberList;

        // instrument list of instruments discovered on startup
        private List<PtdInstrumentInfo> _connectedInstrumentList;  /* All connected BTC4149's */

        // Instruments list. Contains an interface to all supported instruments that are connected.
        private List<IBTC4149DotNetInterface> _Btc4149InstrumentList = new List<IBTC4149DotNetInterface>();

        /// <summary>
        /// Set the first time the banner is printed, so PrintCLIVersionInfo prints it at most once
        /// per run.
        /// </summary>
        private bool _cliVersionInfoDisplayed;

        /// <summary>
        /// Stays null when the assembly has no informational version attribute. The banner then
        /// prints "Version " with nothing after it.
        /// </summary>
        private string CLIVersionString;


        /// <summary>
        /// The resolver must be registered before any type from CommandLine or the instrument
        /// libraries is needed. AssemblyResolve only fires for loads attempted after registration.
        /// </summary>
        static void Main(string[] args)
        {
            // Fires only when normal probing fails. The simple name of the requested assembly
            // picks a resource, e.g. a request for "CommandLine, Version=..." looks up
            // "BTC4149CommandLineUtility.Resources.CommandLine.dll".
            AppDomain.CurrentDomain.AssemblyResolve += delegate(Object sender, ResolveEventArgs eventArgs)
            {
            // Expand this file name to be your CommandLine.dll file name. Namespace is optional
                String resourceName = "BTC4149CommandLineUtility.Resources." +
                   new AssemblyName(eventArgs.Name).Name + ".dll";
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    // Returning null tells the runtime this handler cannot supply the assembly, so
                    // the load fails as it would without the handler.
                    if (stream == null)
                    {
                        return null;
                    }
                    // The resource is copied into a byte array the size of the stream and loaded
                    // from that array, so the loaded assembly has no file location.
                    Byte[] assemblyData = new Byte[stream.Length];
                    stream.Read(assemblyData, 0, assemblyData.Length);
                    return Assembly.Load(assemblyData);
                }

            };

            // Invariant culture makes number and date text independent of the user's regional
            // settings. This covers the float range messages, the ToUpper in processNewHfpScoRole
            // and the date written into saved files.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

            try
            {
            // Any exception that escapes the constructor ends the process with exit code -1 and a
            // generic message. The exception text is not shown.
            new btc4149(args);
            }
            catch (Exception )
            {      
                Console.WriteLine("ERROR: btc4149 exited unexpectedly.");
                Environment.Exit(-1);
            }

        } // End Main()

        /// <summary>
        /// Builds the table behind _settingToLongNameMap. Each entry pairs a setting with the long
        /// option name printed in messages about that setting.
        /// </summary>
        private Dictionary<BTC4149Setting, string> buildSettingToLongNameMap(AllOptions options)
        {
            Dictionary<BTC4149Setting, string> localCopy = new Dictionary<BTC4149Setting, string>()
                {   { BTC4149Setting.SETTING_DATA_REAR_PANEL_SOURCE, "--audio-source"},
                    { BTC4149Setting.SETTING_BT_ADDRESS, "--bluetooth-address"},
                    { BTC4149Setting.SETTING_BT_FRIENDLY_NAME, "--bluetooth-name"},
                    { BTC4149Setting.SETTING_BT_ROLE, "--role"},
                    { BTC4149Setting.SETTING_REAR_PANEL_SAMPLE_RATE, "--rear-panel-fs"},
                    { BTC4149Setting.SETTING_BT_COMMAND_TIMEOUT, "--bluetooth-timeout"},
                    { BTC4149Setting.SETTING_AVRCP_VOLUME, "--avrcp-volume"},
                    { BTC4149Setting.SETTING_RAW_AVRCP_VOLUME, "--avrcp-raw-volume"},
                    { BTC4149Setting.SETTING_HFP_VOLUME, "--hfp-volume"},
                    { BTC4149Setting.SETTING_HFP_MIC_GAIN, "--hfp-mic-gain"},
                    { BTC4149Setting.SETTING_MITM_STATE, "--man-in-the-middle"},
                    { BTC4149Setting.SETTING_BT_PAIR_PIN, "--pair-pin"},
                    { BTC4149Setting.SETTING_HFP_SCO_ROLE, "--hfp-sco-role"},
                    { BTC4149Setting.SETTING_BT_COD, "--class-of-device"}
                }; // End Dictionary Options

            return localCopy;
        } // End

        /// <summary>
        /// Order matters. The command list and name map must exist before any option runs.
        /// Detection must finish before parsing so handlers see the instrument list. Every path
        /// that reaches the end closes the ports of detected instruments.
        /// </summary>
        public btc4149(string[] args)
        {
            // Get Version Number from Assembly
            var informationalVersion = (AssemblyInformationalVersionAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false).FirstOrDefault();
            // The attribute may be absent, in which case CLIVersionString stays null.
            if (informationalVersion != null)
            {
                CLIVersionString = informationalVersion.InformationalVersion;
            }

            _Btc4149InstrumentCmdCollection = new BTC4149InstrumentCommandCollection();

            // Initialize _instrument
            _BTC4149InstrumentCommandList = _Btc4149InstrumentCmdCollection.GetBTC4149InstrumentCommandList();
              
            // Initialize Lists
            _userSpecifiedInstrumentNumberList = new List<int>();

            // Initialize Options Parser Settings
            var options = new AllOptions();
            
            var parser = new CommandLineParser(new CommandLineParserSettings(Console.Out));    //override default output of Console.Error

            // Built before any option runs because the error and "not supported" paths look up
            // option names in it.
            _settingToLongNameMap = buildSettingToLongNameMap(options);

            // Check for the first connected instrument
            try
            {
                // Each detection result carries a serial port, a connection number, a model type
                // and identity strings used later for selection and file names.
                PtdInstrumentDetector detector = new PtdInstrumentDetector();
                _connectedInstrumentList = detector.ScanForPtdInstruments(InstrumentType.BTC_4149);

                // Create map so we can look up the correct interface later
                _instrumentNumberToControlInterfaceMap = new Dictionary<int, object>();

                // add all supported connected instruments to the instrument list
                foreach (PtdInstrumentInfo dev in _connectedInstrumentList)
                {
                    // Only BTC_4149 results get a control object, a list entry and a map entry.
                    // Any other result has its serial port closed so it is released.
                    if (dev.ModelTypeEnum == InstrumentType.BTC_4149)
                    {
                        // create instance of BTC4149Control
                        BTC4149Control thisInstrumentControl4149 = new BTC4149Control(dev.InstrumentSerialPort, dev.InstrumentConnectionNumber);
                        // The list keeps detection order while the map is keyed by connection
                        // number. Code elsewhere indexes the list with a connection number, which
                        // assumes the n-th added instrument has connection number n. A duplicate
                        // connection number makes the map Add below throw, which lands in the
                        // catch.
                        _Btc4149InstrumentList.Add(thisInstrumentControl4149);

                        // add it to the numbered map
                        _instrumentNumberToControlInterfaceMap.Add(dev.InstrumentConnectionNumber, thisInstrumentControl4149);

                    }
                    else
                    {
                        dev.InstrumentSerialPort.Close();
                    }
                } // endforeach (PtdInstrumentInfo dev in _connectedInstrumentList)
            }
            catch (Exception )
            {
                // Any failure during detection or control construction, including a duplicate
                // connection number, exits with -1 before the arguments are parsed.
                Console.WriteLine("ERROR: Unable to communicate with instrument.");
                Console.WriteLine("       Instrument may need to be rebooted.");
                Environment.Exit(-1);
            } // end try {} catch {}

            // Parse Options
            if (!parser.ParseArguments(args, options))
            {
                // A parse failure exits with 1, distinct from the -1 used for detection failure.
                // The parser has already printed its own message to standard output.
                Environment.Exit(1);
                return;
            }

            // Print Information after Init
            if (_Btc4149InstrumentList.Count <= 0)
            {
                // With no instruments, no option is processed even when arguments are given. Only
                // the banner, a notice and the help hint are printed.
                PrintCLIVersionInfo();
                Console.WriteLine("No BTC-4149 Instruments Found");
                PrintHelpUsageLine();
            }
            else if(args.Length == 0)
            {
                // With instruments and no arguments, each instrument's identity and BT module
                // firmware version are printed. The ports are closed afterwards.
                PrintCLIVersionInfo();
                foreach (IBTC4149DotNetInterface thisInstInterface in _Btc4149InstrumentList)
                {
                    PtdInstrumentInfo instInfo = thisInstInterface.getInstrumentInfo();
                    displayBtc4149InstrumentInfoOnConsole(instInfo);
                }

                PrintHelpUsageLine();

                foreach (IBTC4149DotNetInterface thisInstInterface in _Btc4149InstrumentList)
                {
                    SerialPort instSerialPort = thisInstInterface.GetInstrumentSerialPort();
                    // The null and IsOpen checks let the close loops run safely even when a port
                    // was never opened or was already closed.
                    if (instSerialPort != null && instSerialPort.IsOpen == true)
                    {
                        instSerialPort.Close();
                    }
                }
            } // end if no arguments given
            else
            {
                // Process Options
                if( _Btc4149InstrumentList.Count >= 1 )
                {
                    try
                    {
                        // An exception from any option stops the remaining options, prints its
                        // message, sets exit code -1 and closes the ports.
                        ProcessCommandLineOptions(options);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("ERROR: " + ex.Message);
                        // ExitCode is set instead of calling Exit, so the close loops still run
                        // and the process ends normally with -1.
                        Environment.ExitCode = -1;
                        foreach (IBTC4149DotNetInterface thisInstInterface in _Btc4149InstrumentList)
                        {
                            SerialPort instSerialPort = thisInstInterface.GetInstrumentSerialPort();
                            if (instSerialPort != null && instSerialPort.IsOpen == true)
                            {
                                instSerialPort.Close();
                            }
                        }

                    } // end try {} catch {}
                } // end if( _Btc4149InstrumentList.Count >= 1 )'

                // Runs after both success and failure. Ports the catch already closed are skipped
                // by the IsOpen check.
                foreach (IBTC4149DotNetInterface thisInstInterface in _Btc4149InstrumentList)
                {
                    SerialPort instSerialPort = thisInstInterface.GetInstrumentSerialPort();
                    if (instSerialPort != null && instSerialPort.IsOpen == true)
                    {
                        instSerialPort.Close();
                    }
                }

            } // End Print Information after Init
        } // End btc4149()

        /// <summary>
        /// Asks the instrument for its BT module firmware version. The connection number must be a
        /// key in the control map.
        /// </summary>
        private void displayBtModuleFwVerOnConsole(PtdInstrumentInfo instInfo)
        {
            BTC4149Control tempInst = (BTC4149Control)_instrumentNumberToControlInterfaceMap[instInfo.InstrumentConnectionNumber];

            string BtModuleVersion = tempInst.GetBtModuleFwVerString();

            Console.WriteLine("BT Fw Ver:         " + BtModuleVersion );
        }

        /// <summary>
        /// Prints the detection info first, then the firmware version, which needs a round trip to
        /// the instrument.
        /// </summary>
        private void displayBtc4149InstrumentInfoOnConsole(PtdInstrumentInfo instInfo)
        {
            instInfo.DisplayInfoOnConsole();
            displayBtModuleFwVerOnConsole(instInfo);
        }

        /// <summary>
        /// Runs options in a fixed order: instrument selection, save, load, identify, list, factory
        /// restore, power-on save, screen capture, then the Bluetooth options. Save runs before
        /// load, so giving both saves the settings as they were before the file was applied. Each
        /// later option is set when a value was given, or queried when its short name is in the
        /// query list.
        /// </summary>
        private void ProcessCommandLineOptions(AllOptions options)
        {
            // Query is included in the options.  The list will be checked after evaluating all of the preceeding options.
            // It will be determined if new settings need to be queried or not at that point.
            List<string> shortNameQueryList = options.GetShortNameQueryList();

            // Proces specific instrument number
            if (!string.IsNullOrEmpty(options.SpecificInstrumentNumberString))
            {
                // Instrument selection has been enabled
                int instrumentNumberAsInt = GetInstrumentNumberFromString(options.SpecificInstrumentNumberString);
                bool isNumberValid = false;

                // Check to see if -n has been specified which never has a specific instrument number from command line
                // so if -n has been specified then nothing else needs to be checked because this option applies to all supported instruments
                if (!isNumberValid)
                {
                    // A string is accepted only if some connected instrument reports that
                    // connection number. The -1 that GetInstrumentNumberFromString returns for no
                    // match is rejected unless an instrument reports -1.
                    foreach (IBTC4149DotNetInterface thisInstInterface in _Btc4149InstrumentList)
                    {
                        PtdInstrumentInfo instInfo = thisInstInterface.getInstrumentInfo();
                        if (instrumentNumberAsInt == instInfo.InstrumentConnectionNumber)
                        {
                            isNumberValid = true;
                            break;
                        } // End if
                    } // End foreach
                } // End if(!isNumberValid)
                

                if (isNumberValid)
                {
                    // This is the only place the list is filled, and it runs once, so the list
                    // holds zero or one entry. Handlers that read element [0] depend on that.
                    _userSpecifiedInstrumentNumberList.Add(instrumentNumberAsInt);
                    
                } 
                else
                {
                    Console.WriteLine("ERROR: Specified instrument # " + options.SpecificInstrumentNumberString + " is not connected.");
                    // An unknown instrument stops all option processing. The exit code is left as
                    // it was.
                    return;
                } // End if/else
            } // End if()

            // Check for save filename
            if (!string.IsNullOrEmpty(options.SaveFilename) )
            {
                // User has provided a save file name
                SaveCurrentSettingsToFile(options.SaveFilename);
            } // End

            // Check for open filename
            if( !string.IsNullOrEmpty(options.OpenFilename) )
            {
                // User has provided a load file name
                LoadSettingsFromFile(options.OpenFilename);
            } // End

            // Identify Instrument
            if (options.IdentifyConnectedInstruments)
            {
                // Identification covers every connected instrument regardless of any selection.
                foreach (IBTC4149DotNetInterface thisInstInterface in _Btc4149InstrumentList)
                {
                    PtdInstrumentInfo instInfo = thisInstInterface.getInstrumentInfo();
                    displayBtc4149InstrumentInfoOnConsole(instInfo);
                }
            }

            // List Current Settings
            if (options.ListCurrentSettings)
            {
                // With a selected instrument only that instrument is listed; otherwise every
                // instrument is listed.
                if ( _userSpecifiedInstrumentNumberList.Count > 0)
                {
                    // Only query specific connected instruments
                    foreach (int instrumentNumber in _userSpecifiedInstrumentNumberList)
                    {
                        PtdInstrumentInfo instInfo = _Btc4149InstrumentList[instrumentNumber].getInstrumentInfo();
                        ListSettingsForInstrument(instInfo);
                    }
                }
                else
                {
                    // Query all connected instruments
                    foreach (IBTC4149DotNetInterface thisInstInterface in _Btc4149InstrumentList)
                    {
                        PtdInstrumentInfo instInfo = thisInstInterface.getInstrumentInfo();
                        ListSettingsForInstrument(instInfo);
                    }
                } // end if/else specific instruments
            } // End

            // Restore Factory Defaults
            if (options.RestoreFactoryDefaults)
            {
                // The selection list never holds more than one entry, so only element [0] is used.
                if ( _userSpecifiedInstrumentNumberList.Count >= 1 )
                {
                    // user specified exactly 1 instrument.  Note what if user specifies 2 or more?
                    int instrumentNumber = _userSpecifiedInstrumentNumberList[0];

                    InstrumentType instrumentType = _Btc4149InstrumentList[instrumentNumber].getInstrumentInfo().ModelTypeEnum;
                    if (instrumentType == InstrumentType.BTC_4149)
                    {
                        ((BTC4149Control)_instrumentNumberToControlInterfaceMap[instrumentNumber]).RestoreFactoryDefaults();
                    }

                }
                else
                {
                    // Query all connected instruments
                    foreach (IBTC4149DotNetInterface thisInstInterface in _Btc4149InstrumentList)
                    {
                        // check Instrument type and call the instruments' Command
                        PtdInstrumentInfo instInfo = thisInstInterface.getInstrumentInfo();
                        // The map is keyed by connection number, not by the loop position.
                        int instrumentNumberKey = instInfo.InstrumentConnectionNumber;

                        InstrumentType instrumentType = instInfo.ModelTypeEnum;
                        if (instrumentType == InstrumentType.BTC_4149)
                        {
                            ((BTC4149Control)_instrumentNumberToControlInterfaceMap[instrumentNumberKey]).RestoreFactoryDefaults();
                        }
                    } // end foreach ...
                } // End if/else
            } // End if(options.RestoreFactoryDefaults)

            //Save Current Settings as Power-On Defaults
            if (options.SaveCurrentSettingsAsPowerOnDefaults)
            {
                // Same selection rule as factory restore: the one selected instrument, or every
                // BTC_4149 when none is selected.
                if (_userSpecifiedInstrumentNumberList.Count >= 1)
                {
                    // user specified exactly 1 instrument.  Note what if user specifies 2 or more?
                    int instrumentNumber = _userSpecifiedInstrumentNumberList[0];

                    InstrumentType instrumentType = _Btc4149InstrumentList[instrumentNumber].getInstrumentInfo().ModelTypeEnum;
                    if (instrumentType == InstrumentType.BTC_4149)
                    {
                        ((BTC4149Control)_instrumentNumberToControlInterfaceMap[instrumentNumber]).SaveCurrentSettingsAsPowerOnDefaults();
                    }
                }
                else
                {
                    // Query all connected instruments
                    foreach (IBTC4149DotNetInterface thisInstInterface in _Btc4149InstrumentList)
                    {
                        // check Instrument type and call the instruments' Command
                        PtdInstrumentInfo instInfo = thisInstInterface.getInstrumentInfo();
                        int instrumentNumberKey = instInfo.InstrumentConnectionNumber;

                        InstrumentType instrumentType = instInfo.ModelTypeEnum;
                        if (instrumentType == InstrumentType.BTC_4149)
                        {
                            ((BTC4149Control)_instrumentNumberToControlInterfaceMap[instrumentNumberKey]).SaveCurrentSettingsAsPowerOnDefaults();
                        }
                    } // end foreach ...
                } // End if/else
            } // End if(options.SaveCurrentSettingsAsPowerOnDefaults)

            // Screen capture to file
            if( !string.IsNullOrEmpty(options.CaptureScreenToFile))
            {
                // capture and save screen info
                CaptureScreenToFile(options.CaptureScreenToFile, 0); // only works on instrument 0, first instrument that is connected
            }

            // Process Query
            // Query: in the range [1-48]
            if (options.Query != null)
            {
                // Query was checked for null above, so this is the value the user gave.
                int timeout = options.Query.GetValueOrDefault();
                // The accepted range is 1 to 48 inclusive. For example, 48 runs a scan, while 0 or
                // 49 prints an error and leaves the exit code unchanged.
                if( timeout >= 1 && timeout <= 48 )
                {
                    processBluetoothQuery(timeout);  
                }
                else
                {
                    Console.WriteLine("ERROR - query timeout must be in the range [1-48].");
                }
            }
            else if(shortNameQueryList.Contains("q") )
            {
                // A "q" given with no value counts as a query, which this option does not support.
                PrintOptionDoesNotSupportQuery();
            } // end if/else

            // Process Call
            if (options.Call != null)
            {
                // --call takes exactly two values: a device, given as an address or a friendly
                // name, then a profile name.
                if (options.Call.Count == 2)
                {
                    processCallCommand(options.Call);
                }
                else
                {
                    Console.WriteLine("ERROR: The --call option requires 2 parameters.");
                }
            }
            else if(shortNameQueryList.Contains("c"))
            {
                PrintOptionDoesNotSupportQuery();
            } // end if/else

            // Process List-Connections
            if (options.ListConnections)
            {
                // Listing connections only reads, so a query of "lc" below does the same listing.
                processCallQuery();
            }
            else if (shortNameQueryList.Contains("lc"))
            {
                processCallQuery();
            }

            // Process Disconnect
            if (options.Disconnect)
            {
                // With no selection this closes connections on every BTC_4149.
                closeAllOpenBluetoothConnections();
            }
            else if (shortNameQueryList.Contains("d"))
            {
                PrintOptionDoesNotSupportQuery();
            }

            // Process Audio Source
            if (options.AudioSource != RearPanelDataSourceEnum.SETTING_INVALID)
            {
                // SETTING_INVALID marks "not given", so that value can never be sent as a setting.
                processNewDataSource(options.AudioSource);
            }
            else if (shortNameQueryList.Contains("as") ) // the "as" option is special - the user cannot actually specify it unless they are querying the value
            {
                QueryConnectedInstrumentsAndPrintValue(BTC4149Setting.SETTING_DATA_REAR_PANEL_SOURCE);
            } // end if/else

            // Process Bluetooth Terminal Mode
            if (options.BluetoothTerminalMode)
            {
                // Terminal mode blocks here until the user presses Ctrl-C, so the options after it
                // wait until then.
                runBluetoothTerminal();
            }
            else  if(shortNameQueryList.Contains("t"))
            {
                PrintOptionDoesNotSupportQuery();
            } // end if/else

            // Process Bluetooth Update Mode
            if (options.BluetoothUpdate)
            {
                // Update mode only switches the instrument over and prints its port name; it does
                // not wait for the update.
                configureForBluetoothModuleFirmwareUpdate();
            }
            else  if(shortNameQueryList.Contains("bu"))
            {
                PrintOptionDoesNotSupportQuery();
            } // end if/else

            // Process Bluetooth File
            if (!string.IsNullOrEmpty(options.BluetoothFile))
            {
                processNewBluetoothFile(options.BluetoothFile);
            }
            else if (shortNameQueryList.Contains("tf"))
            {
                PrintOptionDoesNotSupportQuery();
            }

            // Process Bluetooth Address Query
            if (!string.IsNullOrEmpty(options.BluetoothAddress))
            {
                // The address is read-only. Giving a value only prints an error, and the exit code
                // is left unchanged.
                Console.WriteLine("ERROR: --bluetooth-address is read-only.");
            }
            else if(shortNameQueryList.Contains("ba") )
            {
                QueryConnectedInstrumentsAndPrintValue(BTC4149Setting.SETTING_BT_ADDRESS);
            } // end if/else

            // Process Bluetooth Role
            if (options.BtRole != BluetoothRole.Invalid)
            {
                // BluetoothRole.Invalid marks "not given".
                processNewBluetoothRole(options.BtRole);
            }
            else if (shortNameQueryList.Contains("ro") ) // the "ro" option is special - the user cannot actually specify it unless they are querying the value
            {
                QueryConnectedInstrumentsAndPrintValue(BTC4149Setting.SETTING_BT_ROLE);
            } // end if/else

            // Start Profile/Codec
            if (options.ProfileCodec != null)
            {
                // Expects exactly two values: a profile name, then a codec name.
                if (options.ProfileCodec.Count == 2)
                {
                    bool isProfileCodecValid = true;

                    string profileString = options.ProfileCodec[0];
                    BluetoothProfile profile = BluetoothProfile.Invalid;

                    string codecString = options.ProfileCodec[1];
                    BluetoothCodec codec = BluetoothCodec.Invalid;

                    // Names are matched ignoring case, e.g. "a2dp" parses as A2DP. Enum.TryParse
                    // also accepts numeric strings such as "0".
                    if (!Enum.TryParse<BluetoothProfile>(profileString, true, out profile))
                    {
                        Console.WriteLine("ERROR: Invalid profile specified.");
                        isProfileCodecValid = false;
                    }

                    // The codec is parsed only after the profile parsed, so at most one parse
                    // error is printed.
                    if (isProfileCodecValid && !Enum.TryParse<BluetoothCodec>(codecString, true, out codec))
                    {
                        Console.WriteLine("ERROR: Invalid codec specified.");
                        isProfileCodecValid = false;
                    }

                    // A2DP accepts SBC, APTX, APTXHD, AAC and MP3. HFP accepts NARROW_BAND and
                    // WIDE_BAND. Profiles other than these two get no pairing check here.
                    if (BluetoothProfile.A2DP == profile)
                    {
                        bool isCodecValidForA2dp = false;
                        if (BluetoothCodec.SBC == codec)
                        {
                            isCodecValidForA2dp = true;
                        }
                        else if (BluetoothCodec.APTX == codec)
                        {
                            isCodecValidForA2dp = true;
                        }
                        else if (BluetoothCodec.APTXHD == codec)
                        {
                            isCodecValidForA2dp = true;
                        }
                        else if (BluetoothCodec.AAC == codec) 
                        {
                            isCodecValidForA2dp = true;
                        }
                        else if (BluetoothCodec.MP3 == codec) 
                        {
                            isCodecValidForA2dp = true;
                        }

                        if (!isCodecValidForA2dp)
                        {
                            isProfileCodecValid = false;
                            Console.WriteLine("ERROR: Invalid profile and codec pair.");
                        }
                    }
                    else if (BluetoothProfile.HFP == profile)
                    {
                        bool isCodecValidForHfp = false;
                        if (BluetoothCodec.NARROW_BAND == codec)
                        {
                            isCodecValidForHfp = true;
                        }
                        else if (BluetoothCodec.WIDE_BAND == codec)
                        {
                            isCodecValidForHfp = true;
                        }
                        if (!isCodecValidForHfp)
                        {
                            isProfileCodecValid = false;
                            Console.WriteLine("ERROR: Invalid profile and codec pair.");
                        }
                    }


                    // Process Profile & Codec, only if the inputs were valid
                    if (isProfileCodecValid)
                    {
                        processProfileCodecCommand(profile, codec);
                    }
                    else
                    {
                        // Exit code 1 marks the rejected input, and nothing is sent to any
                        // instrument.
                        Environment.ExitCode = 1;
                    }
                }
                else
                {
                    // A wrong value count prints an error but leaves the exit code unchanged.
                    Console.WriteLine("ERROR: The --profile-codec option requires 2 parameters.");
                }
            }
            else if (shortNameQueryList.Contains("pc") ) 
            {
                // A "pc" query lists the stored profile/codec pairs of the selected instrument, or
                // of all instruments when none is selected.
                queryProfileCodecListAndDisplayToConsole();
            } // end if/else

            // Process BT Friendly Name Query
            if(!string.IsNullOrEmpty(options.BluetoothName))
            {
                processNewBluetoothName(options.BluetoothName);
            }
            else if (shortNameQueryList.Contains("bn"))
            {
                QueryConnectedInstrumentsAndPrintValue(BTC4149Setting.SETTING_BT_FRIENDLY_NAME);
            } // end if/else

            // Process Paired List
            if (options.GetPairedListFlag)
            {
                // The paired list is read-only, so a query of "lp" below does the same listing.
                queryPairedDevicesAndPrintToConsole();
            }
            else if (shortNameQueryList.Contains("lp"))
            {
                queryPairedDevicesAndPrintToConsole();
            } // end if/else

            // Process Clear Pair List
            if( options.ClearPairedListFlag)
            {
                // With no selection this clears the pair list on every instrument.
                clearPairList();
            }
            else if(shortNameQueryList.Contains("cp") ) 
            {
                PrintOptionDoesNotSupportQuery();
            }

            // Process A2DP Audio Enable/Disable
            if (options.SetA2dpAudioState != OnOffEnum.SETTING_INVALID)
            {
                // OnOffEnum.SETTING_INVALID marks "not given".
                processNewA2dpAudioState(options.SetA2dpAudioState);
            }
            else if(shortNameQueryList.Contains("aa"))
            {
                PrintOptionDoesNotSupportQuery();
            }
 
            // Process Hfp Audio Enable/Disable
            if (options.SetHfpAudioState != OnOffEnum.SETTING_INVALID)
            {
                processNewHfpAudioState(options.SetHfpAudioState);
            }
            else if (shortNameQueryList.Contains("ha"))
            {
                PrintOptionDoesNotSupportQuery();
            }

            // Process Bluetooth Radio Reset
            if (options.ResetBluetooth)
            {
                // With no selection every instrument's Bluetooth radio is reset.
                resetBluetoothRadio();
            }
            else if (shortNameQueryList.Contains("br"))
            {
                PrintOptionDoesNotSupportQuery();
            }

            // Process New Fs
            if (options.RearPanelFs != null)
            {
                SampleRateEnum newSampleRate = SampleRateEnum.Invalid;
                // Only 44100 and 48000 are accepted. Any other rate prints an error inside
                // convertFsIntoFsEnum, and nothing is sent.
                if (convertFsIntoFsEnum(options.RearPanelFs.GetValueOrDefault(), out newSampleRate))
                {
                    processNewRearPanelFs(newSampleRate);
                }
            }
            else if (shortNameQueryList.Contains("rs"))
            {
                QueryConnectedInstrumentsAndPrintValue(BTC4149Setting.SETTING_REAR_PANEL_SAMPLE_RATE);
            } // end if/else

            // Numeric settings go through rangeCheckValue in their handler, which prints its own
            // message when a value is refused.
            if (options.BluetoothCommandTimeout != null)
            {
                processNewBluetoothCommandTimeout(options.BluetoothCommandTimeout.Value);
            }
            else if (shortNameQueryList.Contains("to"))
            {
                QueryConnectedInstrumentsAndPrintValue(BTC4149Setting.SETTING_BT_COMMAND_TIMEOUT);
            } // end if/else

            if (options.AvrcpVolume != null)
            {
                processNewAvrcpVolume(options.AvrcpVolume.Value);
            }
            else if (shortNameQueryList.Contains("av"))
            {
                QueryConnectedInstrumentsAndPrintValue(BTC4149Setting.SETTING_AVRCP_VOLUME);
            } // end if/else


            if (options.AvrcpRawVolume != null)
            {
                processNewAvrcpRawVolume(options.AvrcpRawVolume.Value);
            }
            else if (shortNameQueryList.Contains("ar"))
            {
                QueryConnectedInstrumentsAndPrintValue(BTC4149Setting.SETTING_RAW_AVRCP_VOLUME);
            } // end if/else


            if (options.HfpVolume != null)
            {
                processNewHfpVolume(options.HfpVolume.Value);
            }
            else if (shortNameQueryList.Contains("hv"))
            {
                QueryConnectedInstrumentsAndPrintValue(BTC4149Setting.SETTING_HFP_VOLUME);
            } // end if/else

            if (options.HfpMicGain != null)
            {
                processNewHfpMicGain(options.HfpMicGain.Value);
            }
            else if (shortNameQueryList.Contains("hg"))
            {
                QueryConnectedInstrumentsAndPrintValue(BTC4149Setting.SETTING_HFP_MIC_GAIN);
            } // end if/else

            if (options.MitmState != OnOffEnum.SETTING_INVALID)
            {
                processNewMitmState(options.MitmState);
            }
            else if (shortNameQueryList.Contains("mm"))
            {
                QueryConnectedInstrumentsAndPrintValue(BTC4149Setting.SETTING_MITM_STATE);
            } // end if/else

            if (!string.IsNullOrEmpty(options.PairPin))
            {
                processNewPairPin(options.PairPin);
            }
            else if (shortNameQueryList.Contains("pp"))
            {
                QueryConnectedInstrumentsAndPrintValue(BTC4149Setting.SETTING_BT_PAIR_PIN);
            } // end if/else

            if (!string.IsNullOrEmpty(options.LinkKey))
            {
                string linkKeyReturn = "NoLinkKey";
                BTC4149Control thisInst = null;
                // Check to see if an instrument has been specified on the commond line
                if (_userSpecifiedInstrumentNumberList.Count == 0)
                {
                    // If user hasn't specified, then put it only if only 1 inst is connected
                    if (_Btc4149InstrumentList.Count > 1)
                    {
                        // With several instruments and none selected, this single-instrument
                        // command is refused with exit code 1.
                        Environment.ExitCode = 1;
                        Console.WriteLine("ERROR - this command can only be run on one instrument at a time.");
                    }
                    else
                    {
                        // With no selection and at most one instrument, connection number 0 is
                        // taken to be that instrument.
                        thisInst = (BTC4149Control)_instrumentNumberToControlInterfaceMap[0];
                    }
                }
                else
                {
                    // Hold instNumber, because we need to query instrument type so we can select correct
                    // interface.
                    InstrumentType thisInstType = GetInstrumentTypeForSpecificInstrument(_userSpecifiedInstrumentNumberList[0]);
                    int instrumentNumberKey = _userSpecifiedInstrumentNumberList[0];
                    if (thisInstType == InstrumentType.BTC_4149)
                    {
                        thisInst = (BTC4149Control)_instrumentNumberToControlInterfaceMap[instrumentNumberKey];
                    }
                }

                string strippedMacAddress = null;
                if (thisInst != null)
                {
                    // The argument must be six colon-separated hex pairs, e.g. 00:1A:7D:DA:71:13.
                    // Colons are removed before sending, giving 001A7DDA7113.
                    if (_isStringBtAddress(options.LinkKey))
                    {
                        string[] split = options.LinkKey.Split(':');
                        strippedMacAddress = string.Join("", split);
                        linkKeyReturn = thisInst.GetBluetoothLinkKey(strippedMacAddress);
                        Console.WriteLine("--link-key " + linkKeyReturn);
                    }
                    else
                    {
                        Console.WriteLine("Invalid Bluetooth address.");
                    } // end if/else
                } // end if (thisInst != null)

            }

            // Rssi command
            if (options.RssiLevel != false)
            {
                // -127 is the value printed when there is no open connection to measure.
                int rssiReturn = -127;
                BTC4149Control thisInst = null;
                // Check to see if an instrument has been specified on the commond line
                if (_userSpecifiedInstrumentNumberList.Count == 0)
                {
                    // If user hasn't specified, then put it only if only 1 inst is connected
                    if (_Btc4149InstrumentList.Count > 1)
                    {
                        Environment.ExitCode = 1;
                        Console.WriteLine("ERROR - this command can only be run on one instrument at a time.");
                    }
                    else
                    {
                        thisInst = (BTC4149Control)_instrumentNumberToControlInterfaceMap[0];
                    }
                }
                else
                {
                    // Hold instNumber, because we need to query instrument type so we can select correct
                    // interface.
                    InstrumentType thisInstType = GetInstrumentTypeForSpecificInstrument(_userSpecifiedInstrumentNumberList[0]);
                    int instrumentNumberKey = _userSpecifiedInstrumentNumberList[0];
                    if (thisInstType == InstrumentType.BTC_4149)
                    {
                        thisInst = (BTC4149Control)_instrumentNumberToControlInterfaceMap[instrumentNumberKey];
                    }
                }

                string strippedMacAddress = null;
                if (thisInst != null)
                {
                    List<BtConnectionInfo> connections = thisInst.GetOpenBtConnections();
                    if (connections.Count > 0)
                    {
                        // Only the remote device of the first open connection is measured.
                        strippedMacAddress = connections[0].RemoteDeviceBtAddress;
                        rssiReturn = thisInst.GetBluetoothRssiLevel(strippedMacAddress);
                    }
                    else
                    {
                        rssiReturn = -127;
                    }
  
                    Console.WriteLine("--rssi-level " + rssiReturn.ToString());
                }
            }

            // Handle HFP SCO Role
            if (!string.IsNullOrEmpty(options.HfpScoRole))
            {
                processNewHfpScoRole(options.HfpScoRole);
            }
            else if (shortNameQueryList.Contains("hr"))
            {
                QueryConnectedInstrumentsAndPrintValue(BTC4149Setting.SETTING_HFP_SCO_ROLE);
            } // end if/else

            // Handle HFP Class of Device
            if (!string.IsNullOrEmpty(options.ClassOfDevice))
            {
                processNewClassOfDevice(options.ClassOfDevice);
            }
            else if (shortNameQueryList.Contains("cd"))
            {
                QueryConnectedInstrumentsAndPrintValue(BTC4149Setting.SETTING_BT_COD);
            } // end if/else

        } // End ProcessCommandLineOptions()

        /// <summary>
        /// Sets exit code -1 but does not stop the options that follow.
        /// </summary>
        private void PrintOptionDoesNotSupportQuery()
        {
            Console.WriteLine("This option does not support query.");
            Environment.ExitCode = -1;
        } // end PrintOptionDoesNotSupportQuery()

        private void PrintOptionIsReadOnly()
        {
            Console.WriteLine("This option is read only.");
            Environment.ExitCode = -1;
        } // end PrintOptionIsReadOnly()


        /// <summary>
        /// Connects the chosen instrument to a remote device. The device string is either a
        /// colon-separated address or a friendly name looked up in the instrument's detected-device
        /// list. The error message points the user to --query when no name matches.
        /// </summary>
        private void processCallCommand(IList<string> callParameters)
        {

            string deviceString = callParameters[0];
            string profileString = callParameters[1];
            BluetoothProfile profile = BluetoothProfile.Invalid;
            // The profile is checked before an instrument is chosen, so a bad profile fails with
            // exit code 1 without contacting any instrument.
            if (!Enum.TryParse<BluetoothProfile>(profileString, true, out profile))
            {
                Environment.ExitCode = 1;
                Console.WriteLine("ERROR: Invalid profile specified.");
                return;
            }

            
            // now validate the two strings, first by the readable name, next by the physical address if needed
            BTC4149Control thisInst = null;
            // Check to see if an instrument has been specified on the commond line
            if (_userSpecifiedInstrumentNumberList.Count == 0)
            {
                // If user hasn't specified, then put it only if only 1 inst is connected
                if (_Btc4149InstrumentList.Count > 1)
                {
                    Environment.ExitCode = 1;
                    Console.WriteLine("ERROR - this command can only be run on one instrument at a time.");
                }
                else
                {
                    thisInst = (BTC4149Control)_instrumentNumberToControlInterfaceMap[0];
                }
            }
            else
            {
                // Hold instNumber, because we need to query instrument type so we can select correct
                // interface.
                InstrumentType thisInstType = GetInstrumentTypeForSpecificInstrument(_userSpecifiedInstrumentNumberList[0]);
                int instrumentNumberKey = _userSpecifiedInstrumentNumberList[0];
                if (thisInstType == InstrumentType.BTC_4149)
                {
                    thisInst = (BTC4149Control)_instrumentNumberToControlInterfaceMap[instrumentNumberKey];
                }
            }
            
            string strippedMacAddress = null;
            if (thisInst != null)
            {
                // A typed address is passed on without colons and without checking that such a
                // device was ever detected.
                if (_isStringBtAddress(deviceString))
                {
                    // user has entered a device address.  we'll assume its valid for now and pass it on to the instrument.
                    string[] split = deviceString.Split(':');
                    strippedMacAddress = string.Join("", split);
                }
                else
                {
                    // find the physical address by the friendly name
                    List<BtDeviceInfo> detectedDeviceList = thisInst.GetDetectedDevicesList();
                    BtDeviceInfo deviceToConnectTo = null;

                    foreach (BtDeviceInfo thisDevice in detectedDeviceList)
                    {
                        // Friendly names match ignoring case. When names repeat, the first match
                        // in list order wins.
                        if (String.Compare(thisDevice.FriendlyName, deviceString, ignoreCase: true) == 0)
                        {
                            deviceToConnectTo = thisDevice;
                            break;
                        }
                    }

                    if (deviceToConnectTo != null)
                    {
                        // Addresses in the device list have no colons; the listing code inserts
                        // them for display. This is the same form produced from a typed address
                        // above.
                        strippedMacAddress = deviceToConnectTo.MacAddress;
                    }
                    else
                    {
                        Console.WriteLine("ERROR: Unable to find device with specified friendly name.  Use --query to update list of devices.");
                        Environment.ExitCode = 1;
                        return;
                    }
                } // end if/else BTAddress Match

                BluetoothCallStatus connectStatus = thisInst.ConnectToBluetoothDevice(strippedMacAddress, profile);
                // Only CALL_STATUS_CONNECTED counts as success; every other status gives exit code
                // 1.
                if (BluetoothCallStatus.CALL_STATUS_CONNECTED == connectStatus)
                {
                    // Setting 0 here overwrites an error exit code set by an earlier option in the
                    // same run.
                    Environment.ExitCode = 0;
                    Console.WriteLine("SUCCESS - Bluetooth connection open.");
                }
                else
                {
                    Environment.ExitCode = 1;
                    Console.WriteLine("FAILURE - Unable to open Bluetooth connection.");
                }
            }
        } // end processCallCommand()

        /// <summary>
        /// True only for exactly six ':'-separated fields of exactly two hex digits each. For
        /// example, "a0:B1:c2:D3:e4:F5" passes, while "A0B1C2D3E4F5" and "A0:B1:C2:D3:E4" fail. A
        /// null argument throws NullReferenceException.
        /// </summary>
        private bool _isStringBtAddress(string testString)
        {
            bool test = false;
            string[] split = testString.Split(':');
            if (6 == split.Count())
            {
                test = true;
                foreach (string thisPiece in split)
                {
                    // The loop does not stop at the first bad field, but any bad field leaves the
                    // result false.
                    if (2 != thisPiece.Length || !_isStringAllHex(thisPiece))
                    {
                        test = false;
                    }
                }

            }
            return test;
        } // end _isStringBtAddress()

        /// <summary>
        /// Accepts only ASCII 0-9, a-f and A-F. An empty sequence returns true, which the
        /// two-character length check in the caller rules out.
        /// </summary>
        private bool _isStringAllHex(IEnumerable<char> chars)
        {
            foreach (var c in chars)
            {
                bool isValid = ((c >= '0' && c <= '9') ||
                                (c >= 'a' && c <= 'f') ||
                                (c >= 'A' && c <= 'F'));

                if (!isValid)
                {
                    return false;
                }
            }

            return true;
        } // end _isStringAllHex()

        /// <summary>
        /// With no selection the pair is set on every instrument, otherwise only on the selected
        /// one. The foreach cast holds because the constructor only adds BTC4149Control objects to
        /// the list.
        /// </summary>
        private void processProfileCodecCommand(BluetoothProfile desiredProfile, BluetoothCodec desiredCodec)
        {
            if (_userSpecifiedInstrumentNumberList.Count == 0)
            {
                // If user hasn't specified then put it on all instruments
                foreach (BTC4149Control thisInst in _Btc4149InstrumentList)
                {
                    thisInst.SetBluetoothProfileCodec(desiredProfile, desiredCodec);
                }
            }
            else
            {
                // Hold instNumber, because we need to query instrument type so we can select correct
                // interface.
                InstrumentType thisInstType = GetInstrumentTypeForSpecificInstrument(_userSpecifiedInstrumentNumberList[0]);
                int instrumentNumberKey = _userSpecifiedInstrumentNumberList[0];
                if (thisInstType == InstrumentType.BTC_4149)
                {
                    // set it on this instrument only
                    ((BTC4149Control)_instrumentNumberToControlInterfaceMap[instrumentNumberKey]).SetBluetoothProfileCodec(desiredProfile, desiredCodec);
                }
            }
        } // end processProfileCodecCommand()

        /// <summary>
        /// Same selection rule as processProfileCodecCommand: every instrument, or only the
        /// selected one.
        /// </summary>
        private void processNewBluetoothRole(BluetoothRole desiredRole)
        {
            if (_userSpecifiedInstrumentNumberList.Count == 0)
            {
                // If use hasn't specified then put it on all instruments
                foreach (BTC4149Control thisInst in _Btc4149InstrumentList)
                {
                    thisInst.SetBluetoothRole(desiredRole);
                }
            }
            else
            {
                // Hold instNumber, because we need to query instrument type so we can select correct
                // interface.
                InstrumentType thisInstType = GetInstrumentTypeForSpecificInstrument(_userSpecifiedInstrumentNumberList[0]);
                int instrumentNumberKey = _userSpecifiedInstrumentNumberList[0];
                if (thisInstType == InstrumentType.BTC_4149)
                {
                    ((BTC4149Control)_instrumentNumberToControlInterfaceMap[instrumentNumberKey]).SetBluetoothRole(desiredRole);
                }
            } // end if/else
        } // end processNewBluetoothRole()

        /// <summary>
        /// Single-instrument command. With several instruments and none selected it prints an
        /// error, leaves the exit code unchanged, and also prints the type error below because
        /// thisInst stays null.
        /// </summary>
        private void processNewBluetoothName(string newFriendlyName)
        {
            BTC4149Control thisInst = null;
            // Check to see if an instrument has been specified on the commond line
            if (_userSpecifiedInstrumentNumberList.Count == 0)
            {
                // If user hasn't specified, then put it only if only 1 inst is connected
                if (_Btc4149InstrumentList.Count > 1)
                {
                    Console.WriteLine("ERROR - this command can only be run on one instrument at a time.");
                }
                else
                {
                    thisInst = (BTC4149Control)_instrumentNumberToControlInterfaceMap[0];
                }
            }
            else
            {
                // Hold instNumber, because we need to query instrument type so we can select correct
                // interface.
                InstrumentType thisInstType = GetInstrumentTypeForSpecificInstrument(_userSpecifiedInstrumentNumberList[0]);
                int instrumentNumberKey = _userSpecifiedInstrumentNumberList[0];
                if (thisInstType == InstrumentType.BTC_4149)
                {
                    thisInst = (BTC4149Control)_instrumentNumberToControlInterfaceMap[instrumentNumberKey];
                }
            } // end if/else

            if (thisInst != null)
            {
                // The bound is inclusive and counts UTF-16 characters; a name exactly at the limit
                // is sent.
                if (newFriendlyName.Length <= Btc4149Limits.BT_FRIENDLY_NAME_LENGTH)
                {
                    thisInst.SetBluetoothName(newFriendlyName);
                }
                else
                {
                    Console.WriteLine("ERROR - Max friendly name length is 32 characters.");
                }
            }
            else
            {
                Console.WriteLine("ERROR - This command can only be used on BTC-4148 type instruments.");
            }
        } // end processNewBluetoothName()

        /// <summary>
        /// Accepts "master" or "slave" in any case. Anything else prints an error and sends
        /// nothing.
        /// </summary>
        private void processNewHfpScoRole(string desiredHfpScoRole)
        {
            BTC4149Control thisInst = null;
            // Check to see if an instrument has been specified on the commond line
            if (_userSpecifiedInstrumentNumberList.Count == 0)
            {
                // If user hasn't specified, then put it only if only 1 inst is connected
                if (_connectedInstrumentList.Count > 1)
                {
                    Console.WriteLine("ERROR - this command can only be run on one instrument at a time.");
                }
                else
                {
                    thisInst = (BTC4149Control)_instrumentNumberToControlInterfaceMap[0];
                }
            }
            else
            {
                // Hold instNumber, because we need to query instrument type so we can select correct
                // interface.
                InstrumentType thisInstType = GetInstrumentTypeForSpecificInstrument(_userSpecifiedInstrumentNumberList[0]);
                int instrumentNumberKey = _userSpecifiedInstrumentNumberList[0];
                if (thisInstType == InstrumentType.BTC_4149)
                {
                    thisInst = (BTC4149Control)_instrumentNumberToControlInterfaceMap[instrumentNumberKey];
                }
            } // end if/else

            if (thisInst != null)
            {
                // ToUpper uses the thread culture, which Main sets to invariant, so "slave" maps
                // the same way on every machine.
                string upperCaseHfpScoRole = desiredHfpScoRole.ToUpper();
                HfpScoRoleEnum newHfpScoRole = HfpScoRoleEnum.HFP_SCO_ROLE_INVALID;
                if (string.Compare("MASTER", upperCaseHfpScoRole) == 0)
                {
                    newHfpScoRole = HfpScoRoleEnum.HFP_SCO_ROLE_MASTER;
                }
                else if(string.Compare("SLAVE", upperCaseHfpScoRole) == 0)
                {
                    newHfpScoRole = HfpScoRoleEnum.HFP_SCO_ROLE_SLAVE;
                }

                if (HfpScoRoleEnum.HFP_SCO_ROLE_INVALID != newHfpScoRole )
                {
                    thisInst.SetDesiredHfpScoRole(newHfpScoRole);
                }
                else
                {
                    Console.WriteLine("ERROR - Invalid hfp sco role parameter.");
                }

                
            }
            else
            {
                Console.WriteLine("ERROR - This command can only be used on BTC-4149 type instruments.");
            }
        } // end processNewHfpScoRole()

        /// <summary>
        /// Single-instrument command, with the same selection rule as processNewBluetoothName.
        /// </summary>
        private void processNewPairPin(string newPairPin)
        {
            BTC4149Control thisInst = null;
            // Check to see if an instrument has been specified on the commond line
            if (_userSpecifiedInstrumentNumberList.Count == 0)
            {
                // If user hasn't specified, then put it only if only 1 inst is connected
                if ( _Btc4149InstrumentList.Count > 1)
                {
                    Console.WriteLine("ERROR - this command can only be run on one instrument at a time.");
                }
                else
                {
                    thisInst = (BTC4149Control)_instrumentNumberToControlInterfaceMap[0];
                }
            }
            else
            {
                // Hold instNumber, because we need to query instrument type so we can select correct
                // interface.
                InstrumentType thisInstType = GetInstrumentTypeForSpecificInstrument(_userSpecifiedInstrumentNumberList[0]);
                int instrumentNumberKey = _userSpecifiedInstrumentNumberList[0];
                if (thisInstType == InstrumentType.BTC_4149)
                {
                    thisInst = (BTC4149Control)_instrumentNumberToControlInterfaceMap[instrumentNumberKey];
                }
            } // end if/else

            if (thisInst != null)
            {
                // The length must equal Btc4149Limits.BT_PIN_LENGTH exactly. The characters
                // themselves are not checked here.
                if (newPairPin.Length == Btc4149Limits.BT_PIN_LENGTH)
                {
                    thisInst.SetBluetoothPairPin(newPairPin);
                }
                else
                {
                    Console.WriteLine("ERROR - Pin must be 4 characters.");
                }
            }
            else
            {
                Console.WriteLine("ERROR - This command can only be used on BTC-4148 type instruments.");
            }
        } // end processNewPairPin()

        /// <summary>
        /// Single-instrument command. The class of device string is sent as given once its length
        /// matches.
        /// </summary>
        private void processNewClassOfDevice(string newClassOfDeviceString)
        {
            BTC4149Control thisInst = null;
            // Check to see if an instrument has been specified on the commond line
            if (_userSpecifiedInstrumentNumberList.Count == 0)
            {
                // If user hasn't specified, then put it only if only 1 inst is connected
                if (_Btc4149InstrumentList.Count > 1)
                {
                    Console.WriteLine("ERROR - this command can only be run on one instrument at a time.");
                }
                else
                {
                    thisInst = (BTC4149Control)_instrumentNumberToControlInterfaceMap[0];
                }
            }
            else
            {
                // Hold instNumber, because we need to query instrument type so we can select correct
                // interface.
                InstrumentType thisInstType = GetInstrumentTypeForSpecificInstrument(_userSpecifiedInstrumentNumberList[0]);
                int instrumentNumberKey = _userSpecifiedInstrumentNumberList[0];
                if (thisInstType == InstrumentType.BTC_4149)
                {
                    thisInst = (BTC4149Control)_instrumentNumberToControlInterfaceMap[instrumentNumberKey];
                }
            } // end if/else

            if (thisInst != null)
            {
                // The length must equal Btc4149Limits.BT_COD_LENGTH exactly. The contents are not
                // checked here.
                if (newClassOfDeviceString.Length == Btc4149Limits.BT_COD_LENGTH)
                {
                    thisInst.SetBluetoothCOD(newClassOfDeviceString);
                }
                else
                {
                    Console.WriteLine("ERROR - COD must be 6 characters.");
                }
            }
            else
            {
                Console.WriteLine("ERROR - This command can only be used on BTC-4149 type instruments.");
            }
        } // end processNewClassOfDevice()


        /// <summary>
        /// With no selection the state is set on every instrument.
        /// </summary>
        private void processNewA2dpAudioState(OnOffEnum newA2dpAudioState)
        {
            if (_userSpecifiedInstrumentNumberList.Count == 0)
            {
                // Set it on all instruments
                foreach (BTC4149Control thisInst in _Btc4149InstrumentList)
                {
                    thisInst.SetA2dpAudioState(newA2dpAudioState);
                }
            }
            else
            {
                // Hold instNumber, because we need to query instrument type so we can select correct
                // interface.
                InstrumentType thisInstType = GetInstrumentTypeForSpecificInstrument(_userSpecifiedInstrumentNumberList[0]);
                int instrumentNumberKey = _userSpecifiedInstrumentNumberList[0];
                if (thisInstType == InstrumentType.BTC_4149)
                {
                    ((BTC4149Control)_instrumentNumberToControlInterfaceMap[instrumentNumberKey]).SetA2dpAudioState(newA2dpAudioState);
                }

            } // end if/else
        } // end processNewA2dpAudioState()

        /// <summary>
        /// With no selection the state is set on every instrument.
        /// </summary>
        private void processNewHfpAudioState(OnOffEnum newHfpAudioState)
        {
            if (_userSpecifiedInstrumentNumberList.Count == 0)
            {
                // Set it on all instruments
                foreach (BTC4149Control thisInst in _Btc4149InstrumentList)
                {
                    thisInst.SetHfpAudioState(newHfpAudioState);
                }
            }
            else
            {
                // Hold instNumber, because we need to query instrument type so we can select correct
                // interface.
                InstrumentType thisInstType = GetInstrumentTypeForSpecificInstrument(_userSpecifiedInstrumentNumberList[0]);
                int instrumentNumberKey = _userSpecifiedInstrumentNumberList[0];
                if (thisInstType == InstrumentType.BTC_4149)
                {
                    ((BTC4149Control)_instrumentNumberToControlInterfaceMap[instrumentNumberKey]).SetHfpAudioState(newHfpAudioState);
                }

            } // end if/else
        } // end processNewHfpAudioState()

        /// <summary>
        /// Applies the audio source and Bluetooth role from a loaded file through the same
        /// handlers, and the same instrument selection, as the command line.
        /// </summary>
        private void ProcessParsedFileLoadOptions(AllFileLoadOptions options)
        {
           if(options.AudioSource != RearPanelDataSourceEnum.SETTING_INVALID)  
           {
               processNewDataSource(options.AudioSource);
           }
               
            if( options.BtRole != BluetoothRole.Invalid)
            {
                processNewBluetoothRole(options.BtRole);
            } 
        } // End ProcessParsedFileLoadOptions()

        /// <summary>
        /// Scans for nearby devices for the given timeout, which the caller has already limited to
        /// 1-48. With several instruments and none selected it refuses and returns.
        /// </summary>
        private void processBluetoothQuery(int timeout)
        {
            BTC4149Control thisInst = null;
            // Check to see if an instrument has been specified on the commond line
            if (_userSpecifiedInstrumentNumberList.Count == 0)
            {
                // If user hasn't specified, then put it only if only 1 inst is connected
                if (_Btc4149InstrumentList.Count > 1)
                {
                    Console.WriteLine("ERROR - this command can only be run on one instrument at a time.");
                    return;
                }
                else
                {
                    thisInst = (BTC4149Control)_instrumentNumberToControlInterfaceMap[0];
                    _scanForBtDevicesAndDisplayToConsole(thisInst, timeout);
                }
            }
            else
            {
                // Hold instNumber, because we need to query instrument type so we can select correct
                // interface.
                InstrumentType thisInstType = GetInstrumentTypeForSpecificInstrument(_userSpecifiedInstrumentNumberList[0]);
                int instrumentNumberKey = _userSpecifiedInstrumentNumberList[0];
                if (thisInstType == InstrumentType.BTC_4149)
                {
                    thisInst = (BTC4149Control)_instrumentNumberToControlInterfaceMap[instrumentNumberKey];
                    _scanForBtDevicesAndDisplayToConsole(thisInst, timeout);
                }
            }
        } // End processBluetoothQuery()

        /// <summary>
        /// Lists the open connections of one instrument, chosen the same way as in
        /// processBluetoothQuery.
        /// </summary>
        private void processCallQuery()
        {
            BTC4149Control thisInst = null;
            // Check to see if an instrument has been specified on the commond line
            if (_userSpecifiedInstrumentNumberList.Count == 0)
            {
                // If user hasn't specified, then put it only if only 1 inst is connected
                if (_Btc4149InstrumentList.Count > 1)
                {
                    Console.WriteLine("ERROR - this command can only be run on one instrument at a time.");
                    return;
                }
                else
                {
                    thisInst = (BTC4149Control)_instrumentNumberToControlInterfaceMap[0];
                    _getOpenBtConnectionsAndDisplayToConsole(thisInst);
                }
            }
            else
            {
                // Hold instNumber, because we need to query instrument type so we can select correct
                // interface.
                InstrumentType thisInstType = GetInstrumentTypeForSpecificInstrument(_userSpecifiedInstrumentNumberList[0]);
                int instrumentNumberKey = _userSpecifiedInstrumentNumberList[0];
                if (thisInstType == InstrumentType.BTC_4149)
                {
                    thisInst = (BTC4149Control)_instrumentNumberToControlInterfaceMap[instrumentNumberKey];
                    _getOpenBtConnectionsAndDisplayToConsole(thisInst);
                }
            }
        } // End processCallQuery

        /// <summary>
        /// Blocks until ScanForBluetoothDevices returns, then prints the table.
        /// </summary>
        private void _scanForBtDevicesAndDisplayToConsole(BTC4149Control instrumentControl, int timeout)
        {
            Console.WriteLine("Searching for Bluetooth devices.\n");
            List<BtDeviceInfo> devices = instrumentControl.ScanForBluetoothDevices(timeout);
            _printDetectedDeviceListToConsole(devices);

            Console.WriteLine("\nBluetooth device search finished.");
        } // End _scanForBtDevicesAndDisplayToConsole()

        private void _getOpenBtConnectionsAndDisplayToConsole( BTC4149Control instrumentControl )
        {
            List<BtConnectionInfo> connections = instrumentControl.GetOpenBtConnections();
            _printOpenConnectionsListToConsole(connections);
        } // End _getOpenBtConnectionsAndDisplayToConsole()

        /// <summary>
        /// Addresses are printed with colons inserted, so each one needs an even length of at least
        /// two.
        /// </summary>
        private void _printDetectedDeviceListToConsole(List<BtDeviceInfo> devices)
        {
            if (0 == devices.Count)
            {
                Console.WriteLine("Found 0 Bluetooth devices.");
            }
            else
            { 
                Console.WriteLine("Found {0} Bluetooth devices.", devices.Count );
                Console.WriteLine("BT Address        | Friendly Name");
                Console.WriteLine("----------------- | -------------");
                foreach (BtDeviceInfo thisDevice in devices)
                {
                    string rawBtAddress = thisDevice.MacAddress;
                    string colonSeparatedBtAddress = convertBtAddressIntoColonSeparatedString(rawBtAddress);

                    Console.WriteLine(string.Format("{0} | {1}", colonSeparatedBtAddress, thisDevice.FriendlyName));
                }
            }
        } // end _printDetectedDeviceListToConsole()

        /// <summary>
        /// Inserts a colon after every two characters, e.g. "001A7DDA7113" becomes
        /// "00:1A:7D:DA:71:13". The input must have even length and be non-empty: an odd length
        /// reads past the end and throws IndexOutOfRangeException, and an empty string makes Remove
        /// throw ArgumentOutOfRangeException.
        /// </summary>
        private string convertBtAddressIntoColonSeparatedString(string rawBtAddress)
        {
            StringBuilder colonSeparatedRawBtAddress = new StringBuilder();
            int index = 0;
            while (index < rawBtAddress.Length)
            {
                colonSeparatedRawBtAddress.Append(rawBtAddress[index++]);
                colonSeparatedRawBtAddress.Append(rawBtAddress[index++]);
                colonSeparatedRawBtAddress.Append(':');
            } // end while ()
            // Drops the colon added after the last pair.
            colonSeparatedRawBtAddress.Remove(colonSeparatedRawBtAddress.Length - 1, 1); // remove the trailing character
            return (colonSeparatedRawBtAddress.ToString());

        } // end convertBtAddressIntoColonSeparatedString()

        private void _printOpenConnectionsListToConsole(List<BtConnectionInfo> connections)
        {
            if (0 == connections.Count )
            {
                Console.WriteLine("");
                Console.WriteLine("Found 0 open connections.");
            }
            else
            {
                Console.WriteLine("");
                Console.WriteLine("Found {0} open connection(s):", connections.Count);
                Console.WriteLine("BT Address        | Profile | Codec       | SampleRate");
                Console.WriteLine("----------------- | ------- | ----------- | ----------");
                foreach (BtConnectionInfo thisConnection in connections)
                {
                    // Same colon insertion as convertBtAddressIntoColonSeparatedString, with the
                    // same even, non-empty length requirement.
                    StringBuilder rawBtAddressWithColons = new StringBuilder();
                    string rawBtAddress = thisConnection.RemoteDeviceBtAddress;
                    int index = 0;
                    while (index < rawBtAddress.Length)
                    {
                        rawBtAddressWithColons.Append(rawBtAddress[index++]);
                        rawBtAddressWithColons.Append(rawBtAddress[index++]);
                        rawBtAddressWithColons.Append(':');
                    } // end while ()

                    rawBtAddressWithColons.Remove(rawBtAddressWithColons.Length - 1, 1); // remove the trailing character

                    string rawBtAddressString = rawBtAddressWithColons.ToString();

                    // Column widths are minimums, so a 17-character address overflows the 12-wide
                    // column and still lines up with the 17-dash header.
                    Console.WriteLine(string.Format("{0, -12} | {1, -7} | {2, -11} | {3, -5}", rawBtAddressString, thisConnection.ProfileText, thisConnection.CodecText, thisConnection.SampleRate));
                }
            }
        } // End _printOpenConnectionsListToConsole

        /// <summary>
        /// Lists pairs for every instrument when none is selected, otherwise for the selected one
        /// only.
        /// </summary>
        private void queryProfileCodecListAndDisplayToConsole()
        {
            if (_userSpecifiedInstrumentNumberList.Count == 0)
            {
                foreach (BTC4149Control thisInst in _Btc4149InstrumentList)
                {
                    _getProfileCodecListAndDisplayToConsole(thisInst);
                }
            }
            else
            {
                // Hold instNumber, because we need to query instrument type so we can select correct
                // interface.
                InstrumentType thisInstType = GetInstrumentTypeForSpecificInstrument(_userSpecifiedInstrumentNumberList[0]);
                int instrumentNumberKey = _userSpecifiedInstrumentNumberList[0];
                if (thisInstType == InstrumentType.BTC_4149)
                {
                    BTC4149Control thisInst = (BTC4149Control)_instrumentNumberToControlInterfaceMap[instrumentNumberKey];
                    _getProfileCodecListAndDisplayToConsole(thisInst);
                }
            } // End if/else
        } // End queryProfileCodecListAndDisplayToConsole

        /// <summary>
        /// Lists paired devices for every instrument when none is selected, otherwise for the
        /// selected one only.
        /// </summary>
        private void queryPairedDevicesAndPrintToConsole()
        {
            if (_userSpecifiedInstrumentNumberList.Count == 0)
            {
                foreach (BTC4149Control thisInst in _Btc4149InstrumentList)
                {
                    _getPairedDevicesListAndDisplayToConsole(thisInst);
                }
            }
            else
            {
                // Hold instNumber, because we need to query instrument type so we can select correct
                // interface.
                InstrumentType thisInstType = GetInstrumentTypeForSpecificInstrument(_userSpecifiedInstrumentNumberList[0]);
                int instrumentNumberKey = _userSpecifiedInstrumentNumberList[0];
                if (thisInstType == InstrumentType.BTC_4149)
                {
                    BTC4149Control thisInst = (BTC4149Control)_instrumentNumberToControlInterfaceMap[instrumentNumberKey];
                    _getPairedDevicesListAndDisplayToConsole(thisInst);
                }
            } // End if/else
        } // end queryPairedDevicesAndPrintToConsole()

        /// <summary>
        /// With no selection every instrument's pair list is cleared.
        /// </summary>
        private void clearPairList()
        {
            if (_userSpecifiedInstrumentNumberList.Count == 0)
            {
                foreach (BTC4149Control thisInst in _Btc4149InstrumentList)
                {
                    thisInst.ClearPairList();
                }
            }
            else
            {
                // Hold instNumber, because we need to query instrument type so we can select correct
                // interface.
                InstrumentType thisInstType = GetInstrumentTypeForSpecificInstrument(_userSpecifiedInstrumentNumberList[0]);
                int instrumentNumberKey = _userSpecifiedInstrumentNumberList[0];
                if (thisInstType == InstrumentType.BTC_4149)
                {
                    ((BTC4149Control)_instrumentNumberToControlInterfaceMap[instrumentNumberKey]).ClearPairList();
                }
            } // End if/else
        } // end clearPairList()

        private void resetBluetoothRadio()
        {
            if (_userSpecifiedInstrumentNumberList.Count == 0)
            {
                foreach (BTC4149Control thisInst in _Btc4149InstrumentList)
                {
                    thisInst.ResetBluetoothRadio();
                }
            }
            else
            {
                // Hold instNumber, because we need to query instrument type so we can select correct
                // interface.
                InstrumentType thisInstType = GetInstrumentTypeForSpecificInstrument(_userSpecifiedInstrumentNumberList[0]);
                int instrumentNumberKey = _userSpecifiedInstrumentNumberList[0];
                if (thisInstType == InstrumentType.BTC_4149)
                {
                    ((BTC4149Control)_instrumentNumberToControlInterfaceMap[instrumentNumberKey]).ResetBluetoothRadio();
                }
            } // End if/else
        } // end resetBluetoothRadio()

        /// <summary>
        /// Each entry must have the form "profile;codec". An entry without ';' throws
        /// IndexOutOfRangeException on element [1], and anything after a second ';' is dropped.
        /// </summary>
        private void _getProfileCodecListAndDisplayToConsole(BTC4149Control instrumentControl)
        {
            List<string> profileCodecStringList = instrumentControl.GetProfileCodecList();
            if( 0 == profileCodecStringList.Count)
            {
                Console.WriteLine("Found 0 Profile/Codec pairs.");
            } // end if
            else
            {
                foreach( string thisListItem in profileCodecStringList)
                {
                    string[] profileCodecAsArray = thisListItem.Split(';');
                    Console.WriteLine(string.Format("--profile-codec {0};{1}", profileCodecAsArray[0], profileCodecAsArray[1] )); 
                } // End foreach
            } // End if/else
        } // End _getProfileCodecListAndDisplayToConsole

        /// <summary>
        /// Each listed device costs one extra link-key query to the instrument.
        /// </summary>
        private void _getPairedDevicesListAndDisplayToConsole(BTC4149Control instrumentControl)
        {
            List<BtDeviceInfo> deviceList = instrumentControl.GetPairedDevicesList();

            if (0 == deviceList.Count)
            {
                Console.WriteLine("");
                Console.WriteLine("Found 0 paired devices.");
            } 
            else
            {
                Console.WriteLine("");
                Console.WriteLine("Found {0} paired devices.", deviceList.Count );
                Console.WriteLine("BT Address        | Link Key                         | Friendly Name");
                Console.WriteLine("----------------- | -------------------------------- | -------------");
                foreach( BtDeviceInfo thisDevice in deviceList)
                {
                    string rawBtAddress = thisDevice.MacAddress;
                    string colonSeparatedBtAddress = convertBtAddressIntoColonSeparatedString(rawBtAddress);
                    
                    // The link key is requested with the address as stored, without colons.
                    string linkKey = instrumentControl.GetBluetoothLinkKey(rawBtAddress);
                    Console.WriteLine(string.Format("{0} | {1} | {2}", colonSeparatedBtAddress, linkKey, thisDevice.FriendlyName));
                }
            }
        } // End _getPairedDevicesListAndDisplayToConsole() 

        /// <summary>
        /// Writes the same lines to the console and to the file. The empty-list line starts with
        /// "//" so LoadSettingsFromFile skips it when reading the file back.
        /// </summary>
        private void _getProfileCodecListAndWriteToFileAndEchoToConsole(BTC4149Control instrumentControl, TextWriter outputFile)
        {
            List<string> profileCodecStringList = instrumentControl.GetProfileCodecList();
            if (0 == profileCodecStringList.Count)
            {
                string NoEntries = "// Found 0 Profile/Codec pairs.";
                Console.WriteLine(NoEntries);
                outputFile.WriteLine(NoEntries);
            } // end if
            else
            {
                foreach (string thisListItem in profileCodecStringList)
                {
                    string[] profileCodecAsArray = thisListItem.Split(';');
                    string thisLine = string.Format("--profile-codec {0};{1}", profileCodecAsArray[0], profileCodecAsArray[1]);
                    Console.WriteLine(thisLine);
                    outputFile.WriteLine(thisLine);
                } // End foreach
            } // End if/else
        } // End _getProfileCodecListAndWriteToFileAndEchoToConsole

        /// <summary>
        /// With a selected instrument only that one is closed; otherwise every BTC_4149 is closed.
        /// </summary>
        private void closeAllOpenBluetoothConnections()
        {
            Console.WriteLine("Closing all open connections.");
            if (_userSpecifiedInstrumentNumberList.Count >= 1)
            {
                // user specified exactly 1 instrument.  Note what if user specifies 2 or more?
                int instrumentNumber = _userSpecifiedInstrumentNumberList[0];

                InstrumentType instrumentType = _Btc4149InstrumentList[instrumentNumber].getInstrumentInfo().ModelTypeEnum;
                if (instrumentType == InstrumentType.BTC_4149)
                {
                    ((BTC4149Control)_instrumentNumberToControlInterfaceMap[instrumentNumber]).CloseAllOpenBtConnections();
                }
            }
            else
            {
                // Query all connected instruments
                foreach (IBTC4149DotNetInterface thisInstInterface in _Btc4149InstrumentList)
                {
                    // check Instrument type and call the instruments' Command
                    PtdInstrumentInfo instInfo = thisInstInterface.getInstrumentInfo();
                    int instrumentNumberKey = instInfo.InstrumentConnectionNumber;
                    InstrumentType instrumentType = instInfo.ModelTypeEnum;
                    if (instrumentType == InstrumentType.BTC_4149)
                    {
                        ((BTC4149Control)_instrumentNumberToControlInterfaceMap[instrumentNumberKey]).CloseAllOpenBtConnections();
                    }
                } // end foreach ...
            } // End if/else
 
            Console.WriteLine("Complete.");
        } // End closeAllOpenBluetoothConnections()

        private void processNewRearPanelFs(SampleRateEnum newSampleRate)
        {
            // isSettingSupported prints its own message when the setting is refused, so nothing
            // more is printed here.
            if (isSettingSupported(BTC4149Setting.SETTING_REAR_PANEL_SAMPLE_RATE, _userSpecifiedInstrumentNumberList))
            {
                if (_userSpecifiedInstrumentNumberList.Count == 0)
                {
                    // Set it on all instruments
                    foreach (BTC4149Control thisInst in _Btc4149InstrumentList)
                    {
                        thisInst.SetRearPanelSampleRate(newSampleRate);
                    }
                }
                else
                {
                    // Hold instNumber, because we need to query instrument type so we can select correct
                    // interface.
                    InstrumentType thisInstType = GetInstrumentTypeForSpecificInstrument(_userSpecifiedInstrumentNumberList[0]);
                    int instrumentNumberKey = _userSpecifiedInstrumentNumberList[0];
                    if (thisInstType == InstrumentType.BTC_4149)
                    {
                        ((BTC4149Control)_instrumentNumberToControlInterfaceMap[instrumentNumberKey]).SetRearPanelSampleRate(newSampleRate);
                    }

                }

            } // end if(isSettingSupported())
        } // end processNewRearPanelFs()

        private void processNewBluetoothCommandTimeout(int newTimeoutValue)
        {
            // The int is boxed for rangeCheckValue, which picks the int limits for the message
            // when the value is refused.
            if (rangeCheckValue(BTC4149Setting.SETTING_BT_COMMAND_TIMEOUT, _userSpecifiedInstrumentNumberList, newTimeoutValue))
            {
                if (_userSpecifiedInstrumentNumberList.Count == 0)
                {
                    // Set it on all instruments
                    foreach (BTC4149Control thisInst in _Btc4149InstrumentList)
                    {
                        thisInst.SetBluetoothCommandTimeout(newTimeoutValue);
                    }
                }
                else
                {
                    // Hold instNumber, because we need to query instrument type so we can select correct
                    // interface.
                    InstrumentType thisInstType = GetInstrumentTypeForSpecificInstrument(_userSpecifiedInstrumentNumberList[0]);
                    int instrumentNumberKey = _userSpecifiedInstrumentNumberList[0];
                    if (thisInstType == InstrumentType.BTC_4149)
                    {
                        ((BTC4149Control)_instrumentNumberToControlInterfaceMap[instrumentNumberKey]).SetBluetoothCommandTimeout(newTimeoutValue);
                    }
                }

            } // end if(rangeCheckValue())
        } // end processNewBluetoothCommandTimeout()

        private void processNewAvrcpVolume(int newVolume)
        {
            // Same pattern as processNewBluetoothCommandTimeout: check the range first, then set
            // on all instruments or on the selected one.
            if (rangeCheckValue(BTC4149Setting.SETTING_AVRCP_VOLUME, _userSpecifiedInstrumentNumberList, newVolume))
            {
                if (_userSpecifiedInstrumentNumberList.Count == 0)
                {
                    // Set it on all instruments
                    foreach (BTC4149Control thisInst in _Btc4149InstrumentList)
                    {
                        thisInst.SetAvrcpVolume(newVolume);
                    }
                }
                else
                {
                    // Hold instNumber, because we need to query instrument type so we can select correct
                    // interface.
                    InstrumentType thisInstType = GetInstrumentTypeForSpecificInstrument(_userSpecifiedInstrumentNumberList[0]);
                    int instrumentNumberKey = _userSpecifiedInstrumentNumberList[0];
                    if (thisInstType == InstrumentType.BTC_4149)
                    {
                        ((BTC4149Control)_instrumentNumberToControlInterfaceMap[instrumentNumberKey]).SetAvrcpVolume(newVolume);
                    }

                }

            } // end if(rangeCheckValue())
        } // end processNewAvrcpVolume()


        private void processNewAvrcpRawVolume(int newVolume)
        {
            // Same pattern, checked against the raw AVRCP volume limits.
            if (rangeCheckValue(BTC4149Setting.SETTING_RAW_AVRCP_VOLUME, _userSpecifiedInstrumentNumberList, newVolume))
            {
                if (_userSpecifiedInstrumentNumberList.Count == 0)
                {
                    // Set it on all instruments
                    foreach (BTC4149Control thisInst in _Btc4149InstrumentList)
                    {
                        thisInst.SetAvrcpRawVolume(newVolume);
                    }
                }
                else
                {
                    // Hold instNumber, because we need to query instrument type so we can select correct
                    // interface.
                    InstrumentType thisInstType = GetInstrumentTypeForSpecificInstrument(_userSpecifiedInstrumentNumberList[0]);
                    int instrumentNumberKey = _userSpecifiedInstrumentNumberList[0];
                    if (thisInstType == InstrumentType.BTC_4149)
                    {
                        ((BTC4149Control)_instrumentNumberToControlInterfaceMap[instrumentNumberKey]).SetAvrcpRawVolume(newVolume);
                    }

                }

            } // end if(rangeCheckValue())
        } // end processNewAvrcpRawVolume()


        private void processNewHfpVolume(int newVolume)
        {
            // Same pattern, checked against the HFP volume limits.
            if (rangeCheckValue(BTC4149Setting.SETTING_HFP_VOLUME, _userSpecifiedInstrumentNumberList, newVolume))
            {
                if (_userSpecifiedInstrumentNumberList.Count == 0)
                {
                    // Set it on all instruments
                    foreach (BTC4149Control thisInst in _Btc4149InstrumentList)
                    {
                        thisInst.SetHfpVolume(newVolume);
                    }
                }
                else
                {
                    // Hold instNumber, because we need to query instrument type so we can select correct
                    // interface.
                    InstrumentType thisInstType = GetInstrumentTypeForSpecificInstrument(_userSpecifiedInstrumentNumberList[0]);
                    int instrumentNumberKey = _userSpecifiedInstrumentNumberList[0];
                    if (thisInstType == InstrumentType.BTC_4149)
                    {
                        ((BTC4149Control)_instrumentNumberToControlInterfaceMap[instrumentNumberKey]).SetHfpVolume(newVolume);
                    }

                }

            } // end if(rangeCheckValue())
        } // end processNewHfpVolume()

        private void processNewHfpMicGain(int newGain)
        {
            // Same pattern, checked against the HFP mic gain limits.
            if (rangeCheckValue(BTC4149Setting.SETTING_HFP_MIC_GAIN, _userSpecifiedInstrumentNumberList, newGain))
            {
                if (_userSpecifiedInstrumentNumberList.Count == 0)
                {
                    // Set it on all instruments
                    foreach (BTC4149Control thisInst in _Btc4149InstrumentList)
                    {
                        thisInst.SetHfpMicGain(newGain);
                    }
                }
                else
                {
                    // Hold instNumber, because we need to query instrument type so we can select correct
                    // interface.
                    InstrumentType thisInstType = GetInstrumentTypeForSpecificInstrument(_userSpecifiedInstrumentNumberList[0]);
                    int instrumentNumberKey = _userSpecifiedInstrumentNumberList[0];
                    if (thisInstType == InstrumentType.BTC_4149)
                    {
                        ((BTC4149Control)_instrumentNumberToControlInterfaceMap[instrumentNumberKey]).SetHfpMicGain(newGain);
                    }

                }

            } // end if(rangeCheckValue())
        } // end processNewHfpMicGain()


        /// <summary>
        /// No support or range check is done here; the state is sent as parsed.
        /// </summary>
        private void processNewMitmState(OnOffEnum newMitmState)
        {
            if (_userSpecifiedInstrumentNumberList.Count == 0)
            {
                // Set it on all instruments
                foreach (BTC4149Control thisInst in _Btc4149InstrumentList)
                {
                    thisInst.SetManInTheMiddleState(newMitmState);
                }
            }
            else
            {
                // Hold instNumber, because we need to query instrument type so we can select correct
                // interface.
                InstrumentType thisInstType = GetInstrumentTypeForSpecificInstrument(_userSpecifiedInstrumentNumberList[0]);
                int instrumentNumberKey = _userSpecifiedInstrumentNumberList[0];
                if (thisInstType == InstrumentType.BTC_4149)
                {
                    ((BTC4149Control)_instrumentNumberToControlInterfaceMap[instrumentNumberKey]).SetManInTheMiddleState(newMitmState);
                }

            } // end if/else
        }  // end processNewMitmState()


        

        private void processNewDataSource(RearPanelDataSourceEnum newSource)
        {
            // Same support check as processNewRearPanelFs, then set on all instruments or on the
            // selected one.
            if (isSettingSupported(BTC4149Setting.SETTING_DATA_REAR_PANEL_SOURCE, _userSpecifiedInstrumentNumberList))
            {
                if (_userSpecifiedInstrumentNumberList.Count == 0)
                {
                    // Set it on all instruments
                    foreach (BTC4149Control thisInst in _Btc4149InstrumentList)
                    {
                        thisInst.SetRearPanelDataSource(newSource);
                    }
                }
                else
                {
                    // Hold instNumber, because we need to query instrument type so we can select correct
                    // interface.
                    InstrumentType thisInstType = GetInstrumentTypeForSpecificInstrument(_userSpecifiedInstrumentNumberList[0]);
                    int instrumentNumberKey = _userSpecifiedInstrumentNumberList[0];
                    if (thisInstType == InstrumentType.BTC_4149)
                    {
                        ((BTC4149Control)_instrumentNumberToControlInterfaceMap[instrumentNumberKey]).SetRearPanelDataSource(newSource);
                    }

                }


            } // end if(isSettingSupported())
        } // end processNewDataSource()


        private void runBluetoothTerminal()
        {
            processNewBluetoothTerminalMode(BluetoothTerminalModeEnum.ASCII);
        }

        private void configureForBluetoothModuleFirmwareUpdate()
        {
            processNewBluetoothTerminalMode(BluetoothTerminalModeEnum.UPDATE);
        }

        /// <summary>
        /// ASCII runs an interactive loop until Ctrl-C and then turns the mode off. UPDATE only
        /// switches the mode and prints the port name, leaving the instrument in update mode for an
        /// external tool. OFF just turns the mode off. With no selection the first detected
        /// instrument is used.
        /// </summary>
        private void processNewBluetoothTerminalMode(BluetoothTerminalModeEnum terminalMode)
        {
            BTC4149Control thisInst = null;
            // Check to see if an instrument has been specified on the commond line
            if( _userSpecifiedInstrumentNumberList.Count == 0)
            {
                // Haven't specified an instrument, assume its the first one
                thisInst = (BTC4149Control)_Btc4149InstrumentList[0];

            }
            else if (_userSpecifiedInstrumentNumberList.Count == 1)
            {
                int instrumentNumberKey = _userSpecifiedInstrumentNumberList[0];
                thisInst = (BTC4149Control)_instrumentNumberToControlInterfaceMap[instrumentNumberKey];

            }
            else
            {
                // BT Terminal can only be set on 1 instrument at a time.
                Console.WriteLine("Too many instruments specified.");
                Console.WriteLine("This option can only be applied to one instrument at a time.");
                return;
            }

            if (thisInst != null)
            {
                if ( BluetoothTerminalModeEnum.OFF != terminalMode )
                {
                    thisInst.SetBluetoothTerminalMode(terminalMode);

                   if (BluetoothTerminalModeEnum.ASCII == terminalMode)
                    {
                        Console.WriteLine("Connecting to Bluetooth module terminal.");
                        Console.WriteLine("Press Control-C to exit terminal mode.");

                        bool userRequestedExit = false;
                        // Setting e.Cancel keeps the process alive after Ctrl-C, so the loop can
                        // end and turn terminal mode off before returning.
                        Console.CancelKeyPress += (sender, e) =>
                        {
                            e.Cancel = true; // keep the program running, normal behavior would be to quit right away.
                            // This captured local is the only way the loop ends normally.
                            userRequestedExit = true;
                        };

                        SerialPort instSerialPort = thisInst.GetInstrumentSerialPort();

                        while(!userRequestedExit)
                        {
                            ConsoleKeyInfo keyPressed;
                            keyPressed = new ConsoleKeyInfo();

                            // Check to see if user has entered data.
                            if (Console.KeyAvailable)
                            {
                                // user entered something.. read it
                                keyPressed = Console.ReadKey(true);

                                // Echo the data
                                if (ConsoleKey.Enter == keyPressed.Key)
                                {
                                    Console.WriteLine();
                                }
                                else if (ConsoleKey.Backspace == keyPressed.Key)
                                {
                                    // Backspace erases the last shown character: move back,
                                    // overwrite it with a space, then move back again.
                                    Console.Write("\b \b");
                                }
                                else
                                {
                                    Console.Write(keyPressed.KeyChar);
                                }

                                // Send data out serial port to Bluetooth module
                                if (userRequestedExit != true)
                                {
                                    try
                                    {
                                        // Each key is sent as its character, e.g. Enter sends a
                                        // carriage return.
                                        instSerialPort.Write(keyPressed.KeyChar.ToString());
                                    } catch(SystemException )
                                    {
                                        Console.WriteLine("The bluetooth terminal is not avaliable, exiting.");
                                        return;
                                    }
                                }
                            } // end if (Console.KeyAvailable)

                            // Check serial port for bluetooth terminal input
                            string serialDataIn = instSerialPort.ReadExisting();
                            // Module output is printed as it arrives, interleaved with the local
                            // echo.
                            if( !string.IsNullOrEmpty(serialDataIn))
                            {
                                Console.Write(serialDataIn);
                            } // end check for serial port data

                        } // end while(userDidNotRequestExit)
                        
                        Console.WriteLine("Disconnecting from Bluetooth terminal.");
                        // Runs only after Ctrl-C, so the instrument leaves terminal mode once the
                        // user is done.
                        thisInst.SetBluetoothTerminalMode(BluetoothTerminalModeEnum.OFF);
                    }
                    else if( BluetoothTerminalModeEnum.UPDATE == terminalMode)
                    {
                        SerialPort instSerialPort = thisInst.GetInstrumentSerialPort();
                        Console.WriteLine("Entering Bluetooth module firmware update mode.");
                        Console.Write("Bluetooth module is on: ");
                        // The user needs this port name for the external update tool.
                        Console.WriteLine(instSerialPort.PortName);
                        Console.WriteLine("Use the Bluetooth firmware update utility to download new firmware.");
                        Console.WriteLine("Reboot instrument after Bluetooth module update is complete.");
                    } // End if BluetoothTerminalModeEnum.ASCII
                } // end if( BluetoothTerminalModeEnum.OFF != terminalMode )
                else
                {
                    thisInst.SetBluetoothTerminalMode(BluetoothTerminalModeEnum.OFF);
                }
            }
        }

        /// <summary>
        /// Sends each line of a text file to the Bluetooth module as a command, one at a time, and
        /// prints each response. The module's parser is brought into a known state first.
        /// </summary>
        private void processNewBluetoothFile(string filename)
        {
            BTC4149Control thisInst = null;
            // Check to see if an instrument has been specified on the commond line
            if (_userSpecifiedInstrumentNumberList.Count == 0)
            {
                // Haven't specified an instrument, assume its the first one
                thisInst = (BTC4149Control)_Btc4149InstrumentList[0];

            }
            else if (_userSpecifiedInstrumentNumberList.Count == 1)
            {
                int instrumentNumberKey = _userSpecifiedInstrumentNumberList[0];
                thisInst = (BTC4149Control)_instrumentNumberToControlInterfaceMap[instrumentNumberKey];

            }
            else
            {
                // BT Terminal can only be set on 1 instrument at a time.
                Console.WriteLine("Too many instruments specified.");
                Console.WriteLine("This option can only be applied to one instrument at a time.");
                return;
            }

            if (thisInst != null)
            {
                TextReader inputFile;

                try
                {
                    // The file is opened before terminal mode is switched on, so a missing file
                    // leaves the instrument untouched.
                    inputFile = new StreamReader(filename);
                }
                catch(SystemException )
                {
                    Console.WriteLine("ERROR: Unable to open file: " + filename);
                    return;
                }

                // Stale bytes in both directions are dropped so the first reply read belongs to
                // the sync probe.
                thisInst.SetBluetoothTerminalMode(BluetoothTerminalModeEnum.ASCII);
                SerialPort instSerialPort = thisInst.GetInstrumentSerialPort();
                instSerialPort.DiscardOutBuffer();
                instSerialPort.DiscardInBuffer();

                // The parsing of the ascii commands in the module can get out of sync.  Send CR up and check
                // for a result.  If it sends back a "error", then it is back in sycn.
                //
                bool isBluetoothParserInSync = false;
                // At most 10 probes with a one-second wait each, so giving up takes about 10
                // seconds.
                int loopCount = 10;
                while (!isBluetoothParserInSync && loopCount-- > 0)
                {
                    instSerialPort.Write("\r");
                    Thread.Sleep(1000);

                    string responseFromModule = null;
                    try
                    {
                        // A read timeout or other failure leaves responseFromModule null, and the
                        // loop tries again.
                        responseFromModule = instSerialPort.ReadLine();
                    }
                    catch (Exception )
                    {
                        // handle time out but don't do anything with it..
                    }
                    // The match is exact and case-sensitive. A null response compares unequal, and
                    // any extra character such as a trailing carriage return makes it fail.
                    if (string.Compare(responseFromModule, "ERROR") == 0)
                    {
                        isBluetoothParserInSync = true;
                        // Buffers are cleared again so leftovers from the probe are not read as
                        // the reply to the first file command.
                        instSerialPort.DiscardOutBuffer();
                        instSerialPort.DiscardInBuffer();
                    }
                } // end while...

                // If the parser is still out of sync, then return an error.
                if (!isBluetoothParserInSync)
                {
                    Console.WriteLine("ERROR: unable to sync with bluetooth parser.  No commands sent.");
                    Console.WriteLine("Disconnecting from Bluetooth terminal.");
                    // Leaves terminal mode and closes the file before returning, so the instrument
                    // is not left in ASCII mode.
                    thisInst.SetBluetoothTerminalMode(BluetoothTerminalModeEnum.OFF);
                    inputFile.Close();
                    return;
                }

                // Send each line in the file to the module...
                Console.WriteLine("Sending commands to bluetooth module:");
                
                // Every line is sent, including empty lines and lines starting with "//"; nothing
                // is skipped here.
                string commandFromFileLine = inputFile.ReadLine();
                while (commandFromFileLine != null)
                {
                    Console.WriteLine("");
                    Console.WriteLine("Command ->" + commandFromFileLine);
                 
                    // Commands end with a carriage return, the same terminator as the sync probe.
                    commandFromFileLine += '\r';
                    instSerialPort.Write(commandFromFileLine);
                    Thread.Sleep(100); // at 115200 this will only give us 3 chars, however its faster for the user.

                    try
                    {

                        // ReadLine waits up to the port's ReadTimeout. A timeout lands in the
                        // catch, and the next command is still sent.
                        string responseFromModule = instSerialPort.ReadLine();
                        // The reply's carriage return is removed before printing.
                        responseFromModule = responseFromModule.Trim('\r');

                        Console.WriteLine("Response ->" + responseFromModule);
                        // Drops anything after the first reply line so it is not read as the reply
                        // to the next command.
                        instSerialPort.DiscardInBuffer();
                    }
                    catch(Exception )
                    {
                        Console.WriteLine("No response from bluetooth module.");
                    }

                    commandFromFileLine = inputFile.ReadLine();
                } // endof (commandFromFileLine != null)
                inputFile.Close();

                Console.WriteLine("Disconnecting from Bluetooth terminal.");
                thisInst.SetBluetoothTerminalMode(BluetoothTerminalModeEnum.OFF);

            } // end if (thisInst != null)
        }  // End processNewBluetoothFile()

        /// <summary>
        /// Prints a header line and the value for every connected instrument, ignoring any
        /// selection. When the instrument does not support the setting, "(option not supported)" is
        /// printed after the long name.
        /// </summary>
        private void QueryConnectedInstrumentsAndPrintValue(BTC4149Setting whichSetting)
        {
            foreach (IBTC4149DotNetInterface thisInstInterface in _Btc4149InstrumentList)
            {
                PtdInstrumentInfo instInfo = thisInstInterface.getInstrumentInfo();
                Console.WriteLine(InstrumentNumberAndTypeText(instInfo));
                if (instInfo.ModelTypeEnum == InstrumentType.BTC_4149)
                {
                    BTC4149InstrumentCommandInfo queryCmd = _Btc4149InstrumentCmdCollection.FindInstrumentCommandInfo_BTC_4149(whichSetting);
                    if (!QueryInstrumentAndPrintValue_BTC_4149(queryCmd, instInfo.InstrumentConnectionNumber))
                    {
                        Console.WriteLine(_settingToLongNameMap[whichSetting] + " (option not supported)");
                    }
                } // endif
                Console.WriteLine(" "); // a little spacer line

            } // End foreach

        } // end QueryConnectedInstrumentsAndPrintValue()

        /// <summary>
        /// Returns false, printing nothing, when the command is null or the setting is not valid
        /// for that instrument; otherwise prints the value and returns true.
        /// </summary>
        private bool QueryInstrumentAndPrintValue_BTC_4149(BTC4149InstrumentCommandInfo queryCommand, int instrumentNumber)
        {
            bool retValue = false;
            BTC4149Setting allSetting = BTC4149Setting.INVALID_SETTING;

            if (queryCommand != null)
            {
                allSetting = _Btc4149InstrumentCmdCollection.convertBTC4149SettingToAllSetting(queryCommand.InstrumentSetting);
                if (optionValidForSpecificInstruments(allSetting, instrumentNumber))
                {
                    string instResponse = QueryInstrument_BTC_4149(queryCommand, instrumentNumber);

                    // See if its a BT address, if it is, move the colons.
                    if (BTC4149Setting.SETTING_BT_ADDRESS == allSetting)
                    {
                        StringBuilder colonSeparatedAddress = new StringBuilder();

                        // The reply has the form "<long name> <address>", so everything after the
                        // first space gets colons, e.g. "<long name> 001A7DDA7113" becomes "<long
                        // name> 00:1A:7D:DA:71:13". With no space, or a space at position 0, the
                        // reply is printed unchanged.
                        int index_beginning_address = instResponse.IndexOf(' ');
                        if (0 < index_beginning_address)
                        {
                            colonSeparatedAddress.Append(instResponse.Substring(0, index_beginning_address));
                            colonSeparatedAddress.Append(' ');

                            string searchableSubstring = instResponse.Substring(index_beginning_address + 1);
                            string macAddressWithColons = convertBtAddressIntoColonSeparatedString(searchableSubstring);
                            colonSeparatedAddress.Append(macAddressWithColons);

                            instResponse = colonSeparatedAddress.ToString();
                        }
                    } // end if SETTING_BT_ADDRESS

                    Console.WriteLine(instResponse);
                    retValue = true;
                }
            }

            
            return retValue;
        }

        /// <summary>
        /// Returns "&lt;long name&gt; &lt;value&gt;", where value is the instrument reply after its
        /// first '='. For example, a reply "VOL=12" becomes "&lt;long name&gt; 12". A reply without
        /// '=' gives IndexOf -1, and Substring(0) keeps the whole reply.
        /// </summary>
        private string QueryInstrument_BTC_4149(BTC4149InstrumentCommandInfo queryCommand, int instrumentNumber)
        {
            int index;
            // Throws KeyNotFoundException when the number is not a connection number in the map.
            BTC4149Control instControlInterface = (BTC4149Control)_instrumentNumberToControlInterfaceMap[instrumentNumber];
            string retVal = instControlInterface.QueryInstrument(queryCommand.InstrumentSetting);

            // lets strip the return string to just the data so it can be displayed nicer
            index = retVal.IndexOf('=');
            // since we're removing the "<CMD>=" the index + 1 is guarnteed to be on the next char or better. Never -1.
            retVal = retVal.Substring(index + 1);

            
            StringBuilder sendValue = new StringBuilder();
            sendValue.Append(queryCommand.LongName);
            sendValue.Append(" ");
            sendValue.Append(retVal);
            return sendValue.ToString();
        } // End

        /// <summary>
        /// With one instrument, settings go to the given file name. Otherwise one file per
        /// instrument is written, with '_' and the serial number inserted before the extension,
        /// e.g. "cfg.txt" with serial 1234 becomes "cfg_1234.txt".
        /// </summary>
        private void SaveCurrentSettingsToFile(string filename)
        {
            TextWriter saveFile = null;

            int numInstruments = _Btc4149InstrumentList.Count;
            if (1 == numInstruments)
            {
                // Only 1 instrument has been found user specifies an instrument.  Save settings for that instrument
                try
                {
                    // StreamWriter overwrites an existing file with the same name.
                    saveFile = new StreamWriter(filename);
                }
                catch (Exception)
                {
                    StringBuilder echoToConsole = new StringBuilder();
                    echoToConsole.Append("ERROR: unable to create file:");
                    echoToConsole.Append(filename);
                    Console.WriteLine(echoToConsole.ToString());
                    return;
                }

                // echo to console
                {
                    StringBuilder echoToConsole = new StringBuilder();
                    echoToConsole.Append("Saving current settings to: ");
                    echoToConsole.Append(filename);
                    Console.WriteLine(echoToConsole.ToString());
                }

                // The only instrument is addressed as number 0.
                queryInstrumentValuesAndSaveToFile(saveFile, 0);

                // flush the savefile and close it before exiting
                saveFile.Flush();
                saveFile.Close();

                Console.WriteLine("Save completed.");
            } // End if (1 == numInstruments)
            else
            {
                // More than one instrument has been connected.. save the power on config of all connected instruments.
                // using name_serialnumber.txt.  If we don't save its name_0.txt for instrument # 0 and name_1.text for instrument # 1
                foreach (IBTC4149DotNetInterface thisInstInterface in _Btc4149InstrumentList)
                {
                    PtdInstrumentInfo instInfo = thisInstInterface.getInstrumentInfo();

                    // Path.GetDirectoryName returns an empty string for a bare file name, and
                    // Path.Combine then gives just the name, so such files land in the current
                    // directory.
                    string filenameWithoutExtension = Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename));
                    string extension = Path.GetExtension(filename);

                    StringBuilder filenameWithSerialNumber = new StringBuilder();
                    filenameWithSerialNumber.Append(filenameWithoutExtension);
                    filenameWithSerialNumber.Append('_');
                    filenameWithSerialNumber.Append(instInfo.SerialNumberString);
                    filenameWithSerialNumber.Append(extension);

                    try
                    {
                        saveFile = new StreamWriter(filenameWithSerialNumber.ToString());
                    }
                    catch (Exception)
                    {
                        StringBuilder echoToConsole = new StringBuilder();
                        echoToConsole.Append("ERROR: unable to create file:");
                        echoToConsole.Append(filenameWithSerialNumber.ToString());
                        Console.WriteLine(echoToConsole.ToString());
                        // A failed create returns at once. Files already written for earlier
                        // instruments are kept.
                        return;
                    }

                    // echo to console
                    {
                        StringBuilder echoToConsole = new StringBuilder();
                        echoToConsole.Append("Saving current settings to: ");
                        echoToConsole.Append(filenameWithSerialNumber.ToString());
                        Console.WriteLine(echoToConsole.ToString());
                    }

                    queryInstrumentValuesAndSaveToFile(saveFile, instInfo.InstrumentConnectionNumber);

                    // flush the savefile and close it before exiting
                    saveFile.Flush();
                    saveFile.Close();

                    Console.WriteLine("Save completed.");
                }

            } // End if()-else
        } // End SaveCurrentSettingsToFile

        /// <summary>
        /// Writes a "//" header, then one "&lt;long name&gt; &lt;value&gt;" line per command except
        /// the read-only address and BT firmware version, then the profile/codec pairs. The header
        /// lines are skipped by LoadSettingsFromFile.
        /// </summary>
        private void queryInstrumentValuesAndSaveToFile(TextWriter saveFile, int instrumentNumber)
        {
            InstrumentType instrumentType = GetInstrumentTypeForSpecificInstrument(instrumentNumber);
            PtdInstrumentInfo instInfo = _Btc4149InstrumentList[instrumentNumber].getInstrumentInfo();

            saveFile.WriteLine("//-------------------------------------");
            // Local time, formatted with the invariant culture set in Main.
            saveFile.WriteLine("// File date:       " + DateTime.Now.ToString());
            saveFile.WriteLine("// Instrument type: " + instrumentType.ToString());
            saveFile.WriteLine("// Instrument SN:   " + instInfo.SerialNumberString);
            saveFile.WriteLine("// Firmware ver:    " + instInfo.SwVerString);
            saveFile.WriteLine("//-------------------------------------");

            // query instrument and save it off...
            foreach (BTC4149InstrumentCommandInfo cmdInfo in _BTC4149InstrumentCommandList)
            {
                // set this flag to true to save the data,
                // set it to false for read-only/query only settings
                bool processSetting = true;

                BTC4149Setting sSetting = cmdInfo.InstrumentSetting;
                switch (sSetting)
                {
                    // query only settings, so dont save them..
                    case BTC4149Setting.SETTING_BT_ADDRESS:
                    // Read-only values are left out so that loading the file back does not try to
                    // set them.
                    case BTC4149Setting.SETTING_BT_MODULE_FW_VERSION:
                        {
                            processSetting = false;
                            break;
                        }
                    default:
                        break;
                }

                if (processSetting)
                {
                    string response = QueryInstrument_BTC_4149(cmdInfo, instrumentNumber);
                    Console.WriteLine(response);
                    saveFile.WriteLine(response);
                }
            } // End foreach

            // Save Bonded Profile/Codec list
            BTC4149Control thisInst = (BTC4149Control)_instrumentNumberToControlInterfaceMap[instrumentNumber];
            _getProfileCodecListAndWriteToFileAndEchoToConsole(thisInst, saveFile);


        } // End queryInstrumentValuesAndSaveToFile

        /// <summary>
        /// Reads the file as command-line tokens. Lines starting with "//" and empty lines are
        /// skipped, every other line is split on single spaces, and all tokens are parsed together
        /// as one argument list.
        /// </summary>
        private void LoadSettingsFromFile(string filename)
        {
            TextReader loadFile = null;
            try
            {
                loadFile = new StreamReader(filename);
            }
            catch (Exception)
            {
                Console.WriteLine("ERROR: unable to open file - " + filename);
                return;
            }


            // The intent of this list is to build a long string of all the options so the command line 
            // parser can parse all of the options at one time.  Not per line.  This allows the required
            // option checking to work so we don't need to create a new command line ruleset just for this
            // type of parsing.
            List<string> commandLineParserOptions = new List<string>();

            // add comments for the file before listing the parameters
            string line = loadFile.ReadLine();

            while (line != null)
            {
                // Only a line that begins exactly with "//" is a comment; leading spaces make it
                // an option line.
                if (line.StartsWith("//") || line.Length == 0)
                {
                    // its a comment or an empty line.. so ignore it...
                    line = loadFile.ReadLine();
                    continue;
                }

                // get all options from a single line.
                string[] lineOfOptions = line.Split(' ');
                // Split(' ') keeps empty tokens for repeated spaces, e.g. "a  b" gives "a", "" and
                // "b", and the empty token reaches the parser.
                commandLineParserOptions.AddRange(lineOfOptions);
                line = loadFile.ReadLine();
            }
            // The file is closed before parsing, so a parse failure leaves no open handle.
            loadFile.Close();

            string[] optionsInFile = commandLineParserOptions.ToArray();

            // Command Line Options
            var fileLoadOptions = new AllFileLoadOptions();
            // A separate parser and a separate AllFileLoadOptions are used, so the file accepts
            // only the options that class defines.
            var options = new CommandLineParser(new CommandLineParserSettings(Console.Out));    //override default output of Console.Error

            // A parse failure aborts the whole load, so nothing from the file is applied.
            if (!options.ParseArguments(optionsInFile, fileLoadOptions))
            {
                 Console.WriteLine("\n ERROR: File load failed because invalid option(s) were found in file: " + filename);
                 return;
            } // end if (!options.ParseArguments(args, options))

            ProcessParsedFileLoadOptions(fileLoadOptions);
          
        } // End LoadSettingsFromFile()

        /// <summary>
        /// Called from both no-work paths of the constructor; the flag keeps the banner to a single
        /// print.
        /// </summary>
        private void PrintCLIVersionInfo()
        {
            if (!_cliVersionInfoDisplayed)
            {
                _cliVersionInfoDisplayed = true;
                StringBuilder versionInfo = new StringBuilder();
                versionInfo.AppendLine("Example Instruments Co, BTC-4149 Control Utility");
                versionInfo.AppendLine("Version " + CLIVersionString);
                Console.WriteLine(versionInfo.ToString());
            } // End if
        } // End PrintCLIVersionInfo()

        private void PrintHelpUsageLine()
        {
            Console.WriteLine("\n/? or --help for usage information");
        }

        /// <summary>
        /// 
        /// \param[in] searchString can be a serial number or temporary index to the instrument that you want to control.
        /// \return index instrument number you are searching for, or -1 if a match could not be found.
        ///
        /// </summary>
        private int GetInstrumentNumberFromString(string searchString)
        {
            // -1 means no instrument matched.
            int instrumentNumberIndex = -1;

            // Check to see if the user has specified the instrument number or serial number
            foreach (IBTC4149DotNetInterface thisInstInterface in _Btc4149InstrumentList)
            {
                // The first instrument in list order whose connection number text or serial number
                // equals the string wins. The connection number is compared as its decimal text,
                // so "0" matches instrument 0 but "00" does not.
                PtdInstrumentInfo instInfo = thisInstInterface.getInstrumentInfo();

                // match on connection number (instrument number aka index)
                if (string.Equals(instInfo.InstrumentConnectionNumber.ToString(), searchString))
                {
                    instrumentNumberIndex = instInfo.InstrumentConnectionNumber;
                    break; // we're done..
                }

                // match on serial number
                if (instInfo.SerialNumberString.Equals(searchString))
                {
                    // Serial numbers match exactly and case-sensitively.
                    instrumentNumberIndex = instInfo.InstrumentConnectionNumber;
                    break; // we're done...
                }

            } // End foreach

            return (instrumentNumberIndex);
        } // End GetInstrumentNumberFromString()

        /// <summary>
        /// The argument is used as a position in _Btc4149InstrumentList; an out-of-range value
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        private InstrumentType GetInstrumentTypeForSpecificInstrument(int instrumentNumber)
        {
           return _Btc4149InstrumentList[instrumentNumber].getInstrumentInfo().ModelTypeEnum;
        }

        /// <summary>
        /// True when every BTC_4149 in the list supports the setting; an empty list also gives
        /// true. Any SystemException during the checks counts as unsupported.
        /// </summary>
        private bool optionValidForAllConnectedInstruments(BTC4149Setting allSetting)
        {
            bool retVal = true;

            try
            {
                foreach (IBTC4149DotNetInterface thisInst in _Btc4149InstrumentList)
                {
                    if (thisInst.getInstrumentInfo().ModelTypeEnum == InstrumentType.BTC_4149)
                    {
                        BTC4149Setting optionToCheck = _Btc4149InstrumentCmdCollection.ConvertAllSettingToBTC4149Setting(allSetting);
                        if (!_Btc4149InstrumentCmdCollection.isSettingValid(optionToCheck))
                        {
                            retVal = false;
                        } // End if (!_Btc4149InstrumentCmdCollection....)                        
                    } // End if (BTC_4149)
                } // End
            }
            catch (SystemException)
            {
                retVal = false;
            } // end try {} catch{}
            
            return (retVal);
        } // End optionValidForAllConnectedInstruments()

        /// <summary>
        /// True when the value is legal for every BTC_4149 in the list; an empty list also gives
        /// true. Exceptions are not caught here.
        /// </summary>
        private bool valueIsValidForAllConnectedInstruments(BTC4149Setting whichSetting, object testValue)
        {
            bool retVal = true;
            foreach (IBTC4149DotNetInterface thisInstInterface in _Btc4149InstrumentList)
            {
                if (thisInstInterface.getInstrumentInfo().ModelTypeEnum == InstrumentType.BTC_4149)
                {
                    // convert allSetting into specific instrument setting
                    BTC4149Setting optionToCheck = _Btc4149InstrumentCmdCollection.FindInstrumentCommandInfo_BTC_4149(whichSetting).InstrumentSetting;
                    if (!_Btc4149InstrumentCmdCollection.isLegalValue(optionToCheck, testValue))
                    {
                        retVal = false;
                    } // End if (!_Btc4149InstrumentCmdCollection....)
                } // End if (BTC_4149)
            } // End

            return (retVal);
        } // End valueIsValidForAllConnectedInstruments()

        /// <summary>
        /// Finds the instrument by connection number. A number that matches no instrument leaves
        /// instInfo null, and the ModelTypeEnum access throws NullReferenceException.
        /// </summary>
        private bool optionValidForSpecificInstruments(BTC4149Setting allSetting, int instrumentNumber)
        {
            bool retVal = false;
            PtdInstrumentInfo instInfo = null;

            // find specific instrument we want
            foreach (IBTC4149DotNetInterface thisInstInterface in _Btc4149InstrumentList)
            {
                PtdInstrumentInfo iInfo = thisInstInterface.getInstrumentInfo();
                if (iInfo.InstrumentConnectionNumber == instrumentNumber)
                {
                    instInfo = iInfo;
                    break;
                }
            }

            if (instInfo.ModelTypeEnum == InstrumentType.BTC_4149)
            {
                // convert all setting into specific instrument setting
                BTC4149Setting optionToCheck = _Btc4149InstrumentCmdCollection.ConvertAllSettingToBTC4149Setting(allSetting);
                if (true == _Btc4149InstrumentCmdCollection.isSettingValid(optionToCheck))
                {
                    retVal = true;
                }
            }

            return (retVal);
        } // End optionValidForSpecificInstruments()

        /// <summary>
        /// Returns true for any model other than BTC_4149, because only BTC_4149 limits are
        /// checked.
        /// </summary>
        private bool isValueLegalForSpecificInstrument(BTC4149Setting whichSetting, int instrumentNumber, object testValue)
        {
            bool retVal = true;

            // find specific instrument we want
            if (_Btc4149InstrumentList[instrumentNumber].getInstrumentInfo().ModelTypeEnum == InstrumentType.BTC_4149)
            {
                // convert all setting into specific instrument setting
                BTC4149Setting optionToCheck = _Btc4149InstrumentCmdCollection.FindInstrumentCommandInfo_BTC_4149(whichSetting).InstrumentSetting;
                if (!_Btc4149InstrumentCmdCollection.isLegalValue(optionToCheck, testValue))
                {
                    retVal = false;
                } // End if (!_Btc4149InstrumentCmdCollection....)
            } // End if (BTC_4149)

            return (retVal);
        } // End isValueLegalForSpecificInstrument()

        /// <summary>
        /// Produces text like "Instrument # 0 (&lt;model&gt;)".
        /// </summary>
        private string InstrumentNumberAndTypeText(PtdInstrumentInfo instInfo)
        {
            string InstrumentModelText = InstrumentModelEnum.InstrumentTypeToModelString(GetInstrumentTypeForSpecificInstrument(instInfo.InstrumentConnectionNumber));

            StringBuilder instDescriptionAsText = new StringBuilder();
            instDescriptionAsText.Append("Instrument # ");
            instDescriptionAsText.Append(instInfo.InstrumentConnectionNumber);
            instDescriptionAsText.Append(" (" + InstrumentModelText + ")");
            return instDescriptionAsText.ToString();
        }

        /// <summary>
        /// Prints every command's value, then the profile/codec pairs, open connections and paired
        /// devices. Commands the instrument does not support are skipped silently.
        /// </summary>
        private void ListSettingsForInstrument(PtdInstrumentInfo instInfo)
        {
            Console.WriteLine("Listing settings for " + InstrumentNumberAndTypeText(instInfo));
 
            if (instInfo.ModelTypeEnum == InstrumentType.BTC_4149)
            {
                //List supported instrument parameters
                foreach (BTC4149InstrumentCommandInfo queryCmd in _BTC4149InstrumentCommandList)
                {
                    QueryInstrumentAndPrintValue_BTC_4149(queryCmd, instInfo.InstrumentConnectionNumber);
                  
                } // endforeach

                BTC4149Control thisInst = (BTC4149Control)_instrumentNumberToControlInterfaceMap[instInfo.InstrumentConnectionNumber];
                _getProfileCodecListAndDisplayToConsole(thisInst);
                _getOpenBtConnectionsAndDisplayToConsole(thisInst);
                _getPairedDevicesListAndDisplayToConsole(thisInst);
            } // End if()
            // Writing "\r" through WriteLine gives a carriage return followed by the line
            // terminator, which acts as a blank separator line.
            Console.WriteLine("\r");   // add a line between instrument listings
        } // End ListSettingsForInstrument()

        /// <summary>
        /// Only the first selected instrument is named in the message.
        /// </summary>
        private void PrintNonSupportedOptionString(BTC4149Setting setting, List<int> instNumber)
        {
            string allOptionAsString = _settingToLongNameMap[setting];
            PtdInstrumentInfo instInfo = _Btc4149InstrumentList[instNumber[0]].getInstrumentInfo();

            // state that the instrument are unable to support certain option
            StringBuilder echoToConsole = new StringBuilder();
            echoToConsole.Append(instInfo.ModelString);
            echoToConsole.Append(" does not support option: ");
            echoToConsole.Append(allOptionAsString);
            Console.WriteLine(echoToConsole.ToString());
        } // PrintNonSupportedOptionString()

        /// <summary>
        /// Prints the value and the allowed [min max] for that instrument's command. Floats use
        /// MinFloat/MaxFloat and ints use MinInt/MaxInt; any other value type prints an empty value
        /// and range.
        /// </summary>
        private void PrintNonSupportedValueString(BTC4149Setting whichSetting, object testValue, int instNumber)
        {
            // get passed in value as a string
            string passedInVal = null;
            string allOptionAsString = _settingToLongNameMap[whichSetting];
            PtdInstrumentInfo instInfo = _Btc4149InstrumentList[instNumber].getInstrumentInfo();

            string minVal = null;
            string maxVal = null;

            if (instInfo.ModelTypeEnum == InstrumentType.BTC_4149)
            {
                BTC4149InstrumentCommandInfo thisAllCommandInfo = _Btc4149InstrumentCmdCollection.FindInstrumentCommandInfo_BTC_4149(whichSetting);

                if (testValue is float)
                {
                    passedInVal = ((float)testValue).ToString();
                    minVal = thisAllCommandInfo.MinFloat.ToString();
                    maxVal = thisAllCommandInfo.MaxFloat.ToString();
                }
                else if (testValue is int)
                {
                    passedInVal = ((int)testValue).ToString();
                    minVal = thisAllCommandInfo.MinInt.ToString();
                    maxVal = thisAllCommandInfo.MaxInt.ToString();
                }
            }

            // state that the instrument are unable to support certain option
            StringBuilder echoToConsole = new StringBuilder();
            echoToConsole.Append("Value: ");
            echoToConsole.Append(passedInVal);
            echoToConsole.Append(" for option: ");
            echoToConsole.Append(allOptionAsString);
            echoToConsole.Append(" is out of range for ");
            echoToConsole.AppendLine(instInfo.ModelString);
            echoToConsole.Append("Valid range is: [");
            echoToConsole.Append(minVal + " ");
            echoToConsole.Append(maxVal + "]");
            Console.WriteLine(echoToConsole.ToString());
        } // PrintNonSupportedValueString()


        private void PrintAllInstNoSupport(BTC4149Setting setting)
        {
            string optionStringName = _settingToLongNameMap[setting];

            // state that the instrument are unable to support certain option
            Console.WriteLine("Option: " + optionStringName + " is not supported by all connected instruments.");
        } // PrintAllInstNoSupport()


        /// <summary>
        /// Value types other than float and int print an empty value.
        /// </summary>
        private void PrintAllInstDoNotSupportValue(BTC4149Setting whichSetting, object testValue)
        {
            string passedInVal = null;
            string optionStringName = _settingToLongNameMap[whichSetting];

            if (testValue is float)
            {
                passedInVal = ((float)testValue).ToString();
            }
            else if (testValue is int)
            {
                passedInVal = ((int)testValue).ToString();
            }

            // state that the instrument are unable to support certain option
            StringBuilder echoToConsole = new StringBuilder();
            echoToConsole.Append("Value: ");
            echoToConsole.Append(passedInVal);
            echoToConsole.Append(" for option: ");
            echoToConsole.Append(optionStringName);
            echoToConsole.Append(" is out of range for all connected instruments.");
            Console.WriteLine(echoToConsole.ToString());
        } // PrintAllInstDoNotSupportValue()


        /// <summary>
        /// Accepted when every instrument supports the setting. Otherwise it is accepted only when
        /// exactly one instrument is selected and that instrument supports it. Each refusal prints
        /// its own message.
        /// </summary>
        private bool isSettingSupported(BTC4149Setting whichSetting, List<int> whichInstruments)
        {
            bool settingIsValid = false;


            // First check to see if all the instruments support the setting
            if (optionValidForAllConnectedInstruments(whichSetting))
            {
                settingIsValid = true;
            }
            else if (1 == _userSpecifiedInstrumentNumberList.Count)
            {
                // Next check to see if we can set it for a specific instrument
                if (optionValidForSpecificInstruments(whichSetting, _userSpecifiedInstrumentNumberList[0]))
                {
                    settingIsValid = true;
                }
                else
                {
                    PrintNonSupportedOptionString(whichSetting, _userSpecifiedInstrumentNumberList);
                }
            }
            else
            {
                PrintAllInstNoSupport(whichSetting);
            }

            return (settingIsValid);
        } // End 

        /// <summary>
        /// Accepted when the value is legal for every instrument. Otherwise, when one instrument is
        /// selected or only one is connected, that instrument alone decides, using position 0 when
        /// none is selected. For example, with two instruments, none selected, and a value legal on
        /// only one, the value is refused with a message.
        /// </summary>
        private bool rangeCheckValue(BTC4149Setting whichSetting, List<int> whichInstruments, object testValue)
        {
            bool settingIsValid = false;

            // First check to see if the value will work for all connected instruments
            if (valueIsValidForAllConnectedInstruments(whichSetting, testValue))
            {
                settingIsValid = true;
            }
            else if (1 == _userSpecifiedInstrumentNumberList.Count || 1 == _Btc4149InstrumentList.Count())
            {
                // Next check to see if value will work for a single instrument
                int instNumberToQuery = 0;   //assume this instrument if only 1 connected
                if (1 == _userSpecifiedInstrumentNumberList.Count)
                {
                    instNumberToQuery = whichInstruments[0];
                }

                if (isValueLegalForSpecificInstrument(whichSetting, instNumberToQuery, testValue))
                {
                    settingIsValid = true;
                }
                else
                {
                    PrintNonSupportedValueString(whichSetting, testValue, instNumberToQuery);
                }
            }
            else
            {
                PrintAllInstDoNotSupportValue(whichSetting, testValue);
            }

            return (settingIsValid);
        } // End 

        /// <summary>
        /// Refused unless exactly one instrument is connected. The capture always goes to the
        /// instrument at list position 0 and map key 0.
        /// </summary>
        private void CaptureScreenToFile(string filename, int instrumentNumber)
        {
            if (1 != _Btc4149InstrumentList.Count)
            {
                Console.WriteLine("ERROR - this command only works if there is 1 instrument connected.");
                return;
            }

            // find specific instrument we want
            if (_Btc4149InstrumentList[0].getInstrumentInfo().ModelTypeEnum == InstrumentType.BTC_4149)
            {
                ((BTC4149Control)_instrumentNumberToControlInterfaceMap[0]).SaveScreenCaptureToFile(filename);
            }
            else
            {
                Console.WriteLine("The connected instrument does not support screen capture.");
            }
        }  // End Screen Capture To file

        private void writeArrayToTxtFile(byte[] dataArray, TextWriter outputFile, uint sampleRate)
        {
            // write sample # (time) + value on each line
            uint totalNumSamplesBeingWritten = 0;
            double time;
            double timeMultiplier = 1.0 / (sampleRate);
            
            foreach (byte b in dataArray)
            {
                // new sample every byte
                
                for (int i = 7; i >= 0; --i)
                {
                    int thisBit = b & 1 << i; // in C, 0 is false, anything else is true.. There is no zero bit
                    if (thisBit > 0)
                    {
                        thisBit = 1;
                    }
                    else
                    {
                        thisBit = -1;
                    }
                    time = timeMultiplier * totalNumSamplesBeingWritten++;
                    outputFile.WriteLine("{0},{1}", time.ToString("N012"), thisBit);
                }
            } // End foreach
        } // End writeArrayToTxtFile()

        /// <summary>
        /// Maps 44100 and 48000 to their enum values. Any other rate prints an error, leaves FsEnum
        /// as Invalid and returns false; the exit code is unchanged.
        /// </summary>
        private bool convertFsIntoFsEnum( int fsFreqInt, out BTC4149DotNetInterface.SampleRateEnum FsEnum)
        {
            bool validInput = false;
            FsEnum = BTC4149DotNetInterface.SampleRateEnum.Invalid;

            if (44100 == fsFreqInt)
            {
                validInput = true;
                FsEnum = BTC4149DotNetInterface.SampleRateEnum.SR_44100;
            }
            else if (48000 == fsFreqInt)
            {
                validInput = true;
                FsEnum = BTC4149DotNetInterface.SampleRateEnum.SR_48000;
            }
            else
            {
                Console.WriteLine("ERROR: " + fsFreqInt.ToString() + " is not a supported sample rate.");
                Console.WriteLine("Supported sample rate values are: 44100, 48000.");
            }

            return (validInput);
        } // End 

    } // End public class btc4149
} // End namespace BTC4149CommandLineUtility
