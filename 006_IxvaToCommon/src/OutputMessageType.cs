namespace IxvaTo.Common
{
    public enum OutputMessageTypeEnum
    {
        /// <summary>
        /// Warn is 3 here but 2 in MessageLevel, so converting between these two enums by number
        /// alone gives the wrong level.
        /// </summary>
        Error = 1,
        Info = 2,
        Warn = 3
    }

    // ReSharper disable once InconsistentNaming
    public enum MessageLevel
    {
        Error = 1,
        Warning = 2,
        Info = 3,
        Alert = 4
    }

    // ReSharper disable once InconsistentNaming
    public enum MessageTypeEnum
    {
        /// <summary>
        /// Starting at 1 means default(MessageTypeEnum) is 0 and matches no named member.
        /// </summary>
        Any = 1,
        BBox = 2
    }
}
