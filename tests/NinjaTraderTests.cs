/*
 * Checks that Tokenize fills the record's fields by position from a comma-separated line, drops
 * values past the last field, and leaves fields beyond a short line's end as empty strings rather
 * than null.
 */
using NinjaTrader.NinjaScript.Adapters;
using Xunit;

namespace SelneBex.Velocity.Tests
{
    public class NinjaTraderTests
    {
        [Fact]
        public void Tokenize_fills_the_fields_in_declaration_order_from_a_full_line_and_a_short_one()
        {
            MasterFileRecord full = new MasterFileRecord();
            // The value after the one that lands in TickerwithUniqueCode has no field, so it must
            // not shift or break the others.
            full.Tokenize("22,RELIANCE,Reliance Industries,NSE,EQ,EQ,0,1,XX,31-12-2026,N,1,Equity,EQUITY,0.05,INE002A01018,RELIANCE_22,ignored");
            Assert.Equal("22", full.Token);
            Assert.Equal("Reliance Industries", full.SymbolName);
            Assert.Equal("31-12-2026", full.ExpiryDate);
            Assert.Equal("0.05", full.ticksize);
            Assert.Equal("RELIANCE_22", full.TickerwithUniqueCode);

            MasterFileRecord shortLine = new MasterFileRecord();
            // Two values fill only Token and Ticker.
            shortLine.Tokenize("23,TCS");
            Assert.Equal("TCS", shortLine.Ticker);
            Assert.Equal("", shortLine.SymbolName);
            Assert.Equal("", shortLine.TickerwithUniqueCode);
        }
    }
}
