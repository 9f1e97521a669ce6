/*
 * Thread-safe store of output messages grouped by a string key. Add creates a key's list on first
 * use and appends to it, Remove drops a whole group, and the getters read one group or every
 * group.
 */
namespace IxvaTo.Common
{
    public class OutputMessageManager
    {
        /// <summary>
        /// The lock object is static, so all OutputMessageManager instances serialize on it, not
        /// only calls on a single instance.
        /// </summary>
        private static object _dictionaryLocker = new object();
        private Dictionary<string, List<OutputMessage>> outputMessages;

        public OutputMessageManager()
        {
            outputMessages = new Dictionary<string, List<OutputMessage>>();
        }

        public void Add(string key, OutputMessage outputMessage)
        {
            lock (_dictionaryLocker)
            {
                // A null key throws ArgumentNullException from the dictionary.
                if (!outputMessages.ContainsKey(key))
                {
                    outputMessages.Add(key, new List<OutputMessage>());
                }

                outputMessages[key].Add(outputMessage);
            }
        }

        public void Add(string key, OutputMessageTypeEnum outputMessageType, string dataSourceDescription, string relativePath, string layerName, string message, MessageTypeEnum messageType = MessageTypeEnum.Any)
        {
            var outputMessage = OutputMessage.BuildOutputMessage(outputMessageType, dataSourceDescription, relativePath, layerName, message, messageType);
            Add(key, outputMessage);
        }

        public void Remove(string key)
        {
            lock (_dictionaryLocker)
            {
                if (outputMessages.ContainsKey(key))
                {
                    outputMessages.Remove(key);
                }
            }
        }

        public List<OutputMessage> GetOutputMessages(string key)
        {
            lock (_dictionaryLocker)
            {
                // A null or unknown key gives a new empty list. A known key returns the stored
                // list itself, so later Add calls for that key append to the list the caller
                // holds.
                if (key == null || !outputMessages.ContainsKey(key))
                {
                    return new List<OutputMessage>();
                }

                return outputMessages[key];
            }
        }

        public List<OutputMessage> GetAllOutputMessages()
        {
            List<OutputMessage> allMessages = new List<OutputMessage>();
            lock (_dictionaryLocker)
            {
                // Messages are concatenated group by group, in dictionary enumeration order, into
                // a new list that the caller owns.
                foreach (var kvp in outputMessages)
                {
                    allMessages.AddRange(kvp.Value);
                }
            }
            return allMessages;
        }
    }
}
