/*
 * Defines data-transfer classes for API replies and account tasks: int and string key/value pairs,
 * a general reply with a message, an error flag and code maps, password-change helpers, a view of
 * an API credential, and a file-import form. ApiCredential can be filled from an AuthApiCredential
 * database row by copying its scalar fields.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using DrasaRixDB.Models.ContextGeneral;

namespace MelviLin.Models
{
    public class KeyValue
    {
        public int Key { get; set; }
        public string Value { get; set; }

        /// <summary>
        /// A parameterless constructor lets serializers and object initializers create an instance.
        /// </summary>
        public KeyValue()
        {

        }

        public KeyValue(int key, string value)
        {
            Key = key;
            Value = value;
        }
    }

    public class KeyValueString
    {
        public string Key { get; set; }
        public string Value { get; set; }

        public KeyValueString()
        {

        }

        public KeyValueString(string key, string value)
        {
            Key = key;
            Value = value;
        }
    }

    /// <summary>
    /// Response detail DTO
    /// </summary>
    public class ResponseDetailDTO
    {
        public ResponseDetailDTO()
        {

        }

        /// <summary>
        /// Response detail DTO constructor.
        /// </summary>
        /// <param name="msg">The message.</param>
        /// <param name="isError">If is a error.</param>
        /// <param name="errCodes">Error codes.</param>
        /// <param name="id">Entity Id.</param>
        /// <param name="errorCode">Machine-readable error code, stored in Code.</param>
        public ResponseDetailDTO(string msg, bool isError = false, Dictionary<string, string> errCodes = null, int id = 0, string title = null, string errorCode = null)
        {
            // title is missing from the XML comment but is stored in Title. Neither constructor
            // sets Status or List, so they stay null.
            Err = isError;
            Message = msg;
            Title = title;
            ErrCodes = errCodes;
            Id = id;
            Code = errorCode;
        }

        /// <summary>
        /// True marks an error reply; it is false unless isError is passed.
        /// </summary>
        public bool Err { get; set; }

        public string Message { get; set; }

        public string Title { get; set; }

        /// <summary>
        /// Filled from errorCode and kept apart from the ErrCodes map.
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// A string, not a numeric HTTP status.
        /// </summary>
        public string Status { get; set; }

        public Dictionary<string, string> List { get; set; }

        public Dictionary<string, string> ErrCodes { get; set; }

        /// <summary>
        /// Defaults to 0 when no entity id is passed.
        /// </summary>
        public int Id { get; set; }
    }

    public class StringObject
    {
        public string Value { get; set; }

        public StringObject() { }
    }

    public class ChangePasswordCode
    {
        public string Key { get; set; }
        public string Code { get; set; }

        public ChangePasswordCode()
        {

        }
    }

    public class UserForPasswordChange
    {
        public int Id { get; set; }
        public string EmailAddress { get; set; }

        /// <summary>
        /// Unit of the user whose password is being changed.
        /// </summary>
        public int UnitId { get; set; }

        public UserForPasswordChange()
        {

        }
    }
    
    public class ApiCredential
    {
        public int Id { get; set; }

        public int UnitId { get; set; }

        public string Urlapi { get; set; }

        public string ClientId { get; set; }
        
        public string ClientPassword { get; set; }
        
        public string JsonSettings { get; set; }
        
        /// <summary>
        /// Api type fk.
        /// </summary>
        public int ApiTypeId { get; set; }
        
        public string LoginRequestTemplate { get; set; }
        
        public string LoginResponseTemplate { get; set; }
        
        public string Urllogin { get; set; }
        
        /// <summary>
        /// The conversion constructor does not copy this, so it stays null there and only ApiTypeId
        /// is set.
        /// </summary>
        public virtual AuthApiType ApiType { get; set; }

        public ApiCredential()
        {

        }

        /// <summary>
        /// Copies each scalar field from the database row. A null argument throws on the first
        /// read.
        /// </summary>
        public ApiCredential(AuthApiCredential authApiCredential)
        {
            Id = authApiCredential.Id;
            UnitId = authApiCredential.UnitId;
            Urlapi = authApiCredential.Urlapi;
            ClientId = authApiCredential.ClientId;
            ClientPassword = authApiCredential.ClientPassword;
            JsonSettings = authApiCredential.JsonSettings;
            ApiTypeId = authApiCredential.ApiTypeId;
            LoginRequestTemplate = authApiCredential.LoginRequestTemplate;
            LoginResponseTemplate = authApiCredential.LoginResponseTemplate;
            Urllogin = authApiCredential.Urllogin;
        }
    }
    
    public class ImportFileFormModel
    {
        /// <summary>
        /// Both members are nullable, so a form post without a file or without LinkObjects binds
        /// them as null.
        /// </summary>
        public IFormFile? File { get; set; }
        public string? LinkObjects { get; set; }
    }
}
