// Stand-in for the NinjaTrader 8 types that the plug-in names. NinjaTrader 8, the program that
// loads the plug-in, is not rebuilt, and none of these members is called.
namespace NinjaTrader.Data
{
    public interface IBars
    {
    }

    public enum MarketDataType
    {
    }
}

namespace NinjaTrader.Cbi
{
    public class Instrument
    {
    }

    public enum ErrorCode
    {
    }
}

namespace NinjaTrader.Core
{
    public interface IProgress
    {
    }
}
