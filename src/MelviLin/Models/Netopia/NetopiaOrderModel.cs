/*
 * Plain settable data classes describing an order request: a numeric platform code, an account
 * profile id, an order and a callback string.
 */
using System.Security.Claims;
using System.Security.Cryptography;

namespace MelviLin.Models.Netopia
{
    public class NetopiaOrderModel
    {

        /// <summary>
        /// Platform code
        /// </summary>
        public int platform { get; set; }
        public Account account { get; set; }
        public Order order { get; set; }
        public string callback { get; set; }

        /// <summary>
        /// Sets nothing, so platform stays zero and the other properties stay null until assigned.
        /// </summary>
        public NetopiaOrderModel() { }
    }

    public class Account
    {
        /// <summary>
        /// Profile ID
        /// </summary>
        public string id { get; set; }
        public Account() { }

    }
}
