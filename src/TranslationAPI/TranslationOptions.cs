namespace FENRAVO.TranslationAPI
{
    /// <summary>
    /// The languages and profile of a translation; a null or "auto" source asks the server to
    /// detect it.
    /// </summary>
    public class TranslationOptions
    {
        public string SourceLanguage { get; set; }

        public string TargetLanguage { get; set; }

        public string ProfileId { get; set; }

        public bool SourceEqualTarget()
        {
            return string.Equals(SourceLanguage, TargetLanguage);
        }
    }
}
