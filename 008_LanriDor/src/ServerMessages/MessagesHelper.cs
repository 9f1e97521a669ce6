/*
 * Turns a logger event into a server message and stores it through MessagesAPI. The public Add has
 * an event-handler signature taking ExtLogEventArgs. It builds a ServerMessage from the log row
 * (title, text, site, level, time, operation and operator user) and hands it to the private Add,
 * which passes each field to AddMessage. The operator-user lookup is the only step guarded against
 * exceptions.
 */
using System;
using Catalog.MessagesAPI;
using LanriDor.Settings;
using IxvaTo.Common;
using Common = IxvaTo.Common;
using Catalog.Model;

namespace LanriDor.ServerMessages
{
    public class MessagesHelper
    {
        public static void Add(object sender, ExtLogEventArgs args)
        {
            var message = new ServerMessage();
            // The title is "<HostDescription> [<site>] - <title>", with the bracketed part only
            // when a site is named. Host "Srv", site "A" and title "T" give "Srv [A] - T"; with no
            // site the result is "Srv - T".
            message.Title = string.Format("{0} {1}- ", SFSSettings.Instance.HostDescription,
                            (args.LogRowObject.SiteName != null ? "[" + args.LogRowObject.SiteName + "] " : "")) + args.LogRowObject.Title;
            message.Message = args.LogRowObject.Message;
            // A site name that GetServerSite does not resolve leaves SiteObj null.
            message.SiteObj = args.LogRowObject.SiteName != null ? SFSSettings.Instance.GetServerSite(args.LogRowObject.SiteName)?.CatalogItem : null;

            var exceptionMessage = Logger.ParseException(args.LogRowObject.ExceptionObject);
            // Exception text, when there is any, is appended after " Exception: ".
            message.Message += args.LogRowObject != null && !string.IsNullOrEmpty(exceptionMessage) ? " Exception: " + exceptionMessage : "";

            // Only Warn and Error map to levels of their own; any other log level becomes Info.
            switch (args.LogRowObject.LogLevel)
            {
                case LogLevel.Warn:
                    message.Level = MessageLevel.Warning;
                    break;
                case LogLevel.Error:
                    message.Level = MessageLevel.Error;
                    break;
                default:
                    message.Level = MessageLevel.Info;
                    break;
            }
            message.CreationTime = args.LogRowObject.Time;
            // Missing operation values default to Admin and General.
            message.OperationType = args.LogRowObject.OperationTypeEnum != null ? (OperationTypeEnum)args.LogRowObject.OperationTypeEnum : OperationTypeEnum.Admin;
            message.Operation = args.LogRowObject.OperationEnum != null ? (OperationEnum)args.LogRowObject.OperationEnum : OperationEnum.General;
            // Any failure while resolving the operator user is swallowed, so the message is still
            // stored, just without UserObj.
            try
            {
                var userId = args.LogRowObject.OperatorUserId;
                var groupId = args.LogRowObject.OperatorGroupId;
                var siteId = args.LogRowObject.OperatorSiteId;
                if (userId != null)
                {
                    var userObj = Catalog.Model.CatalogAPI.Instance.GetUser((long)userId);
                    if (userObj != null)
                    {
                        if (groupId != null)
                        {
                            // When the logged group differs from the catalog user's group, the
                            // user gets a stub group carrying only the logged Id; the site check
                            // below works the same way.
                            if (userObj._Group == null || userObj._Group.Id != (long)groupId)
                            {
                                userObj._Group = new CatalogGroup { Id = (long)groupId };
                            }
                        }
                        if (siteId != null)
                        {
                            if (userObj.Site == null || userObj.Site.Id != (long)siteId)
                            {
                                userObj.Site = new CatalogSite { Id = (long)siteId };
                            }
                        }
                        message.UserObj = userObj;
                    }
                }
            }
            catch { }
            Add(message);
        }

        private static void Add(ServerMessage message)
        {
            Catalog.MessagesAPI.MessagesAPI.Instance.AddMessage(message.Level, message.Title, message.Message, message.OperationType, message.Operation, message.SiteObj, message.UserObj, message.CreationTime);
        }
    }

    /// <summary>
    /// Field carrier between the public Add and MessagesAPI.AddMessage.
    /// </summary>
    public class ServerMessage
    {
        public MessageLevel Level { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public OperationTypeEnum OperationType { get; set; }
        public OperationEnum Operation { get; set; }
        public CatalogSite SiteObj { get; set; }
        public CatalogUser UserObj { get; set; }
        public DateTime CreationTime { get; set; }
    }
}
