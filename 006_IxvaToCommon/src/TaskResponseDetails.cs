using System.Text;
using System.Web;

namespace IxvaTo.Common
{
    /// <summary>
    /// OutputSize is set on its own and is not derived from Data.
    /// </summary>
    public class TaskResponseDetails
    {
        public TaskResponseDetails()
        {
        }

        public string Mimetype { get; set; }
        public long OutputSize { get; set; }
        public byte[] Data { get; set; }
        public string? DataAsASCII
        {
            get
            {
                // Missing or empty data yields an empty string, not null.
                if (Data == null || Data.Length == 0){ return ""; }
                try // guess if the data could be a string/ASCII
                {
                    return Encoding.ASCII.GetString(Data);
                }
                catch
                {
                    return null;  // it's binary, and not a string
                }
            }
        }
    }
}
