/*
 * Lists the states of a file translation. Under the data contract, the six states from Finished
 * onward map to the lowercase strings given by their EnumMember values.
 */
using System.Runtime.Serialization;
using FENRAVO.Common;

namespace FENRAVO.TranslationAPI.Multipart
{
    /// <summary>Status of a translation</summary>
    [DataContract]
    [Localization(ResourceType = typeof(Properties.Resources))]
    public enum AsyncFileTranslationStatus 
    {
        /// <summary>
        /// Zero is the default enum value, so an unset status reads as Unknown.
        /// </summary>
        Unknown = 0,
        WaitingForReconnection = 1,
        WaitingForRetry = 2,
        
        [EnumMember(Value = "finished")]
        Finished = 3,
        
        [EnumMember(Value = "registered")]
        Registered = 4,

        [EnumMember(Value = "import")]
        Import = 5 ,

        [EnumMember(Value = "started")]
        Started = 6 ,

        [EnumMember(Value = "pending")]
        Pending = 7 ,

        [EnumMember(Value = "export")]
        Export = 8,

        [EnumMember(Value = "error")]
        Error = 9
    }
}
