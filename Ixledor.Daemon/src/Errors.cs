using System;
using System.Runtime.Serialization;

/// <summary>
/// An error code and its text; code 0 means no error.
/// </summary>
[Serializable]
[DataContract]
public class Errors
{
    [DataMember]
    public uint errorCode;
    [DataMember]
    public string errorText = string.Empty;
}
