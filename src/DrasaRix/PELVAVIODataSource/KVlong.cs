/*
 * Holds a long key with a string value and an optional second string, all settable after
 * construction.
 */
namespace DrasaRix.PELVAVIODataSource
{
    public class KVlong
    {
        public KVlong()
        {

        }

        public KVlong(long k, string v, string v1 = null)
        {
            K = k;
            V = v;
            V1 = v1;
        }

        public long K { get; set; }
        public string V { get; set; }
        public string V1 { get; set; }
    }
}
