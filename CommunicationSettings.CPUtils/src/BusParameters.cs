/*
 * Holds eleven integer bus settings as a mutable bag with no checks or logic, so any int,
 * including zero or a negative value, is stored as given. Values come either all at once through
 * the full constructor or one by one after the parameterless one.
 */
namespace CommunicationSettings.CPUtils
{
    public class BusParameters
    {
        public int BPTSlot { get; set; }
        public int BPMinTsdr { get; set; }
        public int BPMaxTsdr { get; set; }
        public int BPTset { get; set; }
        public int BPTqui { get; set; }
        public int BPGapFactor { get; set; }
        public int BPRetryLimit { get; set; }
        public int BPTrdy { get; set; }
        public int BPTid1 { get; set; }
        public int BPTid2 { get; set; }
        public int BPTtr { get; set; }
        /// <summary>
        /// Assigns each argument to the property of the same name, in the same order as the
        /// parameter list.
        /// </summary>
        public BusParameters(int bPTSlot, int bPMinTsdr, int bPMaxTsdr, int bPTset, int bPTqui, int bPGapFactor, int bPRetryLimit, int bPTrdy, int bPTid1, int bPTid2, int bPTtr)
        {
            BPTSlot = bPTSlot;
            BPMinTsdr = bPMinTsdr;
            BPMaxTsdr = bPMaxTsdr;
            BPTset = bPTset;
            BPTqui = bPTqui;
            BPGapFactor = bPGapFactor;
            BPRetryLimit = bPRetryLimit;
            BPTrdy = bPTrdy;
            BPTid1 = bPTid1;
            BPTid2 = bPTid2;
            BPTtr = bPTtr;
        }
        /// <summary>
        /// Leaves every property at 0 until it is set.
        /// </summary>
        public BusParameters() { }
    }
}
