/*
 * An exception type whose message can carry the failing command's SQL and parameter values.
 */
using System;
using System.Data.Common;
using System.Runtime.Serialization;

namespace LanriDor.SFSDataAdapters
{
    [Serializable]
    public class SFSDbException : DbException
    {
        public string CommandText { get; private set; }

        public SFSDbException()
        {
        }

        public SFSDbException(string msg)
            : base(msg)
        {
        }

        protected SFSDbException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public SFSDbException(string message, DbException innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Builds CommandText from the SQL followed by one name=value line per parameter. Byte
        /// arrays appear as hex pairs, so {1, 255} gives "01-FF", and a null value gives "name=".
        /// </summary>
        public SFSDbException(DbCommand command, DbException innerException)
            : base(innerException.Message, innerException)
        {
            CommandText = command.CommandText + "\r\n";
            foreach (DbParameter par in command.Parameters)
            {
                object val = par.Value;
                if (val != null && par.Value.GetType() == typeof(byte[]))
                {
                    val = BitConverter.ToString((byte[])val);
                }
                CommandText += par.ParameterName + "=" + (val != null ? val.ToString() : null) + "\r\n";
            }
        }

        /// <summary>
        /// The other constructors leave CommandText null, so their message ends with "SQL:".
        /// </summary>
        public override string Message
        {
            get
            {
                return base.Message + "\r\nSQL:" + CommandText;
            }
        }
    }
}
