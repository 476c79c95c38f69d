/*
 * Records describing a file the program did not recognise and where it was seen. UnknownItem and
 * UnknownSigner serialize with the JSON names given by their attributes. UnknownItem.Key is left
 * out of the JSON and is derived from Sha256, EntryType and Path through UnknownItems.KeyOf, so
 * items with the same three values share a key. UnknownSeen pairs a path and entry type with a
 * trust result.
 */
#nullable disable
using Newtonsoft.Json;
using Services.TrustRating;

namespace Services.Reputation
{
    /// <summary>
    /// Certificate details of an item's signer; Valid is false unless set.
    /// </summary>
    public class UnknownSigner
    {
        [JsonProperty("subject")]
        public string Subject
        {
            get; set;
        }

        [JsonProperty("issuer")]
        public string Issuer
        {
            get; set;
        }

        [JsonProperty("valid")]
        public bool Valid
        {
            get; set;
        }
    }

    public class UnknownItem
    {
        [JsonProperty("sha256")]
        public string Sha256
        {
            get; set;
        }

        [JsonProperty("signer")]
        public UnknownSigner Signer
        {
            get; set;
        }

        [JsonProperty("fileName")]
        public string FileName
        {
            get; set;
        }

        [JsonProperty("entryType")]
        public string EntryType
        {
            get; set;
        }

        [JsonProperty("path")]
        public string Path
        {
            get; set;
        }

        [JsonProperty("appVersion")]
        public string AppVersion
        {
            get; set;
        }

        /// <summary>
        /// Recomputed on every read, so it follows later changes to Sha256, EntryType or Path.
        /// </summary>
        [JsonIgnore]
        public string Key
        {
            get
            {
                return UnknownItems.KeyOf(Sha256, EntryType, Path);
            }
        }
    }

    public class UnknownSeen
    {
        public string Path
        {
            get; set;
        }

        public string EntryType
        {
            get; set;
        }

        public TrustResult Trust
        {
            get; set;
        }

        /// <summary>
        /// Lets the object be created empty and filled through its setters.
        /// </summary>
        public UnknownSeen()
        {
        }

        public UnknownSeen(string path, string entryType, TrustResult trust)
        {
            Path = path;
            EntryType = entryType;
            Trust = trust;
        }
    }
}
