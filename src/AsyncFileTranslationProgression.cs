/*
 * Holds the progress state of an asynchronous file translation batch as read from JSON, and turns
 * it into a percentage and a localized status message. Serialized members map to lowercase JSON
 * names, with timestamps as Unix times and the status as its enum name string. RequestId stays
 * outside the payload, and RetrieveMissing lets a newer, partial snapshot take unset fields from
 * an earlier one.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using FENRAVO.Common;
using FENRAVO.Common.APIService.Data;
using FENRAVO.TranslationAPI.Multipart.Properties;
using System;
using System.Runtime.Serialization;

namespace FENRAVO.TranslationAPI.Multipart
{
    [DataContract()]
    public class AsyncFileTranslationProgression : WarningError
    {
        /// <summary>
        /// Excluded from serialization, so it is never read from a response; it keeps a value only
        /// through direct assignment or RetrieveMissing.
        /// </summary>
        [IgnoreDataMember()]
        public String RequestId { get; set; }

        [DataMember(Name = "batchId")]
        public String BatchId { get; set; }

        [DataMember(Name = "createdAt")]
        [JsonConverter(typeof(UnixDateTimeConverter))]
        public DateTime? CreatedAt { get; set; }

        /// <summary>
        /// Read from the JSON "description" field and appended to the message for the error and
        /// waiting statuses.
        /// </summary>
        [DataMember(Name = "description")]
        public String ErrorDescription { get; set; }

        [DataMember(Name = "expireAt")]
        [JsonConverter(typeof(UnixDateTimeConverter))]
        public DateTime? ExpireAt { get; set; }

        [DataMember(Name = "finishedAt")]
        [JsonConverter(typeof(UnixDateTimeConverter))]
        public DateTime? FinishedAt { get; set; }

        /// <summary>
        /// Starts as false, so RetrieveMissing replaces it only when something has set it to null.
        /// </summary>
        [DataMember(Name = "cancelled")]
        public bool? Cancelled { get; set; } = false;

        [DataMember(Name = "status")]
        [JsonConverter(typeof(StringEnumConverter))]
        public AsyncFileTranslationStatus Status { get; set; }

        [DataMember(Name = "finishedSteps")]
        public int? FinishedSteps { get; set; }

        [DataMember(Name = "totalSteps")]
        public int? TotalSteps { get; set; }

        [IgnoreDataMember()]
        public int? ProgressionInPercent
        {
            get
            {
                // A zero total returns null to avoid dividing by zero; a null total or finished
                // count also yields null through lifted nullable arithmetic.
                if (this.TotalSteps == 0)
                {
                    return null;
                } // else

                // Integer division truncates, so 3 of 7 steps gives 300 / 7 = 42.
                return (100 * this.FinishedSteps) / TotalSteps;
            }
        }

        public String ProgressionMessage
        {
            get
            {
                // For the error and waiting statuses, ": " and the description are appended; a
                // null description formats as empty, leaving only the name and ": ".
                switch (this.Status)
                {
                    case AsyncFileTranslationStatus.Error:
                        return AsyncFileTranslationStatus.Error.GetLocalizedDisplayName() + string.Format(": {0}", ErrorDescription);
                    case AsyncFileTranslationStatus.WaitingForReconnection:
                        return AsyncFileTranslationStatus.WaitingForReconnection.GetLocalizedDisplayName() + string.Format(": {0}", ErrorDescription);
                    case AsyncFileTranslationStatus.WaitingForRetry:
                        return AsyncFileTranslationStatus.WaitingForRetry.GetLocalizedDisplayName() + string.Format(": {0}", ErrorDescription);
                    case AsyncFileTranslationStatus.Export:
                        return AsyncFileTranslationStatus.Export.GetLocalizedDisplayName();
                    case AsyncFileTranslationStatus.Import:
                        return AsyncFileTranslationStatus.Import.GetLocalizedDisplayName();
                    case AsyncFileTranslationStatus.Pending:
                        return AsyncFileTranslationStatus.Pending.GetLocalizedDisplayName();
                    case AsyncFileTranslationStatus.Registered:
                        return AsyncFileTranslationStatus.Registered.GetLocalizedDisplayName();
                    case AsyncFileTranslationStatus.Finished:
                        return AsyncFileTranslationStatus.Finished.GetLocalizedDisplayName();
                    case AsyncFileTranslationStatus.Started:
                        // The percentage is shown only when both step counts are known and the
                        // total is not zero; otherwise the plain started text is used.
                        if (ProgressionInPercent.HasValue)
                        {
                            return string.Format(Resources.Status_Started_Translating_Progression, this.ProgressionInPercent);
                        }
                        else
                        {
                            return Resources.Status_Started;
                        }
                    // Any status not listed above yields an empty message.
                    default:
                        return String.Empty;
                }

            }
        }

        /// <summary>
        /// Fills only fields that are still empty or null from another snapshot, so values already
        /// set here win; Status and ErrorDescription are never copied, and a null source leaves
        /// everything unchanged.
        /// </summary>
        public void RetrieveMissing(AsyncFileTranslationProgression from)
        {
            if(from == null) { return; }
            if (String.IsNullOrEmpty(this.RequestId)) this.RequestId = from.RequestId;
            if (String.IsNullOrEmpty(this.BatchId)) this.BatchId = from.BatchId;
            if (!this.Cancelled.HasValue) this.Cancelled = from.Cancelled;
            if (!this.CreatedAt.HasValue) this.CreatedAt = from.CreatedAt;
            if (!this.ExpireAt.HasValue) this.ExpireAt = from.ExpireAt;
            if (!this.FinishedAt.HasValue) this.FinishedAt = from.FinishedAt;
            if (!this.TotalSteps.HasValue) this.TotalSteps = from.TotalSteps;
            if (!this.FinishedSteps.HasValue) this.FinishedSteps = from.FinishedSteps;
        }
    }
}
