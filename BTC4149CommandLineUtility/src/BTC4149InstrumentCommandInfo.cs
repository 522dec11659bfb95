/*
 * Holds a fixed table that maps each command-line long option name to a BTC4149Setting and gives
 * inclusive int and float bounds for it, and answers lookups against that table. Each collection
 * instance builds its own table in the constructor. Every query is a linear scan that compares
 * InstrumentSetting. Lookups return the matching row, its long name, whether a row exists, or
 * whether a boxed int or float lies within the row's bounds. The two conversion methods return
 * their argument unchanged because one setting enum serves both views.
 */
using BTC4149DotNetInterface;
using System.Collections.Generic;

namespace BTC4149CommandLineUtility
{
    /// <summary>
    /// One row of the command table: a long option name, the setting it drives, and the inclusive
    /// bounds that isLegalValue tests against. A row whose bounds are all zero admits only 0 or
    /// 0.0.
    /// </summary>
    internal class BTC4149InstrumentCommandInfo
    {
        public BTC4149InstrumentCommandInfo(string longName, BTC4149DotNetInterface.BTC4149Setting whichSetting, int minInt, int maxInt, float minFloat, float maxFloat)
        {
            LongName = longName;
            InstrumentSetting = whichSetting;
            MinInt = minInt;
            MaxInt = maxInt;
            MinFloat = minFloat;
            MaxFloat = maxFloat;
        }

        #region Properties

        public string LongName { get; set; }
        public BTC4149DotNetInterface.BTC4149Setting InstrumentSetting { get; set; }

        public int MinInt { get; set; }
        public int MaxInt { get; set; }

        public float MinFloat { get; set; }
        public float MaxFloat { get; set; }

        #endregion
    }

    internal class BTC4149InstrumentCommandCollection
    {
        /// <summary>
        /// Assigned once by the constructor and never replaced; every lookup below scans it in
        /// order.
        /// </summary>
        private List<BTC4149InstrumentCommandInfo> _BTC4149InstrumentCommandList;

        public BTC4149InstrumentCommandCollection()
        {
            _BTC4149InstrumentCommandList = BuildBTC4149InstrumentCommandList();
        }

        private List<BTC4149InstrumentCommandInfo> BuildBTC4149InstrumentCommandList()
        {
            // Fourteen rows, and no setting appears twice, so first-match and last-match lookups
            // agree. Rows with bounds 0,0, such as the name, address, role and pin, carry no real
            // numeric range. The timeout, volume, mic gain and MITM rows give matching int and
            // float limits; for example, --avrcp-raw-volume allows 0 through 127.
            return new List<BTC4149InstrumentCommandInfo>
            { 
                new BTC4149InstrumentCommandInfo("--audio-source",              BTC4149DotNetInterface.BTC4149Setting.SETTING_DATA_REAR_PANEL_SOURCE,    0,  0,     0.0f, 0.0f),
                new BTC4149InstrumentCommandInfo("--bluetooth-name",            BTC4149DotNetInterface.BTC4149Setting.SETTING_BT_FRIENDLY_NAME,          0,  0,     0.0f, 0.0f),
                new BTC4149InstrumentCommandInfo("--bluetooth-address",         BTC4149DotNetInterface.BTC4149Setting.SETTING_BT_ADDRESS,                0,  0,     0.0f, 0.0f),
                new BTC4149InstrumentCommandInfo("--role",                      BTC4149DotNetInterface.BTC4149Setting.SETTING_BT_ROLE,                   0,  0,     0.0f, 0.0f),
                new BTC4149InstrumentCommandInfo("--rear-panel-fs",             BTC4149DotNetInterface.BTC4149Setting.SETTING_REAR_PANEL_SAMPLE_RATE,    0,  0,     0.0f, 0.0f),
                new BTC4149InstrumentCommandInfo("--bluetooth-timeout",         BTC4149DotNetInterface.BTC4149Setting.SETTING_BT_COMMAND_TIMEOUT,        0,  120,   0.0f, 120.0f),
                new BTC4149InstrumentCommandInfo("--avrcp-volume",              BTC4149DotNetInterface.BTC4149Setting.SETTING_AVRCP_VOLUME,              0,  15,    0.0f, 15.0f),
                new BTC4149InstrumentCommandInfo("--avrcp-raw-volume",          BTC4149DotNetInterface.BTC4149Setting.SETTING_RAW_AVRCP_VOLUME,          0,  127,   0.0f, 127.0f),
                new BTC4149InstrumentCommandInfo("--hfp-volume",                BTC4149DotNetInterface.BTC4149Setting.SETTING_HFP_VOLUME,                0,  15,    0.0f, 15.0f),
                new BTC4149InstrumentCommandInfo("--hfp-mic-gain",              BTC4149DotNetInterface.BTC4149Setting.SETTING_HFP_MIC_GAIN,              0,  15,    0.0f, 15.0f),
                new BTC4149InstrumentCommandInfo("--man-in-the-middle",         BTC4149DotNetInterface.BTC4149Setting.SETTING_MITM_STATE,                0,  1,     0.0f, 1.0f),
                new BTC4149InstrumentCommandInfo("--pair-pin",                  BTC4149DotNetInterface.BTC4149Setting.SETTING_BT_PAIR_PIN,               0,  0,     0.0f, 0.0f),
                new BTC4149InstrumentCommandInfo("--hfp-sco-role",              BTC4149DotNetInterface.BTC4149Setting.SETTING_HFP_SCO_ROLE,              0,  0,     0.0f, 0.0f),
                new BTC4149InstrumentCommandInfo("--class-of-device",            BTC4149DotNetInterface.BTC4149Setting.SETTING_BT_COD,                   0,  0,  0.0f, 0.0f)
            };
        }

        /// <summary>
        /// Get BTC4149 Instrument Command List
        /// </summary>
        /// <returns></returns>
        public List<BTC4149InstrumentCommandInfo> GetBTC4149InstrumentCommandList()
        {
            // Returns the live list rather than a copy, so a caller that adds or removes rows
            // changes what every later lookup sees.
            return (_BTC4149InstrumentCommandList);
        }

        /// <summary>
        /// Find instrument command info using all setting...
        /// </summary>
        /// <param name="whichSetting"></param>
        /// <returns></returns>
        public BTC4149InstrumentCommandInfo FindInstrumentCommandInfo_BTC_4149(BTC4149DotNetInterface.BTC4149Setting whichSetting)
        {
            // Returns the first row whose setting matches, or null when the setting has no row.
            BTC4149InstrumentCommandInfo result = null;

            foreach (var info in _BTC4149InstrumentCommandList)
            {
                if (info.InstrumentSetting == whichSetting)
                {
                    result = info;
                    break;
                }
            }

            return (result);
        }

        /// <summary>
        /// Get BTC4149 instrument command info
        /// </summary>
        /// <param name="whichSetting"></param>
        /// <returns></returns>
        public BTC4149InstrumentCommandInfo GetInstrumentCommandInfoForSetting(BTC4149DotNetInterface.BTC4149Setting whichSetting)
        {
            // Same scan and result as FindInstrumentCommandInfo_BTC_4149: the first match, or
            // null.
            BTC4149InstrumentCommandInfo result = null;

            // All setting same as instrument setting for this instrument...
            // so can use BTC 4149 setting in comparison
            foreach(var info in _BTC4149InstrumentCommandList)
            {
                if (info.InstrumentSetting == whichSetting)
                {
                    result = info;
                    break;
                }
            }

            return (result);
        }


        public BTC4149DotNetInterface.BTC4149Setting convertBTC4149SettingToAllSetting(BTC4149DotNetInterface.BTC4149Setting instrumentSetting)
        {
            // All settings = instrument setting for this instrument
            return (instrumentSetting);
        }

        public BTC4149DotNetInterface.BTC4149Setting ConvertAllSettingToBTC4149Setting(BTC4149DotNetInterface.BTC4149Setting instrumentSetting)
        {
            // All settings = instrument setting for this instrument
            return (instrumentSetting);
        }

        /// <summary>
        /// Get long name for a given setting
        /// </summary>
        /// <param name="whichSetting"></param>
        /// <returns></returns>
        public string GetLongNameForSetting(BTC4149DotNetInterface.BTC4149Setting whichSetting)
        {
            // This fallback text is returned when no row matches. The loop has no break, so the
            // last matching row wins; given unique settings, that is the only match.
            string result = "invalid setting";

            foreach (var info in _BTC4149InstrumentCommandList)
            {
                if(info.InstrumentSetting == whichSetting)
                {
                    result = info.LongName;
                }
            }

            return (result);
        }

        /// <summary>
        /// Finds the row and then range-checks by the boxed runtime type: an exact float uses
        /// MinFloat..MaxFloat, an exact int uses MinInt..MaxInt, and any other value (double, long,
        /// string, null) returns false.
        /// </summary>
        public bool isLegalValue(BTC4149DotNetInterface.BTC4149Setting whichSetting, object testValue)
        {
            bool result = false;

            BTC4149InstrumentCommandInfo info = null;

            // Get information object...
            foreach(var tempInfo in _BTC4149InstrumentCommandList)
            {
                if (tempInfo.InstrumentSetting == whichSetting)
                {
                    info = tempInfo;
                    break;
                }
            }

            // The setting must have a row: if none matched, info is still null here and an int or
            // float value throws NullReferenceException.
            if (testValue is float)
            {
                float floatAsObject = (float)testValue;

                // Example: SETTING_HFP_VOLUME with 15.0f passes because 15 <= 15, while 15.5f
                // fails.
                if (floatAsObject >= info.MinFloat && floatAsObject <= info.MaxFloat)
                {
                    result = true;
                }
            }
            else if (testValue is int)
            {
                int intAsObject = (int)testValue;
                // Example: SETTING_BT_COMMAND_TIMEOUT accepts 120 but rejects -1 or 121;
                // SETTING_BT_FRIENDLY_NAME rejects any int but 0 because its bounds are 0,0.
                if (intAsObject >= info.MinInt && intAsObject <= info.MaxInt)
                {
                    result = true;
                }
            }

            return (result);
        }

        /// <summary>
        /// Test if instrument setting is a valid setting
        /// </summary>
        /// <param name="instrumentSetting"></param>
        /// <returns></returns>
        public bool isSettingValid(BTC4149DotNetInterface.BTC4149Setting instrumentSetting)
        {
            // Only reports whether a row exists; it does not look at the bounds.
            bool result = false;

            foreach(var info in _BTC4149InstrumentCommandList)
            {
                if(info.InstrumentSetting == instrumentSetting)
                {
                    result = true;
                    break;
                }
            }

            return (result);
        }
    }
}
