namespace FENRAVO.TranslationAPI
{
    /// <summary>
    /// Where the translation server is and the key it is called with.
    /// </summary>
    public class ServerSettings
    {
        /// <summary>
        /// The server's base address, ending with '/', e.g. http://127.0.0.1:5000/.
        /// </summary>
        public string ServerBaseAddress { get; set; }

        public string Key { get; set; }
    }
}
