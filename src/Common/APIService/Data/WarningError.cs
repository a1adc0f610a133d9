using System.Runtime.Serialization;

namespace FENRAVO.Common.APIService.Data
{
    /// <summary>
    /// Base of the service's JSON answers: a body that carries an error holds it here.
    /// </summary>
    [DataContract]
    public class WarningError
    {
        [DataMember(Name = "error")]
        public ErrorMessage Error { get; set; }
    }

    [DataContract]
    public class ErrorMessage
    {
        [DataMember(Name = "message")]
        public string Message { get; set; }
    }
}
