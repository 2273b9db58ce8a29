/*
 * Holds the state of a verification run (an execution time, a file name and a position) and saves
 * it to or loads it from JSON with DataContractJsonSerializer.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Histcopy.Miscellaneous;

[DataContract]
internal class VerifyState {
    [DataMember]
    public DateTime ExecutionDate       = DateTime.Now;

    [DataMember]
    public string FileName              = "";

    [DataMember]
    public long Position                = 0;

    /// <summary>
    /// JSON -> VerifyState
    /// </summary>
    /// <param name="fileName"></param>
    public static VerifyState Read(string fileName, Log log) {
        try {
            if (File.Exists(fileName)) {
                using var stream = File.OpenRead(fileName);
                // When the file is missing, reading throws, or the content does not deserialize to
                // this type, a new default state is returned; exceptions are logged rather than
                // thrown.
                if (new DataContractJsonSerializer(typeof(VerifyState)).ReadObject(stream) is VerifyState result) {
                    return result;
                }
            }
        } catch (Exception ex) {
            log.Write(ex);
        }

        return new();
    }

    /// <summary>
    /// VerifyState -> JSON
    /// </summary>
    /// <param name="fileName"></param>
    public void Write(string fileName) {
        // File.Create truncates an existing file, so each call replaces the saved state.
        using var stream = File.Create(fileName);
        new DataContractJsonSerializer(typeof(VerifyState)).WriteObject(stream, this);
    }
}
