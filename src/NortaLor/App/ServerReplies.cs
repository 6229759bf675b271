/*
 * Data contracts for JSON replies, each field mapped by the Name on its DataMember attribute.
 * Members a reply does not contain keep their defaults: null for strings and nested objects, false
 * for bools, zero for Interval.
 */
namespace NortaLor.App
{
    /// <summary>
    /// Answer holds the fields of several reply kinds at once; any reply fills only the members
    /// whose names it contains.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    sealed class Answer
    {
        /// <summary>
        /// A reply without "ok" leaves Ok false.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "ok")] public bool Ok;
        [System.Runtime.Serialization.DataMember(Name = "token")] public string Token;
        [System.Runtime.Serialization.DataMember(Name = "message")] public string Message;
        [System.Runtime.Serialization.DataMember(Name = "error")] public string Error;
        [System.Runtime.Serialization.DataMember(Name = "status")] public string Status;
        [System.Runtime.Serialization.DataMember(Name = "active")] public bool Active;
        [System.Runtime.Serialization.DataMember(Name = "planChanged")] public bool PlanChanged;
        [System.Runtime.Serialization.DataMember(Name = "until")] public string Until;
        [System.Runtime.Serialization.DataMember(Name = "code")] public string Code;
        [System.Runtime.Serialization.DataMember(Name = "poll")] public string Poll;
        [System.Runtime.Serialization.DataMember(Name = "url")] public string Url;
        [System.Runtime.Serialization.DataMember(Name = "interval")] public int Interval;
        /// <summary>
        /// Nested object; null when the reply has no "user".
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "user")] public AnswerUser User;

        // Lemon Squeezy license endpoint
        [System.Runtime.Serialization.DataMember(Name = "activated")] public bool Activated;
        /// <summary>
        /// The license members use snake_case JSON names, unlike the camelCase names above; each
        /// Name string must match the reply key exactly.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "valid")] public bool Valid;
        /// <summary>
        /// Nested license objects; each stays null when its key is absent.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "instance")] public LsInstance Instance;
        [System.Runtime.Serialization.DataMember(Name = "meta")] public LsMeta Meta;
        [System.Runtime.Serialization.DataMember(Name = "license_key")] public LsKey LicenseKey;
    }

    [System.Runtime.Serialization.DataContract]
    sealed class AnswerUser
    {
        [System.Runtime.Serialization.DataMember(Name = "username")] public string Username;
        [System.Runtime.Serialization.DataMember(Name = "globalName")] public string GlobalName;
    }

    [System.Runtime.Serialization.DataContract]
    sealed class LsInstance
    {
        [System.Runtime.Serialization.DataMember(Name = "id")] public string Id;
    }

    [System.Runtime.Serialization.DataContract]
    sealed class LsMeta
    {
        /// <summary>
        /// The JSON keys product_name and variant_name map to the shorter field names Product and
        /// Variant.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "product_name")] public string Product;
        [System.Runtime.Serialization.DataMember(Name = "variant_name")] public string Variant;
    }

    [System.Runtime.Serialization.DataContract]
    sealed class LsKey
    {
        [System.Runtime.Serialization.DataMember(Name = "status")] public string Status;
    }
}
