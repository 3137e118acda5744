/*
 * Unknown is zero, so a default AddressType reads as Unknown.
 */
namespace DrasaRix.PELVAVIODataSource
{
    public enum AddressType
    {
        Unknown = 0,
        Residence = 1,
        Domiciliu = 2,
        Corespondenta = 3,
        SediuSocial = 4,
        PunctDeLucru = 5
    }
}
