using System.Collections.Generic;

namespace taldario.PDFCreator.Conversion.Jobs.Jobs
{
    /// <summary>
    /// The user tokens of a document as key/value pairs.
    /// </summary>
    public class UserToken
    {
        public Dictionary<string, string> KeyValueDict { get; } = new Dictionary<string, string>();

        public void AddKeyValuePair(string key, string value)
        {
            KeyValueDict.Add(key, value);
        }
    }
}
