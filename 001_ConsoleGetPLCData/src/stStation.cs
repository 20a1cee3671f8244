/*
 * Holds one station's address, port, identifiers and error text as a struct, so assignments copy
 * every field.
 */
namespace ConsoleGetPLCData
{
    public struct stStation
    {
        public string ip;
        public int port;
        public string ZCID;

        public int readDiffTime;

        public string strError;
        public string ZCName;
        public string MeterTYPE;
        public string NetTYPE;
    }
}
