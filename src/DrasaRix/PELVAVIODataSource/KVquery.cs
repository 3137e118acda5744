namespace DrasaRix.PELVAVIODataSource
{
    /// <summary>
    /// A KVlong's key and value carried as the string pairs of a response (keys "K" and "V").
    /// </summary>
    public class KVquery : Dictionary<string, string>
    {
        public KVquery(string v, long k)
        {
            this["K"] = k.ToString();
            this["V"] = v;
        }
    }
}
