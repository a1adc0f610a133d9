namespace FENRAVO.TranslationAPI
{
    /// <summary>
    /// A translation service client.
    /// </summary>
    public interface ITranslationAPI
    {
        /// <summary>
        /// The languages and profile that the calls without options translate with.
        /// </summary>
        TranslationOptions TranslationOptions { get; set; }
    }
}
