/*
 * Gives integer codes to quote, volume and open-interest fields; the explicit values matter, so
 * renumbering changes what already serialized values mean.
 */
using System;

namespace SelneBex.Velocity
{
    [Serializable]
    public enum SelneBexFields
    {
        BID = 1,
        ASK = 2,
        HIGH = 3,
        LOW = 4,
        OPEN = 5,
        /// <summary>
        /// Codes 6 and 9 are skipped, so the values are not one contiguous range.
        /// </summary>
        PREV = 7,
        CHANGE = 8,
        TRADEVOL = 10,
        TOTALVOL = 11,
        OPENINTEREST = 12,
        BIDSIZE = 13,
        ASKSIZE = 14,
        /// <summary>
        /// From here codes run consecutively from 4109 to 4115.
        /// </summary>
        LAST = 4109,
        LAST_SNAPSHOT = 4110,
        TRADEVOL_SNAPSHOT = 4111,
        AUX1 = 4112,
        AUX2 = 4113,
        AVERAGE = 4114,
        PREV_OI = 4115,
    }
}
