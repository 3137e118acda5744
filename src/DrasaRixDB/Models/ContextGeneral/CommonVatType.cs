/*
 * VAT type, VATEX code and company type entities; a VAT type starts with an empty list of its
 * VATEX codes and may name a default one by id.
 */
namespace DrasaRixDB.Models.ContextGeneral;

public partial class CommonVatType
{
    public int Id { get; set; }

    public int? DefaultVatexId { get; set; }

    public virtual ICollection<CommonVatexCode> CommonVatexCodes { get; set; } = new List<CommonVatexCode>();
}

public partial class CommonVatexCode
{
    public int Id { get; set; }

    public int VatTypeId { get; set; }
}

public partial class CommonCompanyType
{
    public int Id { get; set; }
}
