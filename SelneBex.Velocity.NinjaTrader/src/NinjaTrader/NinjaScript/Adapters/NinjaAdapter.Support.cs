/*
 * Holds plain data types for the adapter: a record that fills its public string fields from one
 * comma-separated line, a request object carrying bars, a completion callback and progress, and an
 * L1 subscription tying an instrument to per-instrument callbacks. Field values are matched to
 * columns purely by position, with no header lookup.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using Gurock.SmartInspect;
using Exception = System.Exception;
namespace NinjaTrader.NinjaScript.Adapters
{
    internal class MasterFileRecord
    {
        /// <summary>
        /// Reflection yields every public instance field that is not readonly, so all the string
        /// fields below take part in parsing, in the order GetFields returns them.
        /// </summary>
        private List<System.Reflection.FieldInfo> GetMembersList()
        {
            return GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                            .Where((field) => !field.IsInitOnly).ToList();
        }

        public void Tokenize(string line)
        {
            try
            {
                string[] fields = line.Split(',');
                if (fields != null)
                {
                    List<System.Reflection.FieldInfo> lstFields = GetMembersList();

                    // The column index advances with each field. With a line of 3 columns, only
                    // the first 3 fields returned are assigned and the rest keep their current
                    // values. Columns beyond the field count are ignored.
                    int i = 0;
                    foreach (System.Reflection.FieldInfo field in lstFields)
                    {
                        if (i < fields.Length)
                        {
                            field.SetValue(this, fields[i]);
                        }
                        i++;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure is logged through SmartInspect and swallowed, so fields set before the
                // exception keep their new values.
                SiAuto.Main.LogException(ex);
            }
        }
        /// <summary>
        /// Each field starts as an empty string, so a column absent from a short line reads as ""
        /// rather than null.
        /// </summary>
        public string Token = "";
        public string Ticker = "";
        public string SymbolName = "";
        public string Exchange = "";
        public string XchType = "";
        public string Series = "";
        public string StrikePrice = "";
        public string MktLot = "";
        public string OptionType = "";
        public string ExpiryDate = "";
        public string SIType = "";
        public string SegmentId = "";
        public string AssetClass = "";
        public string InstrumentType = "";
        public string ticksize = "";
        public string ISINNumber = "";
        public string TickerwithUniqueCode = "";
    }

    internal class BarsRequest
    {
        public int request_id;
        private bool is_completed;

        public NinjaTrader.Data.IBars Bars { get; set; }
        public System.Action<NinjaTrader.Data.IBars, NinjaTrader.Cbi.ErrorCode, string> BarsCallback { get; set; }
        public NinjaTrader.Core.IProgress Progress { get; set; }
    }


    internal class L1Subscription
    {
        public NinjaTrader.Cbi.Instrument Instrument { get; set; }                  // instrument that L1Subscription points to
        /// <summary>
        /// Sorted by instrument key, so each instrument can hold only one callback in this list.
        /// </summary>
        public SortedList<NinjaTrader.Cbi.Instrument, Action<NinjaTrader.Data.MarketDataType, double, long, DateTime, long>> L1Callbacks = new SortedList<NinjaTrader.Cbi.Instrument, Action<NinjaTrader.Data.MarketDataType, double, long, DateTime, long>>();               // callbacks, indexed by instrument, registered for L1 updates on that instrument which point to this L1 subscription
    }

}
