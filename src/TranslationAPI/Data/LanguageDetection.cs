using System.Runtime.Serialization;
using FENRAVO.Common.APIService.Data;

namespace FENRAVO.TranslationAPI.Data
{
    /// <summary>
    /// The source language that the server detected, with its confidence.
    /// </summary>
    [DataContract]
    public class LanguageDetection : WarningError
    {
        [DataMember(Name = "detectedLanguage")]
        public string DetectedLanguage { get; set; }

        [DataMember(Name = "detectedLanguageConfidence")]
        public double DetectedLanguageConfidence { get; set; }
    }
}
