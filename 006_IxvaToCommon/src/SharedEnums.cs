using System;

namespace IxvaTo.Common
{
    // ReSharper disable InconsistentNaming
    public enum SGResultType
    {
        Success = 1,
        Failed = 2
    }

    [Serializable]
    public enum EntityType
    {
        /// <summary>
        /// Starts at 0, so an unset EntityType reads as Site.
        /// </summary>
        Site = 0x00,
        Group = 0x01,
        User = 0x02
    }

    // used for stat logging, don't change the number
    public enum ResourceFailReason
    {
        /// <summary>
        /// Stat logs store these numbers, so renaming is fine but renumbering breaks existing
        /// statistics.
        /// </summary>
        UnknownRequestType = 1,
        QueryMissingKey = 2,
        UnknownProject = 3,
        NoPermissions = 4,
        UnknownResource = 5,
        GeneralError = 6
    }

    public enum LayerAccessType
    {
        Read = 1,
        Write = 2
    }

    public enum LayerErrorType
    {
        General = 1,
        NotFound = 2,
        NotAuthorized = 3,
        // The ErrorType header values of the streamer: no layer named, none of the named layers
        // readable, none of them visible
        NotDefined = 4,
        NonExistenceOrNoPermissions = 5,
        AllHidden = 6
    }
}
