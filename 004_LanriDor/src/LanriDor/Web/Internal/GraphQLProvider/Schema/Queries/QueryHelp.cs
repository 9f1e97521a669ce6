/*
 * Builds the help-page settings returned by a GraphQL query: it checks the caller at viewer level,
 * then reads the HelpPage configuration section. A denied or throwing check yields a DTO with
 * links off, null URLs and a localized unauthorized message. Otherwise it returns the configured
 * flag, with URLs only when that flag is true.
 */
using Microsoft.Extensions.Configuration;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;
using IxvaTo.Common.Localization;
using System;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema.Queries
{
    public class QueryHelp
    {
        private readonly IConfiguration _configuration;

        public QueryHelp(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public HelpSettingsDto GetHelpSettings(RecordContext rcd)
        {
            string msg = "";
            try
            {
                var auth = AuthServices.ValidateAndAuthorize(rcd.httpContext, Catalog.Model.UserPermissionType.Viewer, true);
                // A false fourth tuple item only records the message here; the early return
                // happens after the try block.
                if (!auth.Item4)
                {
                    var key = "Validation_User_Unauthorized";
                    msg = Localization.Current.ContainsKey(key)
                        ? Localization.L._(key)
                        : key;
                }
            }
            catch (Exception)
            {
                // Any exception from the authorization call is handled like a denied check and
                // returns the same link-free DTO at once.
                var key = "Validation_User_Unauthorized";
                msg = Localization.Current.ContainsKey(key)
                    ? Localization.L._(key)
                    : key;
                return new HelpSettingsDto
                {
                    AllowExternalLinks = false,
                    KnowledgeBaseURL = null,
                    VideoTutorialsURL = null,
                    ErrorMessage = msg
                };
            }

            if(!string.IsNullOrEmpty(msg))
            {
                return new HelpSettingsDto
                {
                    AllowExternalLinks = false,
                    KnowledgeBaseURL = null,
                    VideoTutorialsURL = null,
                    ErrorMessage = msg
                };
            }

            var helpPageSection = _configuration.GetSection("HelpPage");
            // A missing key reads as false, so external links stay off by default.
            var retr = helpPageSection.GetValue<bool>("AllowExternalLinks");

            HelpSettingsDto ret = new HelpSettingsDto() { AllowExternalLinks = retr, ErrorMessage = null };
            // URLs stay null unless links are allowed, so configured URLs are hidden when the flag
            // is false.
            if(retr)
            {
                ret.KnowledgeBaseURL = helpPageSection.GetValue <string>("KnowledgeBaseURL");
                ret.VideoTutorialsURL = helpPageSection.GetValue<string>("VideoTutorialsURL");
            }
            return ret;
        }
    }
}
