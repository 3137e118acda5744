/*
 * Defines plain property classes for a Netopia payment integration: account data, a payment
 * request built from Config, Payment and Order parts, and the confirm and error replies.
 * NetopiaPaymentRequest pairs NetopiaAccountData with the NetopiaRequest body. Payment nests
 * Options, with its Split list, and Instrument. None of the classes holds logic.
 */
using System;
using System.Collections.Generic;

namespace MelviLin.Models.Netopia
{
    public class NetopiaAccount
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string IdTrader { get; set; }
        public string LinkIPNCallback { get; set; }
        public bool IsTest { get; set; }
    }
    public class NetopiaConfirmResponse
    {
        /// <summary>
        /// ErrorCode is an int here but a string in NetopiaErrorModel.
        /// </summary>
        public int ErrorCode { get; set; }
    }

    
    /// <summary>
    /// Netopia Error Model
    /// </summary>
    public class NetopiaErrorModel
    {
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public string ErrorType { get; set; }
        public string Message { get; set; }
        public string Content { get; set; }
    }
    
    public class NetopiaAccountData
    {
        public string PosSignature { get; set; }
        public string AuthenticationKey { get; set; }
        public string Url { get; set; }
    }
    
    public class NetopiaPaymentRequest
    {
        public NetopiaAccountData NetopiaAccountData { get; set; }
        public NetopiaRequest NetopiaRequest { get; set; }
    }

    public class NetopiaRequest
    {
        public Config Config { get; set; }
        public Payment Payment { get; set; }
        public Order Order { get; set; }
    }
    
    /// <summary>
    /// Netopia Request Error Response Model
    /// </summary>
    public class NetopiaRequestErrResponse
    {
        public string Code { get; set; }
        /// <summary>
        /// One entry per rejected field, each with its own code, field name, message and
        /// Attributes.
        /// </summary>
        public List<DetailsRequestErrResponse> Details { get; set; }
        public string Message { get; set; }
    }
    public class DetailsRequestErrResponse
    {
        public AttributesRequestErrResponse Attributes { get; set; }
        public string Code { get; set; }
        public string Field { get; set; }
        public string Message { get; set; }
    }
    public class AttributesRequestErrResponse
    {
        public string Min { get; set; }
    }

    public class Config
    {
        public string EmailTemplate { get; set; }
        public string EmailSubject { get; set; }
        public string CancelUrl { get; set; }
        public string NotifyUrl { get; set; }
        public string RedirectUrl { get; set; }
        public string Language { get; set; }
    }
    public class Payment
    {
        public Options Options { get; set; }
        public Instrument Instrument { get; set; }
        
        /// <summary>
        /// Extra data held as string keys and values.
        /// </summary>
        public Dictionary<string, string> Data { get; set; }
    }
    public class Options
    {
        /// <summary>
        /// Nullable, so an unset installments or bonus count stays null instead of 0.
        /// </summary>
        public int? Installments { get; set; }
        public int? Bonus { get; set; }
        /// <summary>
        /// A list of Split entries, each giving an amount for a posId.
        /// </summary>
        public List<Split> Split { get; set; }
    }
    public class Split
    {
        /// <summary>
        /// The lower-case name is kept as written, so a serializer that maps names as-is emits
        /// posId.
        /// </summary>
        public int posId { get; set; }
        public decimal Amount { get; set; }
    }
    public class Instrument
    {
        public string Type { get; set; }
        public string Account { get; set; }
        /// <summary>
        /// Expiry month and year are nullable, so they may be left unset.
        /// </summary>
        public int? ExpMonth { get; set; }
        public int? ExpYear { get; set; }
        public string SecretCode { get; set; }
        public string Token { get; set; }
    }
}
