/*
 * Declares Netopia payment creation and confirmation, plus a synchronous mapping from a unit
 * identifier string to its numeric unit id.
 */
using System.Threading.Tasks;
using MelviLin.Models.Netopia;

namespace MelviLin.Interfaces
{
    public interface INetopiaService
    {
        Task<NetopiaConfirmResponse> ConfirmPayment(NetopiaResponse netopiaRequestModel);

        Task<NetopiaResponse> AddPayment(NetopiaPaymentRequest netopiaPaymentRequest, int unitId, string orderId, int? idPerson);

        int GetUnitId(string unitIdentifier);
    }
}
